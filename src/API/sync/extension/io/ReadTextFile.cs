/*
 * Reads a whole text file from an extension's storage space and passes its text to a JavaScript
 * callback. ValidateArguments checks the (space, path, callback) shape and stores the space and
 * path. RunAsync then resolves and checks the root folder through TextFileBase, reads the file and
 * records whether it is larger than 10 MB. After the callback runs, ExecuteResultSafe requests a
 * garbage collection, with no minimum interval for large files.
 */
using ODKv2API;
using CEFBrowserProcess.API.sync.common;
using CEFBrowserProcess.API.sync.io;
using CEFBrowserProcess.Common;
using CEFBrowserProcess.Utils;
using System;
using System.IO;

namespace CEFBrowserProcess.API.sync.@extension.io
{
    internal class ReadTextFile : TextFileBase<ReadFileResultExtensionIO>
    {
        public override int ArgumentsLength => 3;

        public override string FunctionName => "readTextFile";

        //10mb
        private const long k10MB = 1024 * 1024 * 10;
        /// <summary>
        /// Set in RunAsync on the worker thread and read later in ExecuteResultSafe on the context
        /// thread.
        /// </summary>
        private bool _forceGC = false;
        
        public override Tuple<bool, string> ValidateArguments(Xilium.CefGlue.CefV8Value[] arguments)
        {
            Tuple<bool, string> baseResult = base.ValidateArguments(arguments);
            if (!baseResult.Item1)
            {
                return baseResult;
            }

            // Types are checked by position: space and path as strings, callback as a function.
            if (!arguments[0].IsString || !arguments[1].IsString || !arguments[2].IsFunction)
            {
                return new Tuple<bool, string>(false, $"Expected {ArgumentsLength} of type " + "(StorageSpace space, string path, function callback)");
            }

            string spaceStr = arguments[0].GetStringValue();
            string error = string.Empty;
            // Fills _space on success; the enum name must match case-sensitively, e.g. "videos"
            // parses but "Videos" does not.
            if (!ValidateSpaceArg(spaceStr, ref error))
            {
                return new Tuple<bool, string>(false, error);
            }
            _path = arguments[1].GetStringValue();

          


            return new Tuple<bool, string>(true, null);
        }

        protected override ReadFileResultExtensionIO RunAsync()
        {
            try
            {                
                string error = string.Empty;                                            
                // Rejects an empty path, or one that resolves outside the space's root folder,
                // before any file access.
                if (!RunValidation(ref error, out string rootPath))
                {
                    return new ReadFileResultExtensionIO() { Success = false, Error = error };
                }
                System.IO.StreamReader streamReader;
                
                string fullPath = System.IO.Path.Combine(rootPath, _path);
                // A missing file is reported with the relative path the caller gave, not the full
                // path.
                if (!System.IO.File.Exists(fullPath))
                {
                    return new ReadFileResultExtensionIO() { Success = false, Error = _path + " does not exist." };
                }
                // Measured from the file size before reading, so the GC decision does not depend
                // on the decoded string.
                _forceGC = new FileInfo(fullPath).Length > k10MB;
                // OpenText decodes as UTF-8 and honours a byte order mark if one is present.
                streamReader = System.IO.File.OpenText(fullPath);
                using (streamReader)
                {
                   return new ReadFileResultExtensionIO() { Success = true, content = streamReader.ReadToEnd() };
                }
            
            }
        
            catch (System.Exception e)
            {
                return new ReadFileResultExtensionIO() { Success = false, Error = e.Message };
            }
        }

        protected override void SetResult(ReadFileResultExtensionIO result, ref Xilium.CefGlue.CefV8Value callbackValue)
        {
            // content is set on failure too, as an empty string, so the callback can read it
            // without a check.
            using (Xilium.CefGlue.CefV8Value content = Xilium.CefGlue.CefV8Value.CreateString(result.content ?? string.Empty))
            {
                callbackValue.SetValue("content", content, Xilium.CefGlue.CefV8PropertyAttribute.None);
            }

            if (!result.Success)
            {
                return;
            }
            GC.SuppressFinalize(result.content);
            
        }

        protected override void ExecuteResultSafe(ReadFileResultExtensionIO result)
        {
            base.ExecuteResultSafe(result);
            // Runs after the callback and its cleanup; 0 replaces the minimum interval when the
            // file was over 10 MB.
            IxneVia.Client.CommonUtils.Utils.MemoryController.PerformGCCollect(_forceGC ?
                0 :
                IxneVia.Client.CommonUtils.Utils.MemoryController.kGCCollectMinInterval, false);
        }
    }
         
}
