/*
 * Answers whether a path exists as either a file or a directory. Run stores the first argument,
 * RunAsync checks it and SetResult sends exist and path to the callback. A missing path still
 * counts as success, with exist false.
 */
using CEFBrowserProcess.API.sync.common;
using System.IO;
using Xilium.CefGlue;

namespace CEFBrowserProcess.API.sync.io
{
    internal class PathExistResult : BaseResult
    {
        public bool Exist { get; set; }
        public string Path { get; set; }
    }

    internal class PathExistImpl : CommonAyncFunctionImpl<PathExistResult>
    {
        #region Properties
        public override string FunctionName => "exist";

        private string _path;
        #endregion

        #region Implementation
        public override void Run(CefV8Value[] arguments)
        {
            _path = arguments[0].GetStringValue();
            base.Run(arguments);
        }

        protected override PathExistResult RunAsync()
        {
            // Both checks are needed because File.Exists is false for directories and
            // Directory.Exists is false for files.
            if (File.Exists(_path) || Directory.Exists(_path))
                return new PathExistResult { Exist = true, Success = true, Path = _path };

            return new PathExistResult { Exist = false, Success = true, Path = _path };
        }

        protected override void SetResult(PathExistResult result, ref CefV8Value callbackValue)
        {
            using (CefV8Value data = CefV8Value.CreateBool(result.Exist))
            {
                callbackValue.SetValue("exist", data, CefV8PropertyAttribute.None);
            }

            // The queried path is echoed back alongside the answer.
            using (CefV8Value data = CefV8Value.CreateString(result.Path))
            {
                callbackValue.SetValue("path", data, CefV8PropertyAttribute.None);
            }
        }
        #endregion
    }
}
