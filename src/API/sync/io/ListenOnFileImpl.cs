/*
 * Follows a text file for JavaScript, reporting each line through a callback that stays alive
 * across many reports. Arguments are (id, path, options, callback), and validation stores the id,
 * path and options. RunAsync registers the listener in a static id-keyed table, opens the file and
 * optionally streams the existing content. It then polls every 100 ms for growth. Stop,
 * OnContextReleased and the polling loop interact only through IsCanceled. The final result
 * reports terminated, truncated or an error.
 */
using CEFBrowserProcess.API.sync.common;
using CEFBrowserProcess.API.sync.io.enums;
using CEFBrowserProcess.CEF;
using IxneVia.Client.CommonUtils.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using Xilium.CefGlue;

namespace CEFBrowserProcess.API.sync.io
{
    public class ListenOnFileResult : BaseResult
    {
        public ListenOnFileResult()
        {
            // New results default to running; the start, truncation and termination results set
            // their state explicitly.
            State = fileListenerState.running;
        }

        public string Info { get; set; }
        public fileListenerState State { get; set; }

        public override void Dispose()
        {
            Info = null;
            base.Dispose();
        }
    }

    public class ListenOnFileImpl : CommonAyncFunctionImpl<ListenOnFileResult>
    {
        #region Properties
        public override string FunctionName => "listenOnFile";
        /// <summary>
        /// 10 * 1024 * 1024 = 10,485,760 bytes, the amount of reading after which a garbage
        /// collection is requested.
        /// </summary>
        private const long k10MB = 10 * 1024 * 1024;
        private const String kFunctionSig = "listenOnFile(string id, string file, object options, callback)";

        private string _path;

        /// <summary>
        /// _sync guards _active, which all listeners share across threads; each id maps to at most
        /// one registered listener.
        /// </summary>
        private static object _sync = new object();
        private static Dictionary<string, ListenOnFileImpl> _active = new Dictionary<string, ListenOnFileImpl>();
        private static bool Exist(string id)
        {
            lock (_sync)
                return _active.ContainsKey(id);
        }
        /// <summary>
        /// Check and insert happen under one lock, so two listeners with the same id cannot both
        /// register; false is reported by CanStart as a duplicate id.
        /// </summary>
        private static bool Add(ListenOnFileImpl impl)
        {

            lock (_sync)
            {
                if (_active.ContainsKey(impl.Id))
                    return false;

                _active.Add(impl.Id, impl);
                return true;
            }
        }
        private static void Remove(ListenOnFileImpl impl)
        {
            lock (_sync)
                _active.Remove(impl.Id);
        }
        /// <summary>
        /// Only raises the flag. The polling loop notices it after its current sleep or line and
        /// returns terminated. Null, empty or unknown ids are ignored.
        /// </summary>
        internal static void Stop(string id)
        {
            if (string.IsNullOrEmpty(id))
                return;
            lock (_sync)
            {
                if (!_active.TryGetValue(id, out var impl) || null == impl)
                    return;
                impl.IsCanceled = true;
            }
        }
        /// <summary>
        /// Cancels every registered listener whose context matches the released one.
        /// </summary>
        internal static void OnContextReleased(CefV8Context context)
        {
            lock (_sync)
            {
                if (null == _active)
                    return;
                foreach (var entry in _active)
                {
                    if (null == context)
                    {
                        // With a null context, listeners that have no context are cancelled and
                        // skipped; the rest fall through to the IsSame check.
                        if (null == entry.Value?._context)
                        {
                            entry.Value.IsCanceled = true;
                            continue;
                        }
                    }

                    if (entry.Value._context?.IsSame(context) == true)
                        entry.Value.IsCanceled = true;
                }
            }
        }

        /// <summary>
        /// Serialises the per-line Info object (index, truncated, start, end) into a JSON string.
        /// </summary>
        private JavaScriptSerializer _serializer = new JavaScriptSerializer();

        private Options _options = new Options();
        public bool IsCanceled { get; set; }

        /// <summary>
        /// Filled from the JavaScript options object by ParseOptions; the defaults are false and
        /// the default encoding value.
        /// </summary>
        private class Options
        {
            public bool skipToEnd { get; set; }
            public encoding encoding { get; set; }
        }
        /// <summary>
        /// Id of the listener 
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// The four arguments are id, path, options and callback. The inherited check requires
        /// index 0 to be a string and index 3 a function.
        /// </summary>
        public override int ArgumentsLength => 4;
        #endregion

        #region Validation
        public override Tuple<bool, string> ValidateArguments(CefV8Value[] arguments)
        {
            Tuple<bool, string> validArguments = base.ValidateArguments(arguments);

            if (!validArguments.Item1)
                return validArguments;

            if (!arguments[1].IsString)
                return new Tuple<bool, string>(false, $"Invalid argument '{1}' :Expected argument of type string,{kFunctionSig}");

            CefV8Value options = arguments[2];
            if (null == options || !options.IsObject)
                return new Tuple<bool, string>(false, $"Invalid argument '{2}' :Expected argument of type object,{kFunctionSig}");


            // Id, _path and options are captured here, so RunAsync depends on this validation
            // having succeeded first.
            Id = arguments[0].GetStringValue();
            _path = arguments[1].GetStringValue();
            ParseOptions(options);
            return new Tuple<bool, string>(true, null);
        }
        #endregion

        #region Implementation
        protected override ListenOnFileResult RunAsync()
        {
            FileStream fileStream;
            ListenOnFileResult res = null;
            // CanStart checks, registers and opens in one step; on false, res already holds the
            // error result.
            if (!CanStart(out fileStream, ref res))
                return res;

            try
            {
                // The using disposes the stream opened by CanStart on every exit: cancellation,
                // truncation or exception.
                using (fileStream)
                using (StreamReaderWapprer streamReader = new StreamReaderWapprer(fileStream, _options.encoding.CovertEncoder()))
                {
                    long lastPosition = 0;
                    long startPos = 0;
                    int lineIndex = 0;

                    // The started report is sent before any line, with KeepCallbackAlive so the
                    // callback stays usable for the reports that follow.
                    ReportCallback(new ListenOnFileResult
                    {
                        Success = true,
                        State = fileListenerState.started,
                        KeepCallbackAlive = true
                    });

                    // Without skipToEnd, existing lines are streamed first. A file over 10 MB then
                    // requests a collection with interval 0, otherwise kGCCollectMinInterval. With
                    // skipToEnd, both positions jump to the current end, so only new lines are
                    // reported.
                    if (!_options.skipToEnd)
                    {
                        ReadToEOF(streamReader, fileStream.Length, ref lastPosition, ref startPos, ref lineIndex);
                        MemoryController.PerformGCCollect(fileStream.Length > k10MB ? 0 : MemoryController.kGCCollectMinInterval, false);
                    }
                    else
                        startPos = lastPosition = streamReader.BaseStream.Seek(0, SeekOrigin.End);

                    long lastGC = 0;
                    // Each pass sleeps 100 ms and then compares the stream length with
                    // lastPosition; any difference means growth or truncation.
                    while (!IsCanceled)
                    {
                        Thread.Sleep(100);

                        if (streamReader.BaseStream.Length != lastPosition)
                        {
                            // A length below the last read position means content was removed. The
                            // listener then ends with state truncated instead of rereading.
                            if (lastPosition > streamReader.BaseStream.Length)
                            {
                                //seems like file has been truncated
                                return new ListenOnFileResult
                                {
                                    Success = true,
                                    State = fileListenerState.truncated
                                };
                            }

                            // Reading resumes right after the last consumed data; for example,
                            // lastPosition 500 and length 800 reads from byte 500 onward.
                            streamReader.BaseStream.Seek(lastPosition, SeekOrigin.Begin);
                            string line = "";
                            while (!IsCanceled && null != (line = streamReader.ReadLine()))
                            {
                                // Info carries the running line index, the offset where the line
                                // began and whether the reader is at end of stream; in this loop
                                // truncated is true for every line.
                                string lastLineInfo = _serializer.Serialize(new
                                {
                                    index = lineIndex++,
                                    truncated = true,
                                    start = startPos,
                                    end = streamReader.EndOfStream
                                });

                                ReportCallback(new ListenOnFileResult
                                {
                                    Success = true,
                                    Info = lastLineInfo,
                                    Data = line,
                                    KeepCallbackAlive = true
                                });

                                // The reader's position after this line becomes the start offset
                                // reported for the next line.
                                startPos = streamReader.Position;
                            }

                            // lastGC counts bytes consumed since the last collection. At 10 MB or
                            // more a collection is requested and the counter resets; three polls
                            // of 4 MB each trigger it on the third, at 12 MB.
                            lastGC += streamReader.BaseStream.Position - lastPosition;
                            if (lastGC >= k10MB)
                            {
                                MemoryController.PerformGCCollect(false);
                                lastGC = 0;
                            }

                            // Both markers move to where reading stopped, so the next poll reacts
                            // only to further growth.
                            startPos = streamReader.Position;
                            lastPosition = streamReader.BaseStream.Position;
                        }
                    }
                    return new ListenOnFileResult
                    {
                        Success = true,
                        State = fileListenerState.terminated
                    };
                }
            }
            catch (Exception ex)
            {
                // Any exception while listening ends the listener with a failure that names its Id
                // and the exception message.
                return new ListenOnFileResult
                {
                    Success = false,
                    Error = "'" + Id + "' terminate with error: '" + ex.Message
                };
            }
            finally
            {
                // Unregistering on every exit from the try lets the same id be used again
                // afterwards.
                Remove(this);
            }
        }

        /// <summary>
        /// Streams the lines already in the file. totalSize is the length captured at start, so
        /// truncated marks a line ending past that length, i.e. text appended during this read.
        /// offset tracks each line's start. On return, offset and lastpos both equal the base
        /// stream position, which RunAsync uses as its polling baseline.
        /// </summary>
        private void ReadToEOF(StreamReaderWapprer reader, long totalSize, ref long lastpos, ref long offset, ref int lineIndex)
        {
            string line = "";
            offset = reader.Position;
            long gc = 0;
            while (!IsCanceled && null != (line = reader.ReadLine()))
            {
                string lastLineInfo = _serializer.Serialize(new
                {
                    index = lineIndex++,
                    truncated = reader.Position > totalSize,
                    start = offset,
                    end = reader.EndOfStream
                });

                ReportCallback(new ListenOnFileResult
                {
                    KeepCallbackAlive = true,
                    Success = true,
                    Info = lastLineInfo,
                    Data = line,
                    State = fileListenerState.running
                });

                gc += reader.Position - offset;
                offset = reader.Position;
            }

            offset = lastpos = reader.BaseStream.Position;
        }



        /// <summary>
        /// Failure results add nothing here. State goes out as the enum name, and missing Data or
        /// Info become empty strings.
        /// </summary>
        protected override void SetResult(ListenOnFileResult result, ref CefV8Value callbackValue)
        {
            if (!result.Success) return;

            using (CefV8Value data = CefV8Value.CreateString(result.State.ToString()))
            {
                callbackValue.SetValue("state", data, CefV8PropertyAttribute.None);
            }

            using (CefV8Value data = CefV8Value.CreateString(result.Data ?? string.Empty))
            {
                callbackValue.SetValue("content", data, CefV8PropertyAttribute.None);
            }

            using (CefV8Value data = CefV8Value.CreateString(result.Info ?? string.Empty))
            {
                callbackValue.SetValue("info", data, CefV8PropertyAttribute.None);
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Order matters: the existence check comes first, then registration, then opening, and a
        /// failed open removes the registration just added. Any exception becomes an access error
        /// that includes its message.
        /// </summary>
        protected bool CanStart(out FileStream stream, ref ListenOnFileResult res)
        {
            stream = null;
            try
            {
                //validate
                if (!File.Exists(_path))
                {
                    res = new ListenOnFileResult
                    {
                        Success = false,
                        Error = "'" + Id + "' file not found '" + _path + "'"
                    };
                    return false;
                }

                //register 
                if (!Add(this))
                {
                    res = new ListenOnFileResult
                    {
                        Success = false,
                        Error = "'" + Id + "' file id already exists"
                    };
                    return false;
                }
                if (!Utils.CanReadFile(_path, out stream) || null == stream)
                {
                    Remove(this);
                    res = new ListenOnFileResult
                    {
                        Success = false,
                        Error = "Can't access file '" + _path + "'"
                    };
                    return false;
                }
            }
            catch (Exception ex)
            {
                res = new ListenOnFileResult
                {
                    Success = false,
                    Error = "Can't access file '" + _path + "' [" + ex.Message + "]"
                };
                return false;
            }
            return true;
        }
        /// <summary>
        /// skipToEnd is read only when present. encoding is replaced only when ParseEncoding
        /// accepts the string; otherwise the existing value stays.
        /// </summary>
        protected void ParseOptions(CefV8Value options)
        {
            if (null == options)
                return;

            if (true == options.HasValue("skipToEnd"))
            {
                using (CefV8Value skipToEnd = options.GetValue("skipToEnd"))
                    _options.skipToEnd = skipToEnd.GetBoolValue();
            }

            var encodingValue = options.GetStringValueForId("encoding");
            encoding result = encoding.Default;
            if (encodingValue.ParseEncoding(ref result))
                _options.encoding = result;
        }
        #endregion
    }
}
