/*
 * Reads a text file in chunks of whole lines, starting at a byte offset, and returns the text with
 * JSON progress information. RunAsync opens the file through GetFileStream and seeks to the
 * offset. It reads lines until about maxBytesToRead bytes are consumed and serializes done,
 * length, index and lines. SetResult passes the text as content and the parsed JSON as info, and a
 * garbage collection is requested after each delivery.
 */
using CEFBrowserProcess.CEF;
using Xilium.CefGlue;
using System;
using System.Text;

namespace CEFBrowserProcess.API.sync.io
{
    public class ReadTextFileImpl : ReadFileImplBase<ReadFileResult>
    {
        private const string kFunctionSig = "readTextFile(string path, object options, function callback)";

        public override string FunctionName => "readTextFile";

        protected override ReadFileResult RunAsync()
        {
            try
            {
                System.IO.FileStream fileStream = null;
                if (!GetFileStream(ref fileStream, out string error))
                {
                    return new ReadFileResult() { Success = false, Error = error };
                }

                // An empty file read from offset 0 is not an error: it falls through and returns
                // empty content with done true.
                bool shouldReturnUnblockingString = fileStream.Length == 0 && _options.offset == 0;
                // Example: a 100-byte file with offset 100 fails as out of bounds, while offset 99
                // reads the line holding the last byte.
                if (_options.offset >= fileStream.Length && !shouldReturnUnblockingString)
                {
                    _serializer.Serialize(new { done = true, length = 0 });
                    using (fileStream)
                        return new ReadFileResult() { Success = false, Error = "offset is out of bounds " + $"({_options.offset} > {fileStream.Length})" };
                }               
                using (fileStream)
                {
                    using (StreamReaderWapprer reader = new StreamReaderWapprer(fileStream, Utils.CovertEncoder(_options.encoding)))
                    {
                        //extra space for improving performance
                        StringBuilder stringBuilder = new StringBuilder(_options.maxBytesToRead == 0 ? (int)fileStream.Length : (int)(_options.maxBytesToRead * 1.1));

                        // Seeking the base stream here works because the reader has not buffered
                        // any characters yet, so Position then equals the offset.
                        reader.BaseStream.Seek(_options.offset, System.IO.SeekOrigin.Begin);
                        string line = "";
                        long lenRead = 0;
                        // A maxBytesToRead of 0 means no limit.
                        uint maxResponseSize = _options.maxBytesToRead > 0 ? _options.maxBytesToRead : uint.MaxValue;
                        int lastPos = reader.Position;
                        int lines = 0;
                        // The limit is tested before each line, so the last line can overshoot it,
                        // e.g. a limit of 10 with 8-byte lines reads two lines, 16 bytes.
                        while (lenRead < maxResponseSize && (line = reader.ReadLine()) != null)
                        {
                            // AppendLine ends every line with Environment.NewLine, so the file's
                            // own line endings are not kept.
                            stringBuilder.AppendLine(line);
                            // Bytes per line come from the reader's byte position, so the line
                            // terminator bytes also count toward lenRead.
                            lenRead += reader.Position - lastPos;
                            lastPos = reader.Position;
                            lines++;
                        }

                        // index is the byte position after the last line read, so it can be passed
                        // back as the next offset; done is true once the reader has reached the
                        // end.
                        string data = _serializer.Serialize(new { done = reader.EndOfStream, length = lenRead, index = reader.Position, lines = lines });

                        return new ReadFileResult() { Success = true, Data = stringBuilder.ToString(), extraData = data };
                    }
                }

            }
            catch (Exception e)
            {
                return new ReadFileResult() { Success = false, Error = "Error reading file:'" + e.Message + "'" };
            }
        }

        protected override void SetResult(ReadFileResult result, ref CefV8Value callbackValue)
        {
            using (CefV8Value content = CefV8Value.CreateString(result.Data ?? string.Empty))
            {
                callbackValue.SetValue("content", content, CefV8PropertyAttribute.None);
            }            

            if (!result.Success)
            {
                return;
            }

            using (CefV8Value info = CefV8Value.CreateString(result.extraData ?? string.Empty))
            {
                // extraData is parsed into a V8 object in the captured context, giving info.done,
                // info.length, info.index and info.lines.
                using (var json = JavascriptHelper.ParseV8Object(_context, info))
                {
                    callbackValue.SetValue("info", json, CefV8PropertyAttribute.None);
                }
            }

            GC.SuppressFinalize(result.Data);
        }

        protected override void ExecuteResultSafe(ReadFileResult result)
        {
            base.ExecuteResultSafe(result);
            IxneVia.Client.CommonUtils.Utils.MemoryController.PerformGCCollect(false);
        }
    }
}
