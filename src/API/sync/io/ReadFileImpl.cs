/*
 * Shared base for file-reading functions that take (path, options, callback). It validates those
 * three arguments and parses encoding, maxBytesToRead and offset from the options object. It also
 * opens the file through a shared read check. Subclasses supply RunAsync and SetResult and use
 * _path, _options and GetFileStream. ReadFileResult adds an extraData string for their results.
 */
using CEFBrowserProcess.API.sync.common;
using CEFBrowserProcess.API.sync.io.enums;
using CEFBrowserProcess.CEF;
using System;
using System.IO;
using System.Web.Script.Serialization;
using Xilium.CefGlue;

namespace CEFBrowserProcess.API.sync.io
{
    public class ReadFileResult : BaseResult
    {
        public string extraData { get; set; }
    }
    public abstract class ReadFileImplBase<T> : AyncIOFunctionImpl<T> where T : ReadFileResult, new()
    {
        public class Options
        {
            public encoding encoding { get; set; }
            public uint maxBytesToRead { get; set; }
            public int offset { get; set; }
        }

        protected string _path;
        protected Options _options = new Options();
        protected static JavaScriptSerializer _serializer = new JavaScriptSerializer();
        public override int ArgumentsLength => 3;

        public override Tuple<bool, string> ValidateArguments(CefV8Value[] arguments)
        {
            Tuple<bool, string> validArguments = base.ValidateArguments(arguments);
            if (!validArguments.Item1)
                return validArguments;

            // Passing validation also stores options, path and callback, so subclasses depend on
            // it running before RunAsync.
            if (!arguments[0].IsString || !arguments[1].IsObject || !arguments[2].IsFunction)
                return new Tuple<bool, string>(false, "Expected 3 of type (string path, object options, function callback)");

            ParseOptions(arguments[1]);
            _path = arguments[0].GetStringValue();
            _callback = arguments[2];
            return new Tuple<bool, string>(true, null);
        }
        /// <summary>
        /// encoding keeps its current value unless ParseEncoding accepts the string; maxBytesToRead
        /// and offset are taken directly from the helper results.
        /// </summary>
        protected void ParseOptions(CefV8Value optionsValue)
        {
            var encodingValue = JavascriptHelper.GetStringValueForId(optionsValue, "encoding");
            encoding result = encoding.Default;
            if (encodingValue.ParseEncoding(ref result))
                _options.encoding = result;

            _options.maxBytesToRead = JavascriptHelper.GetUIntValueForId(optionsValue, "maxBytesToRead");
            _options.offset = JavascriptHelper.GetIntValueForId(optionsValue, "offset");
        }
        /// <summary>
        /// Returns false with a message when the file is missing or Utils.CanReadFile fails. On
        /// true, the caller owns the stream and must dispose it.
        /// </summary>
        protected bool GetFileStream(ref FileStream fileStream, out string error)
        {
            error = null;
            if (!File.Exists(_path))
            {
                error = "File not found '" + _path + "'";
                return false;
            }
            if (!Utils.CanReadFile(_path, out fileStream) || null == fileStream)
            {
                error = "Can't access file '" + _path + "'";
                return false;
            }
            return true;
        }
    }
}
