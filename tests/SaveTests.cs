/*
 * Tests for the save service on the booted manager. Each call returns a UniTask that `Xbox.Run`
 * completes by stepping engine frames. `Xbox.Ready` resets lobby, friends and matchmaking state
 * but leaves stored files in place, so each test writes under file names of its own. The last test
 * starts several calls before running any of them, to check that they complete one after another
 * in the order they were made.
 */
using System.Text;
using Shipmate.Porting.GameCore;
using Xunit;

public class SaveTests
{
    /// <summary>
    /// UTF-8 gives a fresh byte array each time, and `Assert.Equal` compares the arrays element by
    /// element, so saved and loaded data can be compared directly.
    /// </summary>
    static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    [Fact]
    public void SaveFileKeepsEachContainerApart()
    {
        var save = Xbox.Ready().Save;
        Xbox.Run(save.SaveFile("apart.dat", Bytes("user"), GDKSaveContainer.SaveData));
        // The same file name in a second container must not overwrite the first one's data.
        Xbox.Run(save.SaveFile("apart.dat", Bytes("local"), GDKSaveContainer.LocalSave));
        Xbox.Run(save.SaveFile("machine.dat", Bytes("machine"), GDKSaveContainer.MachineStorage));

        Assert.Equal(Bytes("user"), Xbox.Run(save.LoadFile("apart.dat", GDKSaveContainer.SaveData)));
        Assert.Equal(Bytes("local"), Xbox.Run(save.LoadFile("apart.dat", GDKSaveContainer.LocalSave)));
        // A file exists only in the container it was saved to. "machine.dat" is in
        // `MachineStorage`, so `SaveData` reports it missing.
        Assert.False(Xbox.Run(save.FileExists("machine.dat", GDKSaveContainer.SaveData)));
        Assert.False(Xbox.Run(save.FileExists("apart.dat", GDKSaveContainer.MachineStorage)));
    }

    [Fact]
    public void LoadFileReturnsTheBytesOrFailsWithBlobNotFound()
    {
        var save = Xbox.Ready().Save;
        Xbox.Run(save.SaveFile("load.dat", Bytes("abc"), GDKSaveContainer.MachineStorage));
        Assert.Equal(Bytes("abc"), Xbox.Run(save.LoadFile("load.dat", GDKSaveContainer.MachineStorage)));

        var error = Assert.Throws<GDKStorageException>(() => Xbox.Run(save.LoadFile("missing.dat", GDKSaveContainer.MachineStorage)));
        // The expected HRESULT is written as a hex literal above `int.MaxValue`, so it needs an
        // unchecked cast to match the `int` `HRCode`.
        Assert.Equal(unchecked((int)0x80830008), error.HRCode);
        Assert.Equal("missing.dat", error.FileName);
    }

    [Fact]
    public void DeleteFileRemovesItAndIgnoresAMissingOne()
    {
        var save = Xbox.Ready().Save;
        Xbox.Run(save.SaveFile("delete.dat", Bytes("x"), GDKSaveContainer.SaveData));
        Xbox.Run(save.DeleteFile("delete.dat", GDKSaveContainer.SaveData));
        Assert.False(Xbox.Run(save.FileExists("delete.dat", GDKSaveContainer.SaveData)));

        // Deleting a file that is already gone must complete. `Run` would rethrow any failure here
        // and fail the test.
        Xbox.Run(save.DeleteFile("delete.dat", GDKSaveContainer.SaveData));
    }

    [Fact]
    public void FileExistsAnswersWithoutThrowing()
    {
        var save = Xbox.Ready().Save;
        Xbox.Run(save.SaveFile("exists.dat", Bytes("x"), GDKSaveContainer.LocalSave));

        Assert.True(Xbox.Run(save.FileExists("exists.dat", GDKSaveContainer.LocalSave)));
        Assert.False(Xbox.Run(save.FileExists("nothing.dat", GDKSaveContainer.LocalSave)));
    }

    [Fact]
    public void ListFilesNamesTheFilesOfTheContainer()
    {
        var save = Xbox.Ready().Save;
        Xbox.Run(save.SaveFile("list-a.dat", Bytes("a"), GDKSaveContainer.MachineStorage));
        Xbox.Run(save.SaveFile("list-b.dat", Bytes("b"), GDKSaveContainer.MachineStorage));

        // `ListFiles` returns its result directly, so there is no task to run.
        var files = save.ListFiles(GDKSaveContainer.MachineStorage);

        Assert.Contains("list-a.dat", files);
        Assert.Contains("list-b.dat", files);
        Assert.DoesNotContain("list-a.dat", save.ListFiles(GDKSaveContainer.SaveData));
    }

    [Fact]
    public void CallsStartedTogetherRunOneAtATimeInCallOrder()
    {
        var save = Xbox.Ready().Save;
        // None of these four tasks is awaited yet. The service has to take them in the order they
        // were called.
        var failing = save.LoadFile("order-missing.dat", GDKSaveContainer.SaveData);
        var saving = save.SaveFile("order.dat", Bytes("first"), GDKSaveContainer.SaveData);
        var loading = save.LoadFile("order.dat", GDKSaveContainer.SaveData);
        var exists = save.FileExists("order.dat", GDKSaveContainer.SaveData);

        // `loading` returns "first" although `saving` has not been run yet. This shows the save
        // queued before it already finished.
        Assert.Equal(Bytes("first"), Xbox.Run(loading));
        Assert.True(Xbox.Run(exists));
        Xbox.Run(saving);
        // The load started first failed on its own, and its exception surfaces only when its task
        // is run.
        Assert.Throws<GDKStorageException>(() => Xbox.Run(failing));
    }
}
