// Stand-ins for the game classes that GDKSessions calls: plain, only what it calls.
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Shipmate.Porting.GameCore;

public static class PlayerManager
{
    public static int maxPlayers = 4;
}

public class GameSparksManager
{
    public static GameSparksManager Instance;
}

public class Lobby
{
    public int playerCount = 1;

    public int GetPlayerCount() => playerCount;
}

public class Matchmaker
{
    public static Matchmaker Instance;

    public Lobby CurrentLobby = new Lobby();

    /// <summary>Takes the pending invitation, if any, and joins its lobby.</summary>
    public void CheckStartupArguments()
    {
        var sessions = GDKManager.Instance.Sessions;
        if (sessions.PendingInvitation == null)
        {
            return;
        }

        sessions.CreateLobby(sessions.PendingInvitation.GetLobbyCode(), false).Forget();
        sessions.RemovePendingInvitation();
    }
}

public class LobbyScreenController
{
    public bool isOpen = true;

    /// <summary>Leaves the lobby screen; the main menu then checks the invitation.</summary>
    public void BackToMainMenu()
    {
        isOpen = false;
        LobbyManager.instance = null;
        Matchmaker.Instance.CheckStartupArguments();
    }
}

public class LobbyManager
{
    public static LobbyManager instance;

    public List<LobbyPlayer> lobbySlots = new List<LobbyPlayer>();
    public LobbyScreenController CurrentLevelSelectController;
    public LobbyScreenController CurrentGameController;
}

public class LobbyPlayer
{
    public enum SocialPlatform { XboxLive, PlayStation, Steam }

    public string platformUniqueID;
    public bool IsLocalPlayer;
    public SocialPlatform platform;
}
