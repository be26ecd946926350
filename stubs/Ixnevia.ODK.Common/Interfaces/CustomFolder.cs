// Replacement of the client's IxneVia.BL.Interfaces library type CustomFolder: the client folders
// that an API property can expose (the client's own library, not in this repository).
namespace IxneVia.BL.Interfaces.Enums
{
    public enum CustomFolder
    {
        IxneviaRuntimeFolder,
        IxneviaRuntimeFolderWithVersion,
        ObsInstallationFolder
    }
}
