/*
 * Lists a directory for JavaScript in three steps. Run captures the path from the first argument,
 * RunAsync builds a JSON array of entries, and SetResult turns that into the callback object.
 * Files come first, most recently modified first, each tagged type 'file'. Subdirectories follow,
 * tagged 'dir', in the order the system returns them. The JSON travels as text in BaseResult.Data
 * and is parsed back into a V8 value for the callback.
 */
using CEFBrowserProcess.API.sync.common;
using CEFBrowserProcess.CEF;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;
using Xilium.CefGlue;

namespace CEFBrowserProcess.API.sync.io
{
    public class DirImpl : CommonAyncFunctionImpl<BaseResult>
    {
        #region Properties
        public override string FunctionName => "dir";

        private string _path;
        #endregion

        #region Implementation
        public override void Run(CefV8Value[] arguments)
        {
            // The path is stored before base.Run so that RunAsync and SetResult, which get no
            // arguments of their own, can read it.
            _path = arguments[0].GetStringValue();
            base.Run(arguments);
        }

        protected override BaseResult RunAsync()
        {
            // A missing directory gives a failure result instead of an exception, and SetResult
            // then sends data as null.
            if (!Directory.Exists(_path))
                return new BaseResult
                {
                    Success = false,
                    Error = "path not exists '" + _path + "'"
                };

            JArray result = new JArray();
            // A fresh FileInfo per path supplies LastWriteTime for sorting; only bare names, not
            // full paths, go into the array.
            var files = Directory.GetFiles(_path, "*").OrderByDescending(x => new System.IO.FileInfo(x).LastWriteTime);
            foreach (var file in files)
            {
                JObject fileObj = new JObject();
                fileObj["name"] = new FileInfo(file).Name;
                fileObj["type"] = "file";
                result.Add(fileObj);
            }
            var dirs = Directory.GetDirectories(_path);
            foreach (var dir in dirs)
            {
                JObject dirObj = new JObject();
                dirObj["name"] = new DirectoryInfo(dir).Name;
                dirObj["type"] = "dir";
                result.Add(dirObj);
            }

            return new BaseResult
            {
                Success = true,
                Data = result.ToString()
            };
        }
        protected override void SetResult(BaseResult result, ref CefV8Value callbackValue)
        {
            // path is set on success and failure alike, falling back to an empty string when _path
            // is null.
            using (CefV8Value data = CefV8Value.CreateString(_path ?? string.Empty))
            {
                callbackValue.SetValue("path", data, CefV8PropertyAttribute.None);
            }

            if (!result.Success)
            {
                using (CefV8Value data = CefV8Value.CreateNull())
                {
                    callbackValue.SetValue("data", data, CefV8PropertyAttribute.None);
                }
            }
            else
            {
                // Data holds the JSON text built in RunAsync. ParseV8Object turns it into a V8
                // value in _context, so the callback receives an array rather than a string.
                using (CefV8Value dataString = CefV8Value.CreateString(result.Data))
                using (CefV8Value data = JavascriptHelper.ParseV8Object(_context, dataString))
                {
                    callbackValue.SetValue("data", data, CefV8PropertyAttribute.None);
                }
            }
        }
        #endregion

    }
}
