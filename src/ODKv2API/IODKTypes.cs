using System;
using Ixnevia.ODK.Common.Attributes;
using ODKv2API.TeamSpeak;

namespace ODKv2API
{
    /// <summary>
    /// The page's "ixnevia" object: each property becomes a sub-object at "ixnevia.&lt;name&gt;".
    /// </summary>
    public interface IIxneviaAPI
    {
        IIxneviaIO io { get; }
        IIxneviaExtensions extensions { get; }
        IIxneviaWeb web { get; }
        IIxneviaWindows windows { get; }
        IxneviaTeamspeak teamspeak { get; }
    }

    /// <summary>
    /// "ixneviaInternal", given to internal pages; it has no members of its own here.
    /// </summary>
    public interface IIxneviaInternalApi
    {
    }

    /// <summary>
    /// "IxneviaStore", given to the store host; it has no members of its own here.
    /// </summary>
    public interface IStoreApi
    {
    }

    /// <summary>
    /// Both "ixnevia.extensions" and "IxneviaExtensions". The synchronous io functions are served
    /// under "ixnevia.extensions.io" only.
    /// </summary>
    public interface IIxneviaExtensions
    {
        IIxneviaExtensionsIO io { get; }
        event EventHandler onUncaughtException;
    }

    public interface IIxneviaExtensionsIO
    {
        [SyncMethod]
        void readTextFile(StorageSpace space, string path, JSFunctionDescriptor callback);
        [SyncMethod]
        void writeTextFile(StorageSpace space, string path, string content, JSFunctionDescriptor callback);
    }

    public interface IIxneviaWindows
    {
        /// <summary>
        /// Returns the main window's global object.
        /// </summary>
        [SyncMethod]
        object getMainWindow();
    }

    /// <summary>
    /// The roots that ixnevia.extensions.io reads and writes under.
    /// </summary>
    public enum StorageSpace
    {
        appDataRoaming,
        videos,
        screenshots
    }

    /// <summary>
    /// Stands for a page function passed as a callback argument.
    /// </summary>
    public class JSFunctionDescriptor
    {
    }

    public class JSFunctionBaseResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// The codes come from the browser process; none is named on this side.
    /// </summary>
    public enum ErrorCodes
    {
    }
}
