/*
 * Shared path handling for the extension file functions. OnContextResolved runs on the calling
 * thread and takes the extension id from the host of an ixnevia-extension frame URL.
 * ValidateSpaceArg parses the storage space name. RunValidation runs later on the worker thread.
 * It maps the space and id to a root folder with SpaceToPath and rejects paths that resolve
 * outside that folder with HandleInvalidPath. Subclasses combine the root and path only after it
 * succeeds.
 */
using CEFBrowserProcess.API.sync.common;
using CEFBrowserProcess.API.sync.io;
using CEFBrowserProcess.Common;
using CEFBrowserProcess.Utils;
using System;
using System.IO;
using IxneVia.Client.CommonUtils;

namespace CEFBrowserProcess.API.sync.@extension.io
{
    internal abstract class TextFileBase<T> : AyncIOFunctionImpl<T> where T : BaseResult, new()
    {
        /// <summary>
        /// Filled by ValidateSpaceArg; holds the enum's default value until then.
        /// </summary>
        protected ODKv2API.StorageSpace _space;

        protected string _path;
        /// <summary>
        /// Extension id taken from the frame URL host; stays null for frames with any other scheme,
        /// which leaves SpaceToPath without a folder.
        /// </summary>
        protected string _uid;
        protected bool ValidateSpaceArg(string spaceStr, ref string errror)
        {
            if (!Enum.TryParse(spaceStr, out _space))
            {
                errror = "invalid argument |StorageSpace|: '" + spaceStr + "'";
                return false;
            }

            return true;
        }

        protected override void OnContextResolved(Xilium.CefGlue.CefV8Context context)
        {
            try
            {
                using (var frame = context?.GetFrame())
                {
                    if (frame == null)
                        return;
                    // A URL that does not parse leaves _uid unset instead of failing the call.
                    if (!Xilium.CefGlue.CefRuntime.ParseUrl(frame.Url, out var properties) || properties == null)
                    {
                        return;
                    }

                    if (properties.Scheme.Equals("ixnevia-extension", StringComparison.InvariantCultureIgnoreCase))
                    {
                        _uid = properties.Host;
                    }
                }
            }
            catch (Exception e)
            {
                RendererLogger.Instance.Error("ixnevia.extensions.io fail to get context", e);
            }
        }

        protected bool RunValidation(ref string error, out string rootPath)
        {
            rootPath = null;

            // Null or empty paths are rejected before any folder is resolved.
            if (string.IsNullOrEmpty(_path))
            {
                error = "Path not provided.";
                return false;
                
            }

            rootPath = SpaceToPath();
            // An empty root from SpaceToPath also ends up here: DirectoryInfo throws on an empty
            // path, the check counts that as invalid, and the error is Permission denied.
            if (HandleInvalidPath(rootPath, _path))
            {
                rootPath = null;
                error = "Permission denied";
                return false;
                
            }

            return true;
        }

        /// <summary>
        /// Returns an empty string when no folder applies. appDataRoaming needs a non-empty _uid,
        /// videos and screenshots need _uid equal to RendererExtensionUtils.UID, and other spaces
        /// get no folder.
        /// </summary>
        protected string SpaceToPath()
        {
            string rootPath = string.Empty;
            try
            {
                if (_space == ODKv2API.StorageSpace.appDataRoaming)
                {
                    if (!string.IsNullOrEmpty(_uid))
                    {
                        rootPath = GetExtensionAppDataFolder(_uid);
                    }
                }
                else if (_space == ODKv2API.StorageSpace.videos)
                {
                    if (_uid == RendererExtensionUtils.UID)
                    {
                        rootPath = RendererExtensionUtils.VideoFolder;
                    }
                }
                else if (_space == ODKv2API.StorageSpace.screenshots)
                {
                    if (_uid == RendererExtensionUtils.UID)
                    {
                        rootPath = RendererExtensionUtils.ScreenshotFolder;
                    }
                }
            }
            catch { }
            return rootPath;
        }

        /// <summary>
        /// Returns true when the path resolves outside the root or cannot be resolved at all.
        /// </summary>
        protected bool HandleInvalidPath(string rootPath, string path)
        {
            bool isInvalidPath = false;
            try
            {
                var combined = Path.Combine(rootPath, path);
                var info = new DirectoryInfo(rootPath);
                // Both full paths end in exactly one separator, so a sibling such as C:\data\ext2
                // does not pass as inside the root C:\data\ext by prefix.
                string rootFullPath = info.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string combinedFullPath = new DirectoryInfo(combined).FullName + Path.DirectorySeparatorChar;
                // Example: root C:\data\ext with path ..\other\a.txt resolves to
                // C:\data\other\a.txt\, which lacks the prefix C:\data\ext\ and is rejected. An
                // absolute path replaces the root in Path.Combine and is caught the same way.
                if (!combinedFullPath.StartsWith(rootFullPath, StringComparison.OrdinalIgnoreCase))
                {
                    isInvalidPath = true;
                }
            }
            catch { isInvalidPath = true; }

            return isInvalidPath;
        }

        public static string GetExtensionAppDataFolder(string extensionID)
        {
            // Each extension gets a subfolder, named by its id, under the roaming app data folder.
            return Path.Combine(HelperCommonConfiguration.IxneviaRoamingAppDataFolder, extensionID);
        }
    }
}
