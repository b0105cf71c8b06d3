// Stand-in for the Unity engine's own part: boot and the frame step, run by a test or the example
// in place of the player.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>The main thread's context, as Unity's: posted callbacks run in the next frame.</summary>
        class MainThreadContext : SynchronizationContext
        {
            internal readonly ConcurrentQueue<(SendOrPostCallback, object)> Posted = new();
            public override void Post(SendOrPostCallback d, object state) => Posted.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
        }

        static readonly MainThreadContext Context = new MainThreadContext();

        /// <summary>Makes the calling thread the main thread, then runs the [RuntimeInitializeOnLoadMethod]
        /// methods of the assemblies, BeforeSceneLoad first.</summary>
        public static void Boot(params Assembly[] assemblies)
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            var methods = assemblies.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(m => m.attribute != null)
                .OrderBy(m => m.attribute.loadType == RuntimeInitializeLoadType.BeforeSceneLoad ? 0 : 1);
            foreach (var (method, _) in methods)
            {
                method.Invoke(null, null);
            }
        }

        /// <summary>One frame: advances Time, runs the posted callbacks, then every player loop
        /// sub-system in order.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            var count = Context.Posted.Count;
            while (count-- > 0 && Context.Posted.TryDequeue(out var posted))
            {
                posted.Item1(posted.Item2);
            }
            foreach (var system in LowLevel.PlayerLoop.GetCurrentPlayerLoop().subSystemList)
            {
                foreach (var subSystem in system.subSystemList)
                {
                    subSystem.updateDelegate?.Invoke();
                }
            }
        }
    }
}

namespace UnityEngine.GameCore
{
    /// <summary>Process lifetime events; Suspend and Resume are the stand-in's way for the host to raise them.</summary>
    public static class GameCorePLM
    {
        public static event Action OnSuspendingEvent;
        public static event Action<double> OnResumingEvent;

        public static bool IsReadyToSuspend { get; private set; }

        public static void AmReadyToSuspendNow() => IsReadyToSuspend = true;

        public static void Suspend()
        {
            IsReadyToSuspend = false;
            OnSuspendingEvent?.Invoke();
        }

        public static void Resume(double secondsSuspended = 0) => OnResumingEvent?.Invoke(secondsSuspended);
    }
}
