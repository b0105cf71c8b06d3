/*
 * Wraps the GDK game-save API behind a per-container facade. Each public call maps a
 * GDKSaveContainer to a container name and one of two save providers, then runs a private worker.
 * Saves, loads, deletes and existence checks pass one at a time through a first-in-first-out gate,
 * made of a busy flag and a list of waiting completion sources, and each gated worker releases it
 * in a finally block. Writes and deletes also bump a counter that the suspend handler waits on
 * before closing both providers; resume reopens them. Init must complete before file calls, since
 * the providers are first opened there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Shipmate.Porting.GameCore;
using Unity.XGamingRuntime;
using UnityEngine;

public class GDKSave
{
    /// <summary>
    /// Number of writes and deletes that are queued or running.
    /// </summary>
    private int _saveCount;
    /// <summary>
    /// Provider opened for _user and used by every container whose isCloud is true. It is null
    /// until FetchSaveProvider stores it, and null again after a suspend.
    /// </summary>
    private XGameSaveProviderHandle _saveProvider;
    /// <summary>
    /// Provider opened with a null user; only MachineStorage maps here, as it alone has isCloud
    /// false.
    /// </summary>
    private XGameSaveProviderHandle _localSaveProvider;
    private XUserHandle _user;
    /// <summary>
    /// True while a gated operation holds the gate; cleared only when the gate is released with
    /// nobody waiting.
    /// </summary>
    private bool _treatingStorageTask = false;
    /// <summary>
    /// isCloud only selects the provider: SaveData and LocalSave share the user provider but keep
    /// separate container names.
    /// </summary>
    private readonly Dictionary<GDKSaveContainer, GDKSaveContainerInfo> _containerInfo = 
        new Dictionary<GDKSaveContainer, GDKSaveContainerInfo>
        {
            { GDKSaveContainer.SaveData, new GDKSaveContainerInfo{containerName = "SaveDataContainer", isCloud = true} },
            { GDKSaveContainer.LocalSave, new GDKSaveContainerInfo{containerName = "LocalSavesContainer", isCloud = true} },
            { GDKSaveContainer.MachineStorage, new GDKSaveContainerInfo{containerName = "MachineStorageContainer", isCloud = false} }
            
        };
    /// <summary>
    /// Waiters in arrival order; the head is released first.
    /// </summary>
    private List<TaskCompletionSource<bool>> _storageOps = new List<TaskCompletionSource<bool>>();


    public GDKSave(XUserHandle user)
    {
        _user = user;
        _saveCount = 0;
    }

    private void OnResume()
    {
        Debug.Log("GDKSave :: OnResume");
        // Reconnects without awaiting, so an operation started right after resume may still find
        // no provider, and fails.
        FetchSaveProvider().Forget();
    }

    /// <summary>
    /// Awaits both providers before subscribing to lifecycle events. If either provider fails to
    /// open, the exception propagates and no handler is subscribed.
    /// </summary>
    public async UniTask Init()
    {
        await FetchSaveProvider();
        GDKManager.OnSuspending += OnSuspend;
        GDKManager.OnResuming += OnResume;
    }

    private async UniTask OnSuspend()
    {
        Debug.Log("GDKSave :: OnSuspend");
        // We need to be sure that there is no storage operation is ongoing before suspend
        await UniTask.WaitUntil(() => _saveCount == 0);
        // Reached once no write or delete is pending; reads are not counted, so one may still be
        // in flight.
        DisposeConnectedStorage();
    }

    private void DisposeConnectedStorage()
    {
        Debug.Log("GameCorePlatformStorage :: DisposeConnectedStorage");
        // The null checks make a second dispose harmless, for example two suspends with no resume
        // between them.
        if (_saveProvider != null)
        {
            SDK.XGameSaveCloseProvider(_saveProvider);
            _saveProvider = null;
        }

        if (_localSaveProvider != null)
        {
            SDK.XGameSaveCloseProvider(_localSaveProvider);
            _localSaveProvider = null;
        }
    }

    private async UniTask<int> FetchSaveProvider()
    {
        var srcTask = new UniTaskCompletionSource<int>();
        var srcTaskLocal = new UniTaskCompletionSource<int>();

        // Both initializations start before either is awaited, so they run concurrently.
        SDK.XGameSaveInitializeProviderAsync(_user, GdkPlatformSettings.gameConfigScid, false, (hr, gameSaveProviderHandle) =>
        {
            // Success, or the one extra result code accepted here, stores the handle. Any other
            // code faults the task, and the later TrySetResult then has no effect.
            if (Unity.XGamingRuntime.Interop.HR.SUCCEEDED(hr) || hr == unchecked((int)0x80830004))
            {
                _saveProvider = gameSaveProviderHandle;
            }
            else
            {
                srcTask.TrySetException(
                    new GDKStorageException($"Error when initializing XGameSave. {hr}", hr, null));
            }
            
            Debug.Log("FetchSaveProvider - Game Save - XGameSaveInitializeProviderAsync " +
                      ResultCodeHelper.GetFailureReason(hr));
            
            srcTask.TrySetResult(hr);
        });
        
        // Same request with no user, for the provider that MachineStorage uses.
        SDK.XGameSaveInitializeProviderAsync(null, GdkPlatformSettings.gameConfigScid, false, (hr, gameSaveProviderHandle) =>
        {
            if (Unity.XGamingRuntime.Interop.HR.SUCCEEDED(hr) || hr == unchecked((int)0x80830004))
            {
                _localSaveProvider = gameSaveProviderHandle;
            }
            else
            {
                srcTaskLocal.TrySetException(
                    new GDKStorageException($"Error when initializing XGameSave. {hr}", hr, null));
            }
            
            Debug.Log("FetchSaveProvider - Local - XGameSaveInitializeProviderAsync " + ResultCodeHelper.GetFailureReason(hr));
            
            srcTaskLocal.TrySetResult(hr);
        });

        // WhenAll throws if either initialization faulted. Otherwise only the user provider's
        // result code is returned, and the local one is dropped.
        var (response, _) = await UniTask.WhenAll(srcTask.Task, srcTaskLocal.Task);
        
        return response;
    }

    public async UniTask SaveFile(string fileName, byte[] data, GDKSaveContainer container)
    {
        // Indexing throws KeyNotFoundException for a container value that has no entry.
        var information = _containerInfo[container];
        await SaveFile(fileName, data, information.isCloud ?  _saveProvider : _localSaveProvider, information.containerName);
    }

    public async UniTask<byte[]> LoadFile(string fileName, GDKSaveContainer container)
    {
        var information = _containerInfo[container];
        return await LoadFile(fileName, information.isCloud ? _saveProvider : _localSaveProvider, information.containerName);
    }

    public async UniTask DeleteFile(string fileName, GDKSaveContainer container)
    {
        var information = _containerInfo[container];
        await DeleteFile(fileName, information.isCloud ? _saveProvider : _localSaveProvider, information.containerName);
    }

    public async UniTask<bool> FileExists(string fileName, GDKSaveContainer container)
    {
        var information = _containerInfo[container];
        return await FileExists(fileName, information.isCloud ? _saveProvider : _localSaveProvider, information.containerName);
    }

    public string[] ListFiles(GDKSaveContainer container)
    {
        var information = _containerInfo[container];
        return ListFiles(information.isCloud ? _saveProvider : _localSaveProvider, information.containerName);
    }
    
    /// <summary>
    /// Runs outside the operation queue and synchronously, so it may run alongside a queued write.
    /// A failure, of the container creation or of the enumeration, throws GDKStorageException.
    /// </summary>
    private string[] ListFiles(XGameSaveProviderHandle saveProvider, string containerName)
    {
        SDK.XGameSaveCreateContainer(saveProvider, containerName, out var containerHandle);
        
        var hresult = SDK.XGameSaveEnumerateBlobInfo(containerHandle, out XGameSaveBlobInfo[] blobInfo);
        // Closed before the result is checked, so the handle is released on both paths.
        SDK.XGameSaveCloseContainer(containerHandle);
        if (hresult != 0)
        {
            throw new GDKStorageException("Error listing files of " + containerName + " with result " + ResultCodeHelper.GetFailureReason(hresult), hresult, null);
        }

        // Returns blob names only, in the order the enumeration gives them.
        return blobInfo.Select(info => info.Name).ToArray();
    }
    
    private async UniTask SaveFile(string fileName, byte[] data, XGameSaveProviderHandle saveProvider, string containerName)
    {
        // Incremented before waiting in the queue, so a suspend that arrives while this write is
        // still queued also waits for it. Only writes and deletes are counted; reads and existence
        // checks are not.
        _saveCount++;
        await VerifyAndWaitForOtherStorageTasks();
        // Declared outside the try so the finally block can close them.
        XGameSaveContainerHandle containerHandle = null;
        XGameSaveUpdateHandle setHandle = null;
        
        try
        {
            SDK.XGameSaveCreateContainer(saveProvider, containerName, out containerHandle);
         
            SDK.XGameSaveCreateUpdate(containerHandle, containerName, out setHandle);

            // The write is only staged here and takes effect when the update is submitted.
            SDK.XGameSaveSubmitBlobWrite(setHandle, fileName, data);

            var taskSrc = new UniTaskCompletionSource();

            // The callback turns the result code into completion, or into a GDKStorageException
            // that carries the file name.
            SDK.XGameSaveSubmitUpdateAsync(setHandle, hresult =>
            {
                Debug.Log($"SaveFile hresult : {hresult} for file {fileName}");
                if( hresult== 0 )
                {
                    taskSrc.TrySetResult();
                }
                else
                {
                    taskSrc.TrySetException(
                        new GDKStorageException("Error saving file name " + fileName + " with result " + ResultCodeHelper.GetFailureReason(hresult), hresult, fileName));
                }
            });

            await taskSrc.Task;
        }
        finally
        {
            // Handles are closed first, then the gate passes to the next waiter, and the counter
            // drops last. A waiting suspend therefore sees zero only after this write has released
            // everything.
            SDK.XGameSaveCloseUpdate(setHandle);
            SDK.XGameSaveCloseContainer(containerHandle);
            DequeuePendingStorageTasks();
            _saveCount--;
        }
    }
    
    private async UniTask<byte[]> LoadFile(string fileName, XGameSaveProviderHandle saveProvider, string containerName)
    {
        // Reads take the gate but leave _saveCount alone.
        await VerifyAndWaitForOtherStorageTasks();

        try
        {
            return await InternalLoadFile(fileName, saveProvider, containerName);

        }
        finally
        {
            DequeuePendingStorageTasks();
        }
    }
    private async UniTask DeleteFile(string fileName, XGameSaveProviderHandle saveProvider, string containerName)
    {
        // A delete writes too, so suspend waits for it as well.
        _saveCount++;
        await VerifyAndWaitForOtherStorageTasks();
        XGameSaveContainerHandle containerHandle = null;

        try
        {
            Debug.Log($"GameCorePlatformStorage:: DeleteFile:: EStorageType.CLOUD : ");

            SDK.XGameSaveCreateContainer(saveProvider, containerName, out containerHandle);
            Debug.Log($"GameCorePlatformStorage:: DeleteFile:: containerHandle created for deletion: ");

            var taskSrc = new UniTaskCompletionSource<bool>();

            // The blob is read first, to choose between deleting it and reporting it absent.
            SDK.XGameSaveReadBlobDataAsync(containerHandle, new string[] { fileName }, (hresult, blobs) =>
            {
                if (hresult == 0)
                {
                    Debug.Log($"GameCorePlatformStorage:: DeleteFile:: Blob {fileName} exists, proceeding to delete.");

                    // The update is created, staged and submitted synchronously inside the read
                    // callback while the container is still open. The finally closes the container
                    // only after taskSrc completes.
                    SDK.XGameSaveCreateUpdate(containerHandle, containerName, out var updateHandle);
                    var hresultForDeletion = SDK.XGameSaveSubmitBlobDelete(updateHandle, fileName);

                    if (hresultForDeletion != 0)
                    {
                        SDK.XGameSaveCloseUpdate(updateHandle);
                        // This path completes with a plain Exception, so a caller catching only
                        // GDKStorageException will not catch it.
                        taskSrc.TrySetException(new Exception($"Error deleting blob {fileName} with result {hresultForDeletion}"));
                        return;
                    }

                    var updateResult = SDK.XGameSaveSubmitUpdate(updateHandle);
                    SDK.XGameSaveCloseUpdate(updateHandle);
                    if (updateResult != 0)
                    {
                        taskSrc.TrySetException(new GDKStorageException(
                            "Error submitting updates after deleting " + fileName + " with result " + ResultCodeHelper.GetFailureReason(updateResult), updateResult, fileName));
                        return;
                    }

                    Debug.Log($"GameCorePlatformStorage:: DeleteFile:: {fileName} deleted successfully.");
                    taskSrc.TrySetResult(true);
                }
                else if (hresult == HR.E_GS_BLOB_NOT_FOUND)
                {
                    Debug.Log($"GameCorePlatformStorage:: DeleteFile:: Blob {fileName} not found, nothing to delete.");
                    taskSrc.TrySetResult(false);
                }
                else
                {
                    taskSrc.TrySetException(new GDKStorageException(
                        "Error checking file " + fileName + " with result " + ResultCodeHelper.GetFailureReason(hresult), hresult, fileName));
                }
            });

            await taskSrc.Task;
        }
        finally
        {
            SDK.XGameSaveCloseContainer(containerHandle);
            DequeuePendingStorageTasks();
            _saveCount--;
        }
    }

    private async UniTask<bool> FileExists(string fileName, XGameSaveProviderHandle saveProvider, string containerName)
    {
        await VerifyAndWaitForOtherStorageTasks();

        try
        {
            // InternalLoadFile is called because this method already holds the gate. Going through
            // LoadFile would queue behind this call, which would never release the gate.
            byte[] data = await InternalLoadFile(fileName, saveProvider, containerName);
            return (data != null);
        }
        catch (Exception e)
        {
            Debug.LogError("Exception raised while checking if file exists. " + e.Message);
            return false;
        }
        finally
        {
            DequeuePendingStorageTasks();
        }
    }
    /// <summary>
    /// Not gated itself; callers hold the gate. The completion source's task is returned unawaited,
    /// so the caller's await observes the callback's result.
    /// </summary>
    private UniTask<byte[]> InternalLoadFile(string fileName, XGameSaveProviderHandle saveProvider, string containerName)
    {
        SDK.XGameSaveCreateContainer(saveProvider, containerName, out var containerHandle);

        var taskSrc = new UniTaskCompletionSource<byte[]>();

        SDK.XGameSaveReadBlobDataAsync(containerHandle, new string[] { fileName }, (hresult, blobs) =>
        {
            // The container is closed once the read reports back, on success and failure alike.
            SDK.XGameSaveCloseContainer(containerHandle);
            Debug.Log("LoadFile hresult : " + ResultCodeHelper.GetFailureReason(hresult) + " for file " + fileName);
            if (hresult != 0)
            {
                taskSrc.TrySetException(new GDKStorageException(
                    "Error loading file " + fileName + " with result " + ResultCodeHelper.GetFailureReason(hresult), hresult,
                    fileName));
            }
            else
            {
                // Only one name was requested, so the first blob is the requested file.
                taskSrc.TrySetResult(blobs[0].Data);
            }
        });

        return taskSrc.Task;
    }
    
    /// <summary>
    /// Hands the gate to the oldest waiter without clearing the flag, so no newcomer can slip in
    /// between. Example: A runs while B and then C queue. A's release wakes B, B's release wakes C,
    /// and C's release finds the list empty and clears the flag.
    /// </summary>
    private void DequeuePendingStorageTasks()
    {
        if (_storageOps.Count == 0)
        {
            _treatingStorageTask = false;
            return;
        }

        var op = _storageOps[0];
        _storageOps.RemoveAt(0);
        op.SetResult(true);
    }

    private async UniTask VerifyAndWaitForOtherStorageTasks()
    {
        // The first caller takes the gate at once. Later callers wait on a new completion source
        // until they are released in arrival order.
        if (!_treatingStorageTask)
        {
            _treatingStorageTask = true;
            return;
        }

        var op = new TaskCompletionSource<bool>();
        _storageOps.Add(op);
        await op.Task;
    }
}

/// <summary>
/// Describes one container: the name passed to the API and, through isCloud, which provider it
/// uses.
/// </summary>
public class GDKSaveContainerInfo
{
    public string containerName;
    public bool isCloud;
}
/// <summary>
/// HRCode carries the platform result code. FileName is null for provider initialization and
/// listing errors.
/// </summary>
public class GDKStorageException : Exception
{
    public int HRCode {get; private set;}
    public string FileName {get; private set;}

    public GDKStorageException(string message, int hrCode, string fileName) : base(message)
    {
        HRCode = hrCode;
        FileName = fileName;
    }
}
