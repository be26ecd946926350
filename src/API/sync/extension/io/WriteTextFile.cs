/*
 * Writes text to a file in an extension's storage space and reports success or failure to a
 * JavaScript callback. ValidateArguments checks the (space, path, content, callback) shape and
 * stores the space, path and content. RunAsync validates the path through TextFileBase, creates
 * missing parent folders and overwrites the file. It then drops its reference to the content and
 * requests a garbage collection.
 */
using CEFBrowserProcess.API.sync.io;
using CEFBrowserProcess.Common;
using System;
using System.IO;

namespace CEFBrowserProcess.API.sync.@extension.io
{
    internal class WriteTextFile : TextFileBase<common.BaseResult>
    {
        public override int ArgumentsLength => 4;

        public override string FunctionName => "writeTextFile";

        /// <summary>
        /// Held from validation until the write completes, then set to null.
        /// </summary>
        private string _content;

        public override Tuple<bool, string> ValidateArguments(Xilium.CefGlue.CefV8Value[] arguments)
        {
            Tuple<bool, string> baseResult = base.ValidateArguments(arguments);
            if (!baseResult.Item1)
            {
                return baseResult;
            }

            // Unlike the read, content is a third string argument and the callback moves to the
            // fourth position.
            if (!arguments[0].IsString || !arguments[1].IsString || !arguments[2].IsString 
                || !arguments[3].IsFunction)
            {
                return new Tuple<bool, string>(false, $"Expected {ArgumentsLength} of type " + "(StorageSpace space, string path, string content function callback)");
            }

            string spaceStr = arguments[0].GetStringValue();
            string error = string.Empty;
            if (!ValidateSpaceArg(spaceStr, ref error))
            {
                return new Tuple<bool, string>(false, error);
            }
            _path = arguments[1].GetStringValue();
            _content = arguments[2].GetStringValue();

            return new Tuple<bool, string>(true, null);
        }

        protected override common.BaseResult RunAsync()
        {
            try
            {
                string error = string.Empty;
                if (!RunValidation(ref error, out string rootPath))
                {
                    // Failures return ReadFileResultExtensionIO, a BaseResult subtype, and the
                    // callback still receives only success and error.
                    return new ReadFileResultExtensionIO() { Success = false, Error = error };
                }
                string fullPath = Path.Combine(rootPath, _path);
                // Errors here are swallowed; a folder that could not be created shows up as the
                // StreamWriter exception below.
                AssureDirectoryExists(fullPath);
                // append false truncates an existing file; StreamWriter writes UTF-8 without a
                // byte order mark by default.
                using (StreamWriter writer = new StreamWriter(fullPath, false))
                {
                    writer.Write(_content);
                }
                if (_content != null)
                {
                    GC.SuppressFinalize(_content);
                    _content = null;
                    IxneVia.Client.CommonUtils.Utils.MemoryController.PerformGCCollect(false);
                }
                return new common.BaseResult() { Success = true };
            }
            catch (Exception e)
            {
                return new ReadFileResultExtensionIO() { Success = false, Error = e.Message };
            }
        }

        /// <summary>
        /// Adds nothing, so the callback object carries only success and, on failure, error.
        /// </summary>
        protected override void SetResult(common.BaseResult result, ref Xilium.CefGlue.CefV8Value callbackValue)
        {

        }

        private static void AssureDirectoryExists(string path)
        {
            try
            {
                string directory = Path.GetDirectoryName(path);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }
            catch
            {

            }
        }
    }
}
