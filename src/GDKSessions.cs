/*
 * Publishes the local user's Xbox Live multiplayer activity for the current lobby, reacts to
 * incoming game invites, and runs a friend picker that sends invites. The constructor registers
 * the invite callback and suspend and resume hooks. An accepted invite becomes the pending
 * invitation, and control then passes to Matchmaker or the lobby UI. CreateLobby and UpdateLobby
 * publish mCurrentLobbyData as the activity, while LeaveLobby clears it and deletes the activity.
 * DoUpdate must run regularly: it pumps social manager events, which complete the tasks
 * ShowInviteFriendInterface awaits, and about once per second it republishes the player count and
 * reports recent players.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Shipmate.Porting.GameCore;
using Unity.XGamingRuntime;
using Unity.XGamingRuntime.Interop;
using UnityEngine;
using UnityEngine.Pool;
using static SharedResources.Scripts.XboxHelperMethods;

public class GDKSessions
{
    /// <summary>
    /// Minimum number of seconds between two lobby checks in DoUpdate, measured against Time.time.
    /// </summary>
    private const float UPDATE_DELTA_SEC = 1.0f;

    /// <summary>
    /// Replaced on every registration and passed to XGameInviteUnregisterForEvent in OnSuspend.
    /// </summary>
    private XGameInviteRegistrationToken mInviteRegistrationToken;

    /// <summary>
    /// Lobby currently published as the activity. Null means no lobby, so DoUpdate skips its
    /// checks, LeaveLobby returns at once and no invites are sent.
    /// </summary>
    private LobbyData mCurrentLobbyData;

    private XUserHandle _currentUser;

    private GDKInvitation mPendingInvitation;

    public GDKInvitation PendingInvitation
    {
        get { return mPendingInvitation; }

        private set { mPendingInvitation = value; }
    }


    /// <summary>
    /// Starts at 0, so the first DoUpdate inside a lobby checks at once.
    /// </summary>
    private float mLastLobbyUpdateTime;

    /// <summary>
    /// Reset to 0 by CreateLobby, so any nonzero count differs. For example, a new lobby holding 1
    /// player gives 1 != 0, and DoUpdate republishes.
    /// </summary>
    private uint mLastPlayerCount;
    /// <summary>
    /// Kept so that DoUpdate republishes with the same join restriction the caller last chose.
    /// </summary>
    private bool mIsPrivateLobby;
    /// <summary>
    /// Activity update in flight, or CompletedTask when idle, so a new UpdateLobby call can wait
    /// for the previous one.
    /// </summary>
    private UniTask mUpdateLobbyTask = UniTask.CompletedTask;

    // Ids of the players already reported as recent players
    private List<String> mRecentPlayers = new();

    /// <summary>
    /// Guards XblSocialManagerAddLocalUser so the local user is added to the social manager once
    /// per instance.
    /// </summary>
    private bool mLocalAddedToSocialManager = false;

    /// <summary>
    /// Created before a social manager request, then completed and set to null by the matching
    /// event handler that DoUpdate reaches.
    /// </summary>
    private UniTaskCompletionSource userSocialGraphLoadedTask;
    private UniTaskCompletionSource socialGroupLoadedTask;

    /// <summary>
    /// Registers for invites at once, so invites arriving while the game is already running are
    /// handled.
    /// </summary>
    public GDKSessions(XUserHandle userHandle)
    {
        _currentUser = userHandle;
        SDK.XGameInviteRegisterForEvent(OnGameInviteReceived, out mInviteRegistrationToken);

        // We can get invitation while the game was already running
        GDKManager.OnSuspending += OnSuspend;
        GDKManager.OnResuming += OnResume;
    }

    #region Began exiting or entering suspend mode

    /// <summary>
    /// Registers again after resume and stores the new token in place of the one released on
    /// suspend.
    /// </summary>
    private void OnResume()
    {
        Debug.Log("GameCorePlatformStorage :: OnResume");

        SDK.XGameInviteRegisterForEvent(OnGameInviteReceived, out mInviteRegistrationToken);
    }

    /// <summary>
    /// Unregisters so no invite callbacks arrive while suspended. Nothing needs awaiting, so it
    /// returns a completed task.
    /// </summary>
    private UniTask OnSuspend()
    {
        Debug.Log("GameCorePlatformStorage :: OnSuspend");

        SDK.XGameInviteUnregisterForEvent(mInviteRegistrationToken);

        return UniTask.CompletedTask;
    }

    #endregion

    #region Game invitation

    private void OnGameInviteReceived(IntPtr context, string inviteuri)
    {
        // The game received another invitation.
        // Ignore all invitations while the user cannot play online.
        if (!GDKManager.Instance.UserCanPlayOnline())
        {
            return;
        }

        // Fire-and-forget, so the SDK callback returns at once and the handling continues
        // asynchronously.
        AcceptGameInvite(inviteuri).Forget();
    }

    private async UniTask AcceptGameInvite(string inviteuri)
    {
        // Waits one frame so the rest of the work resumes on Unity's Update player loop rather
        // than inside the SDK callback.
        await UniTask.DelayFrame(1, PlayerLoopTiming.Update);
        GDKInvitation invitation = new GDKInvitation(inviteuri);

        Debug.Log("Invitation decoded. Lobby code is " + invitation.GetLobbyCode());


        // Ignore the invitation we already have. Accepting Smart Glass invitation seems to called 2 times for some reason
        if (mCurrentLobbyData != null && mCurrentLobbyData.lobbyId == invitation.GetLobbyCode())
        {
            Debug.Log("Already in lobby " + invitation.GetLobbyCode() + ", ignore the invitation.");
            return;
        }

        // Stored before the manager checks, so the invitation survives the early returns below and
        // stays readable through PendingInvitation.
        mPendingInvitation = invitation;

        Debug.Log("Pending invitation set for lobby " + invitation.GetLobbyCode());


        // Matchmaker and Gamespark not initialized yet. Most likely the game just booted up and did not go into main menu yet.
        // Check in MainMenuManager instead
        if (Matchmaker.Instance == null || GameSparksManager.Instance == null)
        {
            Debug.Log("Matchmaker or gamespark manager instance not found. Store the invitation and wait");
            return;
        }


        // Inside a lobby or game, the code leaves to the main menu instead of calling
        // CheckStartupArguments directly.
        if (LobbyManager.instance != null)
        {
            Debug.Log("Lobby manager found, go back to main menu");
            BackToMainMenu();
            return;
        }

        Debug.Log("Manualy call the startup argument as we probably are in main menu");
        Matchmaker.Instance.CheckStartupArguments();
    }

    /// <summary>
    /// Tries the level select controller first, then the game controller. If neither exists,
    /// nothing happens.
    /// </summary>
    private void BackToMainMenu()
    {
        if (LobbyManager.instance.CurrentLevelSelectController != null)
        {
            LobbyManager.instance.CurrentLevelSelectController.BackToMainMenu();
            return;
        }

        if (LobbyManager.instance.CurrentGameController != null)
        {
            LobbyManager.instance.CurrentGameController.BackToMainMenu();
            return;
        }
    }


    public void RemovePendingInvitation()
    {
        PendingInvitation = null;
    }

    #endregion

    #region Multiplayer interface

    /// <summary>
    /// Calling again with the same id does nothing. A new id replaces the lobby data and publishes
    /// it with UpdateLobby's default count of 1.
    /// </summary>
    public async UniTask CreateLobby(String aLobbyId, bool aIsPrivate)
    {
        // If the lobby is already created, skip creation
        if (mCurrentLobbyData != null && mCurrentLobbyData.lobbyId == aLobbyId)
        {
            return;
        }

        mCurrentLobbyData = new LobbyData
        {
            lobbyId = aLobbyId,
        };
        // Forgets the last lobby's count, so DoUpdate publishes this lobby's count.
        mLastPlayerCount = 0;

        await UpdateLobby(aLobbyId, aIsPrivate);
    }

    public async UniTask UpdateLobby(String aLobbyId, bool aIsPrivate, uint aCurrentNbrPlayers = 1)
    {
        // Waits for a previous activity update so the calls reach the service one after another.
        if (mUpdateLobbyTask.Status == UniTaskStatus.Pending)
        {
            await mUpdateLobbyTask;
        }

        mIsPrivateLobby = aIsPrivate;
        // A context handle is opened on each call and closed in the callback, whatever the result.
        SDK.XBL.XblContextCreateHandle(_currentUser, out XblContextHandle contextHandle);
        XblMultiplayerActivityInfo lobby = GetXblMultiplayerActivity(aCurrentNbrPlayers);

        UniTaskCompletionSource srcTask = new UniTaskCompletionSource();
        // Stored before the async call starts, so an overlapping UpdateLobby sees it as pending
        // and waits.
        mUpdateLobbyTask = srcTask.Task;

        SDK.XBL.XblMultiplayerActivitySetActivityAsync(contextHandle, lobby, true,
            (int hresult) =>
            {
                SDK.XBL.XblContextCloseHandle(contextHandle);
                if (hresult != ResultCodeHelper.Ok)
                {
                    // Faults the task, so the await below rethrows GDKAPIException to the caller.
                    srcTask.TrySetException(new GDKAPIException(String.Format("Error setting activity with result {0}", hresult), hresult));
                    return;
                }

                srcTask.TrySetResult();
            }
        );

        await mUpdateLobbyTask;
        await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);

        Debug.Log(String.Format("UpdateLobby :: Updated Lobby {0} with number of player {1}", aLobbyId, aCurrentNbrPlayers));
        mUpdateLobbyTask = UniTask.CompletedTask;
    }

    /// <summary>
    /// Reads mCurrentLobbyData, so callers need a current lobby. A private lobby maps to InviteOnly
    /// and any other lobby to Followed.
    /// </summary>
    private XblMultiplayerActivityInfo GetXblMultiplayerActivity(uint currentPlayersCount)
    {
        return new XblMultiplayerActivityInfo
        {
            ConnectionString = mCurrentLobbyData.Serialize(),
            CurrentPlayers = currentPlayersCount,
            MaxPlayers = (uint)PlayerManager.maxPlayers,
            GroupId = mCurrentLobbyData.lobbyId,
            JoinRestriction = mIsPrivateLobby ? XblMultiplayerActivityJoinRestriction.InviteOnly : XblMultiplayerActivityJoinRestriction.Followed,
        };
    }

    public async UniTask LeaveLobby()
    {
        if (mCurrentLobbyData == null)
        {
            return;
        }

        // Cleared before the delete starts, so DoUpdate stops republishing and invites stop even
        // if the delete later fails.
        mCurrentLobbyData = null;

        SDK.XBL.XblContextCreateHandle(_currentUser, out XblContextHandle contextHandle);

        UniTaskCompletionSource srcTask = new UniTaskCompletionSource();
        SDK.XBL.XblMultiplayerActivityDeleteActivityAsync(contextHandle, (int hresult) =>
        {
            SDK.XBL.XblContextCloseHandle(contextHandle);
            if (hresult != ResultCodeHelper.Ok)
            {
                srcTask.TrySetException(new GDKAPIException(String.Format("Error deleting activity with code {0}", hresult), hresult));
                return;
            }

            srcTask.TrySetResult();
        });

        // Throws GDKAPIException if the service reports a failure.
        await srcTask.Task;
    }

    /// <summary>
    /// Adds the local user to the social manager once, loads a friends group, shows the player
    /// picker with those friends, then sends the current lobby as an invite to the chosen players.
    /// The social steps finish only when DoUpdate delivers the matching events.
    /// </summary>
    public async UniTask ShowInviteFriendInterface()
    {
        Debug.Log("Show invite friend interface start");

        // first, let's get the list of friends that can be invited
        // get the social group of friends who have played the game
        if (!mLocalAddedToSocialManager)
        {
            // Created before the add request so the LocalUserAdded event, pumped through DoUpdate,
            // has something to complete.
            userSocialGraphLoadedTask = new UniTaskCompletionSource();

            int hresult = SDK.XBL.XblSocialManagerAddLocalUser(_currentUser,
                XblSocialManagerExtraDetailLevel.NoExtraDetail);

            if (hresult != 0)
            {
                // The flag stays false on failure, so a later call tries the add again.
                throw new GDKAPIException(string.Format("Error trying to add local user to group. HR {0:x}", hresult), hresult);
            }

            mLocalAddedToSocialManager = true;
            await userSocialGraphLoadedTask.Task;
        }


        // Shared with an earlier call that is still waiting, so one loaded event completes both.
        socialGroupLoadedTask ??= new UniTaskCompletionSource();

        var hrCreate = SDK.XBL.XblSocialManagerCreateSocialUserGroupFromFilters(_currentUser,
            XblPresenceFilter.All,
            XblRelationshipFilter.Friends,
            out XblSocialManagerUserGroupHandle socialGroup);

        // Get the xbox id of the friends to show in the UI picker

        if (hrCreate != 0)
        {
            throw new GDKAPIException(string.Format("Error trying to create a social group. HR {0:x}", hrCreate), hrCreate);
        }

        // Completed by OnSocialUserGroupLoaded when DoUpdate delivers SocialUserGroupLoaded.
        await socialGroupLoadedTask.Task;

        XblSocialManagerUser[] users = null;
        var hrUsers = SDK.XBL.XblSocialManagerUserGroupGetUsers(socialGroup, ref users);
        // The group is destroyed right after reading it and before the result check, so it is
        // released on the error path too.
        SDK.XBL.XblSocialManagerDestroySocialUserGroup(socialGroup);

        if (hrUsers != 0)
        {
            throw new GDKAPIException(string.Format("Error trying to get social group users. HR {0:x}", hrUsers), hrUsers);
        }

        Debug.Log(String.Format("Got users {0}", users.Length));


        // Open the picker with the xbox ids of the friends retrieved previously.
        ulong[] playerIds = new ulong[users.Length];

        for (int i = 0; i < users.Length; ++i)
        {
            playerIds[i] = users[i].XboxUserId;
        }

        Debug.Log(String.Format("Number of friends found and to pick from:  {0}", playerIds.Length));

        var srcTask = new UniTaskCompletionSource<ulong[]>();

        // No players are preselected, and between 0 and maxPlayers may be picked.
        SDK.XGameUiShowPlayerPickerAsync(_currentUser, "Invite Friends",
            playerIds, Array.Empty<ulong>(), 0, (uint)PlayerManager.maxPlayers,
            (int res, ulong[] pickedPlayers) =>
            {
                if (res != ResultCodeHelper.Ok)
                {
                    srcTask.TrySetException(new GDKAPIException(String.Format("Error inviting players with result {0}, {1}", res, ResultCodeHelper.GetFailureReason(res)), res));
                    return;
                }

                srcTask.TrySetResult(pickedPlayers);
            });


        var players = await srcTask.Task;

        // An empty or null selection, such as a cancelled picker, sends nothing.
        if (players == null || players.Length == 0)
        {
            Debug.Log("No friend selected, do not send invite.");
            return;
        }

        // The lobby may have been left while the picker was open.
        if (mCurrentLobbyData == null)
        {
            Debug.Log("Not in a lobby, do not send invite.");
            return;
        }

        Debug.Log(String.Format("Players to send invite to {0}", players.Length));


        SDK.XBL.XblContextCreateHandle(_currentUser, out XblContextHandle contextHandle);
        // The method returns without waiting for the invites. A failure is only logged and does
        // not reach the caller.
        SDK.XBL.XblMultiplayerActivitySendInvitesAsync(contextHandle, players, true, mCurrentLobbyData.Serialize(),
            (int res) =>
            {
                SDK.XBL.XblContextCloseHandle(contextHandle);
                if (res != ResultCodeHelper.Ok)
                {
                    Debug.Log(String.Format("Error inviting friends to multiplayer activity {0}", res));
                }
            });
    }

    #endregion

    public void DoUpdate()
    {
        // Events are pumped on every call, even outside a lobby, so pending social manager tasks
        // can still complete.
        UpdateEvents();

        // Check the multiplayer activity every X seconds if we are in a lobby
        if (mCurrentLobbyData == null)
        {
            // Leaving a lobby forgets who was reported, so players met again in a later lobby are
            // reported again.
            mRecentPlayers.Clear();
            return;
        }

        // For example, with a last check at 10.0, a call at 10.6 skips and a call at 11.0 runs.
        if (mLastLobbyUpdateTime + UPDATE_DELTA_SEC <= Time.time)
        {
            if (Matchmaker.Instance.CurrentLobby.GetPlayerCount() != mLastPlayerCount)
            {
                mLastPlayerCount = (uint)Matchmaker.Instance.CurrentLobby.GetPlayerCount();
                // Not awaited. UpdateLobby itself waits for any update still in flight.
                UpdateLobby(mCurrentLobbyData.lobbyId, mIsPrivateLobby, mLastPlayerCount).Forget();
            }

            UpdateRecentPlayers();

            mLastLobbyUpdateTime = Time.time;
        }
    }


    /// <summary>
    /// Reports Xbox Live players in the lobby slots who are not local, have an id and have not yet
    /// been reported in this lobby, then flushes them in one batch.
    /// </summary>
    private void UpdateRecentPlayers()
    {
        if (LobbyManager.instance == null)
        {
            return;
        }

        // Pooled list, released on both the empty path and the send path.
        List<XblMultiplayerActivityRecentPlayerUpdate> playerUpdates = CollectionPool<List<XblMultiplayerActivityRecentPlayerUpdate>, XblMultiplayerActivityRecentPlayerUpdate>.Get();
        foreach (LobbyPlayer lobbySlot in LobbyManager.instance.lobbySlots)
        {
            if (lobbySlot == null) continue;
            if (lobbySlot.platformUniqueID == null) continue;

            if (mRecentPlayers.Contains(lobbySlot.platformUniqueID)) continue;
            if (lobbySlot.IsLocalPlayer) continue;



            if (lobbySlot.platform != LobbyPlayer.SocialPlatform.XboxLive)
            {
                continue;
            }

            // Recorded here, so each player is sent only once during the stay in a lobby.
            mRecentPlayers.Add(lobbySlot.platformUniqueID);

            var player = new XblMultiplayerActivityRecentPlayerUpdate();

            // The platform id is read as a decimal Xbox user id.
            player.Xuid = ulong.Parse(lobbySlot.platformUniqueID);
            player.EncounterType = XblMultiplayerActivityEncounterType.Default;

            playerUpdates.Add(player);
        }

        if (playerUpdates.Count == 0)
        {
            CollectionPool<List<XblMultiplayerActivityRecentPlayerUpdate>, XblMultiplayerActivityRecentPlayerUpdate>.Release(playerUpdates);
            return;
        }

        SDK.XBL.XblContextCreateHandle(_currentUser, out XblContextHandle contextHandle);
        // ToArray copies the entries, so the list can go back to the pool afterwards.
        SDK.XBL.XblMultiplayerActivityUpdateRecentPlayers(contextHandle, playerUpdates.ToArray());
        SDK.XBL.XblMultiplayerActivityFlushRecentPlayersAsync(contextHandle, (int hresult) =>
        {
            // The flush result is not checked. The callback only closes the handle and logs.
            SDK.XBL.XblContextCloseHandle(contextHandle);
            Debug.Log("XBOX recent players flushed");
        });

        CollectionPool<List<XblMultiplayerActivityRecentPlayerUpdate>, XblMultiplayerActivityRecentPlayerUpdate>.Release(playerUpdates);
    }

    #region Social manager

    private void UpdateEvents()
    {
        // Returns the events queued since the last call. A null array is handled in
        // RespondToEvents.
        SDK.XBL.XblSocialManagerDoWork(out XblSocialManagerEvent[] events);
        RespondToEvents(events);
    }

    private void RespondToEvents(XblSocialManagerEvent[] events)
    {
        if (events == null)
        {
            return;
        }

        foreach (XblSocialManagerEvent ev in events)
        {
            switch (ev.EventType)
            {
                case XblSocialManagerEventType.LocalUserAdded:
                    OnLocalUserAdded(ev);
                    break;
                case XblSocialManagerEventType.SocialUserGroupLoaded:
                    OnSocialUserGroupLoaded(ev);
                    break;
                default:
                    Debug.Log(String.Format("XblSocialManagerEvent received {0}. Nothing to do with it.", ev.EventType));
                    break;
            }
        }
    }

    private void OnLocalUserAdded(XblSocialManagerEvent e)
    {
        Debug.Log("Local user added successfully");

        // Set to null after completing, so the next request creates a fresh source.
        userSocialGraphLoadedTask?.TrySetResult();
        userSocialGraphLoadedTask = null;
    }

    private void OnSocialUserGroupLoaded(XblSocialManagerEvent e)
    {
        Debug.Log("Social user group loaded");

        // Completes the single source shared by every waiting ShowInviteFriendInterface call,
        // releasing them together.
        socialGroupLoadedTask?.TrySetResult();
        socialGroupLoadedTask = null;
    }

    #endregion
}
