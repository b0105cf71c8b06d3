/*
 * Tests for suspend and resume through `GameCorePLM`. On suspend, the pending save write finishes,
 * both storage providers close, new saves are refused and the invite handler is released. Resume
 * reopens the providers and takes the invite handler again. The readiness flag stays false until
 * every `OnSuspending` handler's task has completed.
 */
using System.Text;
using Cysharp.Threading.Tasks;
using Shipmate.Porting.GameCore;
using Unity.XGamingRuntime;
using UnityEngine.GameCore;
using Xunit;

public class SuspendTests
{
    [Fact]
    public void SuspendWaitsForThePendingWriteClosesProvidersAndResumeReopensThem()
    {
        var save = Xbox.Ready().Save;
        var saving = save.SaveFile("suspend.dat", Encoding.UTF8.GetBytes("kept"), GDKSaveContainer.SaveData);
        Xbox.Suspend();

        // The save was never run by the test, yet it has succeeded: suspend finished it before
        // reporting ready.
        Assert.Equal(UniTaskStatus.Succeeded, saving.Status);
        Assert.Equal(0, Host.OpenProviders);
        // While suspended, a save fails with a storage exception naming the file.
        var refused = Assert.Throws<GDKStorageException>(() =>
            Xbox.Run(save.SaveFile("refused.dat", new byte[1], GDKSaveContainer.SaveData)));
        Assert.Equal("refused.dat", refused.FileName);

        Xbox.Resume();
        Assert.Equal("kept", Encoding.UTF8.GetString(Xbox.Run(save.LoadFile("suspend.dat", GDKSaveContainer.SaveData))));
        // After resume, writing to the same file works again.
        Xbox.Run(save.SaveFile("suspend.dat", new byte[2], GDKSaveContainer.SaveData));
    }

    [Fact]
    public void SuspendReleasesTheInviteHandlerAndResumeTakesItAgain()
    {
        var sessions = Xbox.Ready().Sessions;
        Matchmaker.Instance = null;
        var invite = new LobbyData { lobbyId = "suspended" }.Serialize();

        Xbox.Suspend();
        // This invite arrives while the handler is released, so it becomes no pending invitation.
        Host.AcceptInvite(invite);
        Xbox.Frames(2);
        Assert.Null(sessions.PendingInvitation);

        Xbox.Resume();
        Host.AcceptInvite(invite);
        Xbox.Frames(2);
        Assert.Equal("suspended", sessions.PendingInvitation.GetLobbyCode());
    }

    [Fact]
    public void ReadyToSuspendOnlyAfterEveryHandlerHasFinished()
    {
        Xbox.Ready();
        var gate = new UniTaskCompletionSource();
        // The handler's task stays pending until the gate is set, which holds back suspend
        // readiness.
        System.Func<UniTask> slowHandler = () => gate.Task;
        GDKManager.OnSuspending += slowHandler;

        GameCorePLM.Suspend();
        Xbox.Frames(5);
        Assert.False(GameCorePLM.IsReadyToSuspend);
        // The providers are already closed while the slow handler is still running.
        Assert.Equal(0, Host.OpenProviders);

        gate.TrySetResult();
        Xbox.Frames(() => GameCorePLM.IsReadyToSuspend);
        // `OnSuspending` is static, so the handler has to be removed or it would block suspend in
        // later tests.
        GDKManager.OnSuspending -= slowHandler;
        Xbox.Resume();
    }
}
