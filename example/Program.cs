// Plays the engine's and the game's part: boots the Xbox layer on the stand-ins, saves and loads a
// file, then publishes and leaves a lobby, printing what comes back.
using System;
using System.Text;
using Cysharp.Threading.Tasks;
using Shipmate.Porting.GameCore;
using Unity.XGamingRuntime;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Steps engine frames until the task leaves Pending, since each frame dispatches the queued
    /// platform completions; GetResult then returns the value or rethrows the failure.
    /// </summary>
    static T RunFrames<T>(UniTask<T> task)
    {
        while (task.Status == UniTaskStatus.Pending)
        {
            Engine.Frame();
        }
        return task.GetAwaiter().GetResult();
    }

    static void Main()
    {
        Engine.Boot(typeof(UniTask).Assembly, typeof(GDKManager).Assembly);
        // Sessions is assigned last in GDKManager's start-up, so once it is set the user is signed
        // in and Save is initialised.
        while (GDKManager.Instance.Sessions == null)
        {
            Engine.Frame();
        }
        Matchmaker.Instance = new Matchmaker();
        GameSparksManager.Instance = new GameSparksManager();

        var save = GDKManager.Instance.Save;
        // AsAsyncUnitUniTask wraps the valueless task as UniTask<AsyncUnit> so RunFrames can wait
        // on it.
        RunFrames(save.SaveFile("profile.dat", Encoding.UTF8.GetBytes("level=3"), GDKSaveContainer.SaveData).AsAsyncUnitUniTask());
        var loaded = RunFrames(save.LoadFile("profile.dat", GDKSaveContainer.SaveData));
        // "level=3" is seven UTF-8 bytes, so a good round trip prints "Loaded 7 bytes: level=3".
        Console.WriteLine($"Loaded {loaded.Length} bytes: {Encoding.UTF8.GetString(loaded)}");

        var sessions = GDKManager.Instance.Sessions;
        RunFrames(sessions.CreateLobby("lobby-42", false).AsAsyncUnitUniTask());
        Console.WriteLine($"Published activity: {Host.Activity.ConnectionString}, group {Host.Activity.GroupId}, " +
                          $"{Host.Activity.CurrentPlayers}/{Host.Activity.MaxPlayers} players");
        RunFrames(sessions.LeaveLobby().AsAsyncUnitUniTask());
        // Host.Activity becomes null only through the delete-activity call, so false here means
        // the leave removed the published activity.
        Console.WriteLine($"Left the lobby; activity published: {Host.Activity != null}");
    }
}
