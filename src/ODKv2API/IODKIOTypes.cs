using CEFBrowserProcess.API.sync.io.enums;
using Ixnevia.ODK.Common.Attributes;
using Folder = IxneVia.BL.Interfaces.Enums.CustomFolder;

namespace ODKv2API
{
    /// <summary>
    /// "ixnevia.io". The functions are replaced by the synchronous io plugin when the object is
    /// created, which also checks the Io permission on each call; the related types publish
    /// "ixnevia.io.enums.encoding" and "ixnevia.io.enums.fileListenerState" for it to fill.
    /// </summary>
    public interface IIxneviaIO
    {
        void dir(string path, JSFunctionDescriptor callback);
        void exist(string path, JSFunctionDescriptor callback);
        [RelatedType(typeof(encoding))]
        void readTextFile(string path, object options, JSFunctionDescriptor callback);
        void readBinaryFile(string path, object options, JSFunctionDescriptor callback);
        [RelatedType(typeof(fileListenerState))]
        void listenOnFile(string id, string path, object options, JSFunctionDescriptor callback);
        void stopFileListener(string id);

        [CustomFolder(Folder.IxneviaRuntimeFolder)]
        string ixneviaRuntimeFolder { get; }
        [CustomFolder(Folder.IxneviaRuntimeFolderWithVersion)]
        string ixneviaRuntimeFolderWithVersion { get; }
        [CustomFolder(Folder.ObsInstallationFolder)]
        string obsInstallationFolder { get; }
    }
}
