// Stand-in for Unity's GDK API (Unity.XGamingRuntime): handle, struct, enum and callback types in the
// shapes the GDK layer uses. Handles hold the in-memory state of the platform stand-in (Host.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Unity.XGamingRuntime
{
    public static class GdkPlatformSettings
    {
        public static string gameConfigScid = "00000000-0000-0000-0000-00006a5e7c01";
    }

    public static class HR
    {
        public const int S_OK = 0;
        public const int E_ABORT = unchecked((int)0x80004004);
        public const int E_INVALIDARG = unchecked((int)0x80070057);
        public const int E_GS_BLOB_NOT_FOUND = unchecked((int)0x80830008);
        public const int E_GS_HANDLE_EXPIRED = unchecked((int)0x8083000D);
        public const int HTTP_E_STATUS_FORBIDDEN = unchecked((int)0x80190193);

        public static string NameOf(int hr) =>
            typeof(HR).GetFields(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(f => f.IsLiteral && (int)f.GetValue(null) == hr)?.Name ?? "unknown";
    }

    /// <summary>
    /// Holds only the XUID in memory, unlike the real handle, which wraps a native user handle.
    /// </summary>
    public class XUserHandle
    {
        internal ulong Xuid;
    }

    public class XGameSaveProviderHandle
    {
        internal Dictionary<string, Dictionary<string, byte[]>> Containers;
        internal bool Open = true;
    }

    public class XGameSaveContainerHandle
    {
        internal XGameSaveProviderHandle Provider;
        internal Dictionary<string, byte[]> Blobs;
    }

    public class XGameSaveUpdateHandle
    {
        internal XGameSaveContainerHandle Container;
        internal readonly List<Action<Dictionary<string, byte[]>>> Changes = new();
    }

    public class XGameInviteRegistrationToken { }

    public class XblContextHandle { }

    public class XblSocialManagerUserGroupHandle
    {
        internal ulong[] Users;
    }

    public struct XGameSaveBlobInfo
    {
        public string Name;
    }

    public struct XGameSaveBlob
    {
        public byte[] Data;
    }

    public class XblMultiplayerActivityInfo
    {
        public string ConnectionString;
        public XblMultiplayerActivityJoinRestriction JoinRestriction;
        public uint MaxPlayers;
        public uint CurrentPlayers;
        public string GroupId;
    }

    public struct XblMultiplayerActivityRecentPlayerUpdate
    {
        public ulong Xuid;
        public XblMultiplayerActivityEncounterType EncounterType;
    }

    public struct XblSocialManagerUser
    {
        public ulong XboxUserId;
    }

    public struct XblSocialManagerEvent
    {
        public XblSocialManagerEventType EventType;
    }

    /// <summary>
    /// Only the members the layer uses; the real enum also has Public.
    /// </summary>
    public enum XblMultiplayerActivityJoinRestriction { InviteOnly = 1, Followed = 2 }
    public enum XblMultiplayerActivityEncounterType { Default }
    public enum XblSocialManagerExtraDetailLevel { NoExtraDetail }
    public enum XblPresenceFilter { All }
    public enum XblRelationshipFilter { Friends }
    /// <summary>
    /// Only two event types exist here; the real enum has others, such as PresenceChanged.
    /// </summary>
    public enum XblSocialManagerEventType { LocalUserAdded, SocialUserGroupLoaded }
    public enum XUserAddOptions { AddDefaultUserSilently }
    public enum XUserPrivilegeOptions { None }
    public enum XUserPrivilege { Multiplayer = 254 }
    public enum XUserPrivilegeDenyReasons { None, Restricted }

    public delegate void XGameInviteEventCallback(IntPtr context, string inviteUri);
}

namespace Unity.XGamingRuntime.Interop
{
    public static class HR
    {
        public static bool SUCCEEDED(int hr) => hr >= 0;
    }
}
