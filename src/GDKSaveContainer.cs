/*
 * Values naming the save container that a save or load call works in.
 */
namespace Shipmate.Porting.GameCore
{
    public enum GDKSaveContainer
    {
        SaveData,
        LocalSave,
        MachineStorage
    }
}
