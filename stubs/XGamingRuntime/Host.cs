// Stand-in for the Xbox platform behind Unity's GDK API: a plain Xbox in one process. SDK does the
// platform's work in memory; Host is the side that a test or the example plays as the console and
// the signed-in user. Async calls complete when the title dispatches the task queue.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Unity.XGamingRuntime
{
    public static class Host
    {
        public static ulong UserXuid = 2814600000000001;
        public static bool MultiplayerAllowed = true;
        public static List<ulong> Friends = new();
        /// <summary>What the user picks in the player picker from the offered XUIDs; null cancels.</summary>
        public static Func<ulong[], ulong[]> PickPlayers = offered => null;

        public static XblMultiplayerActivityInfo Activity;
        public static readonly List<(ulong[] Xuids, string ConnectionString)> SentInvites = new();
        public static readonly List<ulong> RecentPlayers = new();
        public static int OpenProviders;
        /// <summary>Container, update, context and social group handles created and not yet closed.</summary>
        public static int OpenHandles;

        internal static readonly Queue<Action> TaskQueue = new();
        internal static readonly Dictionary<(ulong, string), Dictionary<string, Dictionary<string, byte[]>>> Saves = new();
        public static readonly List<XblSocialManagerEvent> SocialEvents = new();
        internal static readonly List<ulong> PendingRecentPlayers = new();
        internal static readonly Dictionary<XGameInviteRegistrationToken, XGameInviteEventCallback> InviteHandlers = new();

        /// <summary>The user accepts an invite that carries this connection string.</summary>
        public static void AcceptInvite(string connectionString)
        {
            var uri = $"ms-xbl-multiplayer://inviteHandleAccept?invitedXuid={UserXuid}&connectionString={Uri.EscapeDataString(connectionString)}";
            foreach (var handler in InviteHandlers.Values.ToList())
            {
                handler(IntPtr.Zero, uri);
            }
        }
    }

    public static class SDK
    {
        /// <summary>
        /// Always returns S_OK without initialising anything, while the real call can fail, which
        /// is the case GDKManager.Init checks for.
        /// </summary>
        public static int XGameRuntimeInitialize() => HR.S_OK;

        /// <summary>
        /// timeoutInMs is ignored, while the real call waits up to that long for work; only
        /// callbacks queued before the call run, so one queued during dispatch waits for the next
        /// frame.
        /// </summary>
        public static void XTaskQueueDispatch(uint timeoutInMs)
        {
            for (var count = Host.TaskQueue.Count; count > 0; count--)
            {
                Host.TaskQueue.Dequeue()();
            }
        }

        static void Complete(Action completion) => Host.TaskQueue.Enqueue(completion);

        /// <summary>
        /// Always signs in Host.UserXuid with S_OK and ignores the options; the real call can fail,
        /// which GDKManager turns into a GDKAPIException.
        /// </summary>
        public static void XUserAddAsync(XUserAddOptions options, Action<int, XUserHandle> completionRoutine) =>
            Complete(() => completionRoutine(HR.S_OK, new XUserHandle { Xuid = Host.UserXuid }));

        public static int XUserCheckPrivilege(XUserHandle user, XUserPrivilegeOptions options, XUserPrivilege privilege,
            out bool hasPrivilege, out XUserPrivilegeDenyReasons denyReason)
        {
            // Only the Multiplayer privilege is checked, against Host.MultiplayerAllowed, and the
            // user and options are ignored; the real call checks that user's actual privileges.
            hasPrivilege = privilege != XUserPrivilege.Multiplayer || Host.MultiplayerAllowed;
            denyReason = hasPrivilege ? XUserPrivilegeDenyReasons.None : XUserPrivilegeDenyReasons.Restricted;
            return HR.S_OK;
        }

        #region Game save

        /// <summary>
        /// syncOnDemand is ignored and nothing syncs with the cloud as the real provider does; data
        /// lives in memory keyed by XUID and SCID, so a later provider for the same pair sees
        /// earlier writes.
        /// </summary>
        public static void XGameSaveInitializeProviderAsync(XUserHandle user, string scid, bool syncOnDemand,
            Action<int, XGameSaveProviderHandle> completionRoutine) =>
            Complete(() =>
            {
                var key = (user?.Xuid ?? 0, scid);
                if (!Host.Saves.TryGetValue(key, out var containers))
                {
                    Host.Saves[key] = containers = new();
                }
                Host.OpenProviders++;
                completionRoutine(HR.S_OK, new XGameSaveProviderHandle { Containers = containers });
            });

        public static void XGameSaveCloseProvider(XGameSaveProviderHandle provider)
        {
            if (provider.Open)
            {
                provider.Open = false;
                Host.OpenProviders--;
            }
        }

        public static int XGameSaveCreateContainer(XGameSaveProviderHandle provider, string containerName,
            out XGameSaveContainerHandle containerContext)
        {
            containerContext = null;
            if (provider?.Open != true)
            {
                return HR.E_GS_HANDLE_EXPIRED;
            }
            if (!provider.Containers.TryGetValue(containerName, out var blobs))
            {
                provider.Containers[containerName] = blobs = new();
            }
            containerContext = Open(new XGameSaveContainerHandle { Provider = provider, Blobs = blobs });
            return HR.S_OK;
        }

        static T Open<T>(T handle)
        {
            Host.OpenHandles++;
            return handle;
        }

        static void Release(object handle)
        {
            if (handle != null)
            {
                Host.OpenHandles--;
            }
        }

        public static void XGameSaveCloseContainer(XGameSaveContainerHandle context) => Release(context);

        static int Check(XGameSaveContainerHandle container) =>
            container == null ? HR.E_INVALIDARG : container.Provider.Open ? HR.S_OK : HR.E_GS_HANDLE_EXPIRED;

        public static int XGameSaveEnumerateBlobInfo(XGameSaveContainerHandle container, out XGameSaveBlobInfo[] blobInfos)
        {
            var hr = Check(container);
            blobInfos = hr != HR.S_OK ? null : container.Blobs.Keys.Select(name => new XGameSaveBlobInfo { Name = name }).ToArray();
            return hr;
        }

        public static void XGameSaveReadBlobDataAsync(XGameSaveContainerHandle container, string[] blobNames,
            Action<int, XGameSaveBlob[]> completionRoutine) =>
            Complete(() =>
            {
                var hr = Check(container);
                if (hr == HR.S_OK && blobNames.Any(name => !container.Blobs.ContainsKey(name)))
                {
                    hr = HR.E_GS_BLOB_NOT_FOUND;
                }
                completionRoutine(hr, hr != HR.S_OK ? null : blobNames
                    .Select(name => new XGameSaveBlob { Data = container.Blobs[name].ToArray() }).ToArray());
            });

        /// <summary>
        /// containerDisplayName is ignored, while the real call sets the container's display name.
        /// </summary>
        public static int XGameSaveCreateUpdate(XGameSaveContainerHandle container, string containerDisplayName,
            out XGameSaveUpdateHandle updateContext)
        {
            var hr = Check(container);
            updateContext = hr == HR.S_OK ? Open(new XGameSaveUpdateHandle { Container = container }) : null;
            return hr;
        }

        public static void XGameSaveCloseUpdate(XGameSaveUpdateHandle context) => Release(context);

        static int Submit(XGameSaveUpdateHandle update, Action<Dictionary<string, byte[]>> change)
        {
            if (update == null)
            {
                return HR.E_INVALIDARG;
            }
            update.Changes.Add(change);
            return HR.S_OK;
        }

        public static int XGameSaveSubmitBlobWrite(XGameSaveUpdateHandle updateContext, string blobName, byte[] data)
        {
            var copy = data.ToArray();
            return Submit(updateContext, blobs => blobs[blobName] = copy);
        }

        public static int XGameSaveSubmitBlobDelete(XGameSaveUpdateHandle updateContext, string blobName) =>
            Submit(updateContext, blobs => blobs.Remove(blobName));

        public static int XGameSaveSubmitUpdate(XGameSaveUpdateHandle updateContext)
        {
            var hr = Check(updateContext?.Container);
            if (hr == HR.S_OK)
            {
                updateContext.Changes.ForEach(change => change(updateContext.Container.Blobs));
            }
            return hr;
        }

        /// <summary>A write takes one dispatch longer than a read, so calls that overlap can see each other's order.</summary>
        public static void XGameSaveSubmitUpdateAsync(XGameSaveUpdateHandle updateContext, Action<int> completionRoutine) =>
            Complete(() => Complete(() => completionRoutine(XGameSaveSubmitUpdate(updateContext))));

        #endregion

        #region Invites and UI

        public static int XGameInviteRegisterForEvent(XGameInviteEventCallback callback, out XGameInviteRegistrationToken token)
        {
            token = new XGameInviteRegistrationToken();
            Host.InviteHandlers[token] = callback;
            return HR.S_OK;
        }

        public static bool XGameInviteUnregisterForEvent(XGameInviteRegistrationToken token) => Host.InviteHandlers.Remove(token);

        /// <summary>
        /// No UI appears: Host.PickPlayers answers, and promptText, preSelectedPlayers and
        /// minSelectionCount are ignored; with offered [1, 2], a pick of [2, 3] and a maximum of 1,
        /// the result is [2].
        /// </summary>
        public static void XGameUiShowPlayerPickerAsync(XUserHandle requestingUser, string promptText, ulong[] selectFromPlayers,
            ulong[] preSelectedPlayers, uint minSelectionCount, uint maxSelectionCount, Action<int, ulong[]> completionRoutine) =>
            Complete(() =>
            {
                var picked = Host.PickPlayers(selectFromPlayers);
                completionRoutine(picked == null ? HR.E_ABORT : HR.S_OK,
                    picked?.Where(selectFromPlayers.Contains).Take((int)maxSelectionCount).ToArray());
            });

        #endregion

        public static class XBL
        {
            /// <summary>
            /// The user is not stored and the call always succeeds, while a real context is bound
            /// to that user.
            /// </summary>
            public static int XblContextCreateHandle(XUserHandle user, out XblContextHandle context)
            {
                context = Open(new XblContextHandle());
                return HR.S_OK;
            }

            public static void XblContextCloseHandle(XblContextHandle xboxLiveContextHandle) => Release(xboxLiveContextHandle);

            /// <summary>Multiplayer activity calls: refused while the user lacks the multiplayer privilege.</summary>
            static void Multiplayer(Action apply, Action<int> completionRoutine) =>
                Complete(() =>
                {
                    if (Host.MultiplayerAllowed)
                    {
                        apply();
                    }
                    completionRoutine(Host.MultiplayerAllowed ? HR.S_OK : HR.HTTP_E_STATUS_FORBIDDEN);
                });

            /// <summary>
            /// allowCrossPlatformJoin is ignored and no service is called: the info just lands in
            /// Host.Activity, or HTTP forbidden comes back while multiplayer is not allowed.
            /// </summary>
            public static void XblMultiplayerActivitySetActivityAsync(XblContextHandle context, XblMultiplayerActivityInfo activityInfo,
                bool allowCrossPlatformJoin, Action<int> completionRoutine) =>
                Multiplayer(() => Host.Activity = activityInfo, completionRoutine);

            public static void XblMultiplayerActivityDeleteActivityAsync(XblContextHandle context, Action<int> completionRoutine) =>
                Multiplayer(() => Host.Activity = null, completionRoutine);

            public static void XblMultiplayerActivitySendInvitesAsync(XblContextHandle context, ulong[] xuids,
                bool allowCrossPlatformJoin, string connectionString, Action<int> completionRoutine) =>
                Multiplayer(() => Host.SentInvites.Add((xuids, connectionString)), completionRoutine);

            public static int XblMultiplayerActivityUpdateRecentPlayers(XblContextHandle context, XblMultiplayerActivityRecentPlayerUpdate[] updates)
            {
                Host.PendingRecentPlayers.AddRange(updates.Select(update => update.Xuid));
                return HR.S_OK;
            }

            public static void XblMultiplayerActivityFlushRecentPlayersAsync(XblContextHandle context, Action<int> completionRoutine) =>
                Multiplayer(() =>
                {
                    Host.RecentPlayers.AddRange(Host.PendingRecentPlayers);
                    Host.PendingRecentPlayers.Clear();
                }, completionRoutine);

            public static int XblSocialManagerAddLocalUser(XUserHandle user, XblSocialManagerExtraDetailLevel extraLevelDetail)
            {
                Host.SocialEvents.Add(new XblSocialManagerEvent { EventType = XblSocialManagerEventType.LocalUserAdded });
                return HR.S_OK;
            }

            /// <summary>
            /// The presence and relationship filters are ignored; the group is Host.Friends as it
            /// stands at this call.
            /// </summary>
            public static int XblSocialManagerCreateSocialUserGroupFromFilters(XUserHandle user, XblPresenceFilter presenceDetailLevel,
                XblRelationshipFilter filter, out XblSocialManagerUserGroupHandle group)
            {
                group = Open(new XblSocialManagerUserGroupHandle { Users = Host.Friends.ToArray() });
                Host.SocialEvents.Add(new XblSocialManagerEvent { EventType = XblSocialManagerEventType.SocialUserGroupLoaded });
                return HR.S_OK;
            }

            public static int XblSocialManagerDestroySocialUserGroup(XblSocialManagerUserGroupHandle group)
            {
                Release(group);
                return HR.S_OK;
            }

            public static int XblSocialManagerUserGroupGetUsers(XblSocialManagerUserGroupHandle group, ref XblSocialManagerUser[] users)
            {
                users = group.Users.Select(xuid => new XblSocialManagerUser { XboxUserId = xuid }).ToArray();
                return HR.S_OK;
            }

            /// <summary>
            /// The events were queued at once by the add and create calls, while the real social
            /// manager reports them in a later DoWork after its service work.
            /// </summary>
            public static int XblSocialManagerDoWork(out XblSocialManagerEvent[] socialEvents)
            {
                socialEvents = Host.SocialEvents.ToArray();
                Host.SocialEvents.Clear();
                return HR.S_OK;
            }
        }
    }
}
