using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using Unity.XGamingRuntime;
using UnityEngine;
using UnityEngine.GameCore;

namespace Shipmate.Porting.GameCore
{
    /// <summary>
    /// Starts the Xbox layer when the engine loads: initialises the runtime, signs in the default user,
    /// then creates GDKSave and GDKSessions. Every frame it dispatches the platform's completed calls and
    /// pumps GDKSessions, and it forwards the process lifetime events to OnSuspending and OnResuming.
    /// </summary>
    public class GDKManager : IPlayerLoopItem
    {
        public static GDKManager Instance { get; private set; }

        /// <summary>Every handler is awaited before the platform is told that the game may suspend.</summary>
        public static event Func<UniTask> OnSuspending;
        public static event Action OnResuming;

        public XUserHandle User { get; private set; }
        public GDKSave Save { get; private set; }
        /// <summary>Set once the start is done, so the game is ready when this is not null.</summary>
        public GDKSessions Sessions { get; private set; }

        [RuntimeInitializeOnLoadMethod]
        private static void Boot()
        {
            Instance = new GDKManager();
            PlayerLoopHelper.AddAction(PlayerLoopTiming.Update, Instance);
            GameCorePLM.OnSuspendingEvent += () => Suspend().Forget();
            GameCorePLM.OnResumingEvent += secondsSuspended => OnResuming?.Invoke();
            Instance.Init().Forget();
        }

        private async UniTask Init()
        {
            int hr = SDK.XGameRuntimeInitialize();
            if (!Unity.XGamingRuntime.Interop.HR.SUCCEEDED(hr))
            {
                throw new GDKAPIException("Error initializing the game runtime " + ResultCodeHelper.GetFailureReason(hr), hr);
            }

            var userTask = new UniTaskCompletionSource<XUserHandle>();
            SDK.XUserAddAsync(XUserAddOptions.AddDefaultUserSilently, (result, user) =>
            {
                if (Unity.XGamingRuntime.Interop.HR.SUCCEEDED(result))
                {
                    userTask.TrySetResult(user);
                    return;
                }

                userTask.TrySetException(new GDKAPIException("Error signing in the default user " + ResultCodeHelper.GetFailureReason(result), result));
            });
            User = await userTask.Task;

            Save = new GDKSave(User);
            await Save.Init();
            Sessions = new GDKSessions(User);
            Debug.Log("GDKManager :: ready");
        }

        private static async UniTask Suspend()
        {
            if (OnSuspending != null)
            {
                await UniTask.WhenAll(OnSuspending.GetInvocationList().Select(handler => ((Func<UniTask>)handler)()));
            }

            GameCorePLM.AmReadyToSuspendNow();
        }

        public bool UserCanPlayOnline()
        {
            int hr = SDK.XUserCheckPrivilege(User, XUserPrivilegeOptions.None, XUserPrivilege.Multiplayer, out bool hasPrivilege, out _);
            return Unity.XGamingRuntime.Interop.HR.SUCCEEDED(hr) && hasPrivilege;
        }

        /// <summary>The per-frame work; an exception is logged and the next frame runs again, as in Update.</summary>
        public bool MoveNext()
        {
            try
            {
                SDK.XTaskQueueDispatch(0);
                Sessions?.DoUpdate();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            return true;
        }
    }
}
