/*
 * Tests for the sessions service against the fake `Host`. The `Host` records the published
 * multiplayer activity, sent invites and recent players, and lets a test accept an invite or
 * refuse multiplayer. Work that happens in the per-frame update (republishing the player count,
 * delivering invites, reporting recent players) is driven with `Xbox.Frames`. Its `deltaTime`
 * argument is used to step past the once-a-second throttle.
 */
using System.Linq;
using Shipmate.Porting.GameCore;
using Unity.XGamingRuntime;
using Xunit;

public class SessionsTests
{
    [Fact]
    public void CreateLobbyPublishesTheActivityOncePerLobby()
    {
        var sessions = Xbox.Ready().Sessions;
        Xbox.Run(sessions.CreateLobby("create", false));

        var activity = Host.Activity;
        // The connection string is a serialized `LobbyData` holding only the lobby id, so a
        // receiver can recover the lobby code from it.
        Assert.Equal(new LobbyData { lobbyId = "create" }.Serialize(), activity.ConnectionString);
        Assert.Equal("create", activity.GroupId);
        Assert.Equal(1u, activity.CurrentPlayers);
        Assert.Equal((uint)PlayerManager.maxPlayers, activity.MaxPlayers);
        // A public lobby (`false`) is open to followers. The private lobby at 132 is invite-only.
        Assert.Equal(XblMultiplayerActivityJoinRestriction.Followed, activity.JoinRestriction);

        // DoUpdate publishes the new lobby's count once the throttle allows; let that settle first.
        Xbox.Frames(3, 1.1f);
        activity = Host.Activity;
        Xbox.Run(sessions.CreateLobby("create", false));
        Xbox.Frames(2);
        // Creating the lobby it is already in publishes nothing, so the very same activity object
        // stays in place.
        Assert.Same(activity, Host.Activity);
    }

    [Fact]
    public void PrivateLobbyCountIsRepublishedAtMostOnceASecond()
    {
        var sessions = Xbox.Ready().Sessions;
        Xbox.Run(sessions.CreateLobby("count", true));
        // `UpdateLobby` publishes its count at once, without waiting for the throttle.
        Xbox.Run(sessions.UpdateLobby("count", true, 3));
        Assert.Equal(3u, Host.Activity.CurrentPlayers);

        // The per-frame update reads the count from `Matchmaker.Instance.CurrentLobby`, so
        // changing it there is what gets republished.
        Matchmaker.Instance.CurrentLobby.playerCount = 2;
        Xbox.Frames(3, 1.1f);
        Assert.Equal(2u, Host.Activity.CurrentPlayers);

        Matchmaker.Instance.CurrentLobby.playerCount = 4;
        // Five frames of 0.1 s make 0.5 s since the last publish, too soon. Five more of 0.2 s
        // bring it to 1.5 s, so the count of 4 is published.
        Xbox.Frames(5, 0.1f);
        Assert.Equal(2u, Host.Activity.CurrentPlayers);
        Xbox.Frames(5, 0.2f);
        Assert.Equal(4u, Host.Activity.CurrentPlayers);
        Assert.Equal(XblMultiplayerActivityJoinRestriction.InviteOnly, Host.Activity.JoinRestriction);
    }

    [Fact]
    public void LeaveLobbyDeletesTheActivity()
    {
        var sessions = Xbox.Ready().Sessions;
        Xbox.Run(sessions.CreateLobby("leave", false));
        Xbox.Run(sessions.LeaveLobby());
        Assert.Null(Host.Activity);

        // After a completed leave, another `LeaveLobby` still completes even while multiplayer is
        // refused.
        Host.MultiplayerAllowed = false;
        Xbox.Run(sessions.LeaveLobby());
    }

    [Fact]
    public void RefusedActivityCallsSurfaceAsApiException()
    {
        var sessions = Xbox.Ready().Sessions;
        Host.MultiplayerAllowed = false;

        Assert.Throws<GDKAPIException>(() => Xbox.Run(sessions.CreateLobby("refused", false)));
        Assert.Throws<GDKAPIException>(() => Xbox.Run(sessions.LeaveLobby()));
    }

    [Fact]
    public void InviteFriendsSendsTheLobbyToThePickedFriends()
    {
        var sessions = Xbox.Ready().Sessions;
        Host.Friends.AddRange(new ulong[] { 11, 12, 13 });
        ulong[] offered = null;
        // The picker records the friend list it was offered and returns everyone but 11, which
        // stands in for the user's selection.
        Host.PickPlayers = players => (offered = players).Where(xuid => xuid != 11).ToArray();
        Xbox.Run(sessions.CreateLobby("invite", false));
        // The count before the first invite, so the second, empty pick can be checked to add
        // nothing.
        var sent = Host.SentInvites.Count;

        Xbox.Run(sessions.ShowInviteFriendInterface());
        // The picked players are sent their invite a frame after the interface call completes.
        Xbox.Frames(1);
        Assert.Equal(new ulong[] { 11, 12, 13 }, offered);
        Assert.Equal(new ulong[] { 12, 13 }, Host.SentInvites.Last().Xuids);
        Assert.Equal(new LobbyData { lobbyId = "invite" }.Serialize(), Host.SentInvites.Last().ConnectionString);

        Host.PickPlayers = players => new ulong[0];
        Xbox.Run(sessions.ShowInviteFriendInterface());
        Xbox.Frames(1);
        // Picking nobody sends no invite, so only the first invite was added.
        Assert.Equal(sent + 1, Host.SentInvites.Count);
    }

    [Fact]
    public void DeliveredInviteBecomesPendingOneFrameLater()
    {
        var sessions = Xbox.Ready().Sessions;
        // With no `Matchmaker`, an accepted invite is only stored as pending. In the test at 211,
        // with a `Matchmaker`, it is joined and nothing stays pending.
        Matchmaker.Instance = null;

        Host.AcceptInvite(new LobbyData { lobbyId = "pending" }.Serialize());
        // Delivery waits for the frame update, so nothing is pending on the frame the invite is
        // accepted.
        Assert.Null(sessions.PendingInvitation);
        Xbox.Frames(2);
        Assert.Equal("pending", sessions.PendingInvitation.GetLobbyCode());

        sessions.RemovePendingInvitation();
        Assert.Null(sessions.PendingInvitation);
    }

    [Fact]
    public void InviteIsIgnoredOfflineOrForTheCurrentLobby()
    {
        var sessions = Xbox.Ready().Sessions;
        Matchmaker.Instance = null;
        Xbox.Run(sessions.CreateLobby("current", false));

        // An invite to the lobby the user is already in is dropped.
        Host.AcceptInvite(new LobbyData { lobbyId = "current" }.Serialize());
        Xbox.Frames(2);
        Assert.Null(sessions.PendingInvitation);

        Host.MultiplayerAllowed = false;
        // With multiplayer refused, the invite is dropped as well.
        Host.AcceptInvite(new LobbyData { lobbyId = "offline" }.Serialize());
        Xbox.Frames(2);
        Assert.Null(sessions.PendingInvitation);
    }

    [Fact]
    public void InviteGoesBackToMainMenuFromALobbyOrJoinsFromTheMainMenu()
    {
        var sessions = Xbox.Ready().Sessions;
        var levelSelect = new LobbyScreenController();
        var game = new LobbyScreenController();
        // With both a level-select and a game controller present, the invite closes level select,
        // leaves the game screen open and joins the invited lobby.
        LobbyManager.instance = new LobbyManager { CurrentLevelSelectController = levelSelect, CurrentGameController = game };

        Host.AcceptInvite(new LobbyData { lobbyId = "from-lobby" }.Serialize());
        Xbox.Frames(4);
        Assert.False(levelSelect.isOpen);
        Assert.True(game.isOpen);
        Assert.Equal("from-lobby", Host.Activity.GroupId);
        Assert.Null(sessions.PendingInvitation);

        // With only a game controller, that controller is closed before joining. The third invite
        // then joins directly.
        LobbyManager.instance = new LobbyManager { CurrentGameController = game };
        Host.AcceptInvite(new LobbyData { lobbyId = "from-game" }.Serialize());
        Xbox.Frames(4);
        Assert.False(game.isOpen);
        Assert.Equal("from-game", Host.Activity.GroupId);

        Host.AcceptInvite(new LobbyData { lobbyId = "from-menu" }.Serialize());
        Xbox.Frames(4);
        Assert.Equal("from-menu", Host.Activity.GroupId);
        Assert.Null(sessions.PendingInvitation);
    }

    [Fact]
    public void RemoteXboxLobbySlotsAreReportedOncePerLobby()
    {
        var sessions = Xbox.Ready().Sessions;
        LobbyManager.instance = new LobbyManager();
        // Only slots that are not null, not local, on Xbox Live and have an id qualify. Of these
        // six slots that is 101 and 103. 100 is local, 102 is on Steam, the fourth has no id, and
        // the fifth is null.
        LobbyManager.instance.lobbySlots.AddRange(new[]
        {
            new LobbyPlayer { platformUniqueID = "100", IsLocalPlayer = true, platform = LobbyPlayer.SocialPlatform.XboxLive },
            new LobbyPlayer { platformUniqueID = "101", platform = LobbyPlayer.SocialPlatform.XboxLive },
            new LobbyPlayer { platformUniqueID = "102", platform = LobbyPlayer.SocialPlatform.Steam },
            new LobbyPlayer { platform = LobbyPlayer.SocialPlatform.XboxLive },
            null,
            new LobbyPlayer { platformUniqueID = "103", platform = LobbyPlayer.SocialPlatform.XboxLive },
        });
        Host.RecentPlayers.Clear();
        Xbox.Run(sessions.CreateLobby("recent", false));

        Xbox.Frames(4, 1.1f);
        Assert.Equal(new ulong[] { 101, 103 }, Host.RecentPlayers);

        Xbox.Run(sessions.LeaveLobby());
        Xbox.Frames(1);
        Xbox.Run(sessions.CreateLobby("recent-again", false));
        Xbox.Frames(2, 1.1f);
        // A new lobby reports the same players again and appends them to the list. Within one
        // lobby they are not reported twice.
        Assert.Equal(new ulong[] { 101, 103, 101, 103 }, Host.RecentPlayers);
    }
}
