/*
 * Reads raw bytes of a file for JavaScript and delivers them as an ArrayBuffer. RunAsync opens the
 * file through the shared base and derives the byte count from maxBytesToRead, offset and file
 * size. It copies those bytes into unmanaged memory. SetResult copies that memory into a V8
 * ArrayBuffer and frees it. The unmanaged block therefore passes from RunAsync to SetResult
 * through contentBuffer.
 */
using CEFBrowserProcess.Common;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Web.Script.Serialization;
using Xilium.CefGlue;

namespace CEFBrowserProcess.API.sync.io
{
    public class ReadBinaryResult : ReadFileResult
    {
        public IntPtr contentBuffer { get; set; }
        public int length { get; set; }
    }
    public class ReadBinaryFileImpl : ReadFileImplBase<ReadBinaryResult>
    {
        /// <summary>
        /// Frees a buffer handed to it with FreeHGlobal at most once per instance, logging any
        /// COMException raised during release.
        /// </summary>
        private class ReleaseCallback : CefV8ArrayBufferReleaseCallback
        {
            private bool _bufferReleased;
            protected override void ReleaseBuffer(IntPtr buffer)
            {
                try
                {
                    if (!_bufferReleased)
                    {
                        Marshal.FreeHGlobal(buffer);
                        _bufferReleased = true;
                    }
                }
                catch (COMException ex)
                {
                    RendererLogger.Instance.Error("Release array buffer error", ex);
                }
            }
        }

        #region Properties
        private const String kFunctionSig = @"readBinaryFile(string path, object options, function callback)";
        public override int ArgumentsLength => 3;

        public override string FunctionName => "readBinaryFile";
        #endregion

        #region Implementation
        protected override ReadBinaryResult RunAsync()
        {
            try
            {
                FileStream fileStream = null;
                string fileError;
                if (!GetFileStream(ref fileStream, out fileError))
                    return new ReadBinaryResult { Success = false, Error = fileError };

                using (fileStream)
                {

                    long fileLength = fileStream.Length;
                    // A maxBytesToRead of zero means the whole file. The count is then clamped to
                    // the file length and to the bytes after offset; for example, length 1000 with
                    // offset 900 gives 1000, then 100.
                    long contentBufferLen = _options.maxBytesToRead == 0 ? fileLength : _options.maxBytesToRead;
                    if (contentBufferLen > fileLength) contentBufferLen = fileLength;
                    // An offset past the end fails; an offset equal to the length leaves zero
                    // bytes to read.
                    if (_options.offset > fileLength)
                        return new ReadBinaryResult { Success = false, Error = $"offset '{_options.offset}' is larger then file size '{fileLength}'" };
                    if (contentBufferLen > fileStream.Length - _options.offset)
                        contentBufferLen = fileStream.Length - _options.offset;
                    // The count must fit in Int32 because Read takes an int; larger ranges fail
                    // here instead of being read partly.
                    if (contentBufferLen > Int32.MaxValue)
                        return new ReadBinaryResult { Success = false, Error = $"file size is too big '{contentBufferLen}', read up to '{Int32.MaxValue}'" };

                    fileStream.Seek(_options.offset, SeekOrigin.Begin);

                    IntPtr contentBuffer = IntPtr.Zero;
                    int read = 0;
                    // With zero bytes no memory is allocated and contentBuffer stays IntPtr.Zero,
                    // which SetResult sends as null content.
                    if (contentBufferLen != 0)
                    {
                        var buffer = new byte[contentBufferLen];
                        // Read may return fewer bytes than requested, so only the bytes actually
                        // read are allocated and copied, and length reports that count.
                        read = fileStream.Read(buffer, 0, (int)contentBufferLen);

                        contentBuffer = Marshal.AllocHGlobal(read);
                        Marshal.Copy(buffer, 0, contentBuffer, read);
                    }

                    return new ReadBinaryResult { Success = true, contentBuffer = contentBuffer, length = read };
                }
            }
            catch (Exception ex)
            {
                return new ReadBinaryResult
                {
                    Success = false,
                    Error = "Error reading file:'" + ex.Message + "'"
                };
            }
        }

        protected override void SetResult(ReadBinaryResult result, ref CefV8Value callbackValue)
        {
            if (result.contentBuffer != IntPtr.Zero)
            {
                // The bytes are copied into V8, so the unmanaged block can be freed right after;
                // checked turns a negative length into an OverflowException.
                var arrayBufferValue = CefV8Value.CreateArrayBufferWithCopy(result.contentBuffer, checked((uint)result.length));
                using (arrayBufferValue)
                    callbackValue.SetValue("content", arrayBufferValue, CefV8PropertyAttribute.None);
                Marshal.FreeHGlobal(result.contentBuffer);
            }
            else
            {
                using (CefV8Value data = CefV8Value.CreateNull())
                {
                    callbackValue.SetValue("content", data, CefV8PropertyAttribute.None);
                }
            }

            // length is sent in every case and is 0 when nothing was read.
            using (CefV8Value data = CefV8Value.CreateInt(result.length))
            {
                callbackValue.SetValue("length", data, CefV8PropertyAttribute.None);
            }
        }
        #endregion
    }
}
