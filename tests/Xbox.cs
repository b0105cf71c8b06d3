/*
 * Test harness shared by every test class: it boots the engine and game once per process and steps
 * engine frames to complete UniTasks. All tests share one booted `GDKManager` and the static
 * `Host`, which is why parallel test runs are turned off.
 */
using System;
using Cysharp.Threading.Tasks;
using Shipmate.Porting.GameCore;
using Unity.XGamingRuntime;
using UnityEngine;
using UnityEngine.GameCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The engine's and the game's part for the tests: one boot for the process, as in the player.</summary>
static class Xbox
{
    /// <summary>
    /// The static constructor runs once, before the first use of `Xbox`. Boot creates the sessions
    /// service over a number of frames, so this waits for it.
    /// </summary>
    static Xbox()
    {
        Engine.Boot(typeof(UniTask).Assembly, typeof(GDKManager).Assembly);
        Frames(() => GDKManager.Instance.Sessions != null);
    }

    /// <summary>The booted manager, with the platform and the game back in their first state.</summary>
    public static GDKManager Ready()
    {
        Engine.Frame();
        // Multiplayer is allowed again before `LeaveLobby`, because activity calls throw while it
        // is refused.
        Host.MultiplayerAllowed = true;
        Host.Friends.Clear();
        Matchmaker.Instance = new Matchmaker();
        GameSparksManager.Instance = new GameSparksManager();
        LobbyManager.instance = null;
        // Leaves any lobby a previous test created and clears its published activity.
        Run(GDKManager.Instance.Sessions.LeaveLobby());
        GDKManager.Instance.Sessions.RemovePendingInvitation();
        return GDKManager.Instance;
    }

    public static void Frames(Func<bool> until, float deltaTime = 1f / 60f)
    {
        for (int frame = 0; !until(); frame++)
        {
            // The 1000-frame cap turns a condition that never comes true into a failed test
            // instead of a hang.
            Assert.True(frame < 1000, "still waiting after 1000 frames");
            Engine.Frame(deltaTime);
        }
    }

    public static void Frames(int count, float deltaTime = 1f / 60f)
    {
        while (count-- > 0) Engine.Frame(deltaTime);
    }

    public static T Run<T>(UniTask<T> task)
    {
        Frames(() => task.Status != UniTaskStatus.Pending);
        // `GetResult` rethrows a failed task's exception, which is how `Assert.Throws` in the
        // tests sees errors.
        return task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Wrapping the task as an `AsyncUnit` task reuses the frame-stepping `Run&lt;T&gt;`.
    /// </summary>
    public static void Run(UniTask task) => Run(task.AsAsyncUnitUniTask());

    public static void Suspend()
    {
        GameCorePLM.Suspend();
        Frames(() => GameCorePLM.IsReadyToSuspend);
    }

    public static void Resume()
    {
        GameCorePLM.Resume();
        // Resume is done once both storage providers are open again.
        Frames(() => Host.OpenProviders == 2);
    }
}
