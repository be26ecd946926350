/*
 * Reads a crash upload request body, gunzipping it when the request says gzip, and turns its
 * multipart form fields into a JSON object. Both constructors run Parse at once, so callers read
 * Success, ContentType, Filename and MetaData right after construction, and no exception leaves
 * the constructor. Parse first walks the text line by line to collect named form fields, and stops
 * when it reaches the minidump field. It then runs regular expressions over the whole text to find
 * the file part's content type and file name. Success is true only when both of those are found.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using IxneVia.Client.CommonUtils.Logging;
using Newtonsoft.Json.Linq;
using IxneVia.Client.CommonUtils.SharedFramework;

namespace CEFBrowserProcess.Crashpad
{
    public class CrashMetaDataParser
    {
        #region Fields

        /// <summary>
        /// Shared by all instances and used only to record a failed parse.
        /// </summary>
        private static readonly ILogger s_Logger = LogHelper.GetLogger(false);

        #endregion // Fields

        #region Ctor

        /// <summary>
        /// Decodes the body as UTF-8.
        /// </summary>
        public CrashMetaDataParser(HttpListenerContext context,Stream stream) 
        {
            Parse(context, stream, Encoding.UTF8);
        }

        public CrashMetaDataParser(HttpListenerContext context, Stream stream, Encoding encoding)
        {
            Parse(context, stream, encoding);
        }

        /// <summary>
        /// Only the exact header value "gzip" counts, so "GZIP" or "gzip, br" is read as
        /// uncompressed, and any failure reading the headers also gives false.
        /// </summary>
        private bool IsCompressed(HttpListenerContext context) {
            try {
                return context.Request.Headers["Content-Encoding"] == "gzip";
            } catch { }
            return false;
        }

        void Parse(HttpListenerContext context, Stream stream, Encoding encoding) {
            // Declared outside the try so the catch can log how far the line walk got and the
            // decoded text.
            int currentLineIndex = 0;
            string debugContent = null;
            try {
                // Reset first, so even a failed parse leaves an empty, non-null MetaData and
                // Success false.
                MetaData = new JObject();
                Success = false;

                bool isCompressed = IsCompressed(context);

                byte[] data = ToByteArray(stream);
                if (isCompressed) {
                    data = FilesHelper.UnpackZip(data);
                }
                debugContent = encoding.GetString(data); 

                // The line walk runs only when the text holds at least one CRLF; otherwise only
                // the regular-expression step below runs.
                int iBoundryPos = debugContent.IndexOf("\r\n");
                var regMetaDataColumn = new Regex(@"(?<=Content\-Disposition:)(.*?)(?=\r\n\r\n)");
                // Captures the text between name=" and the next quote; for example, name="ptype"
                // yields ptype.
                var regName = new Regex(@"(?<=name\=\"")(.*?)(?=\"")");
                var lines = debugContent.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                if (iBoundryPos > -1)
                {
                    while (currentLineIndex < lines.Length)
                    {
                        string key = string.Empty;

                        //BOUNDARY STATE
                        if (lines[currentLineIndex].StartsWith("-----MultipartBoundary-"))
                        {
                            // Moves to the line after the boundary, which is expected to be the
                            // part's Content-Disposition header.
                            currentLineIndex++;

                            //CONTENT DISPOSITION STATE
                            if (lines[currentLineIndex].StartsWith("Content-Disposition: form-data;"))
                            {
                                var nameMatch = regName.Match(lines[currentLineIndex]);
                                if (nameMatch.Success)
                                {
                                    key = nameMatch.Value;
                                }
                            }

                            //META DATA VALUE STATE
                            if (!string.IsNullOrEmpty(key))
                            {
                                string value = "";

                                // The minidump part ends the walk by moving the index past the
                                // end, so its binary content is not stored as a field and any
                                // parts after it are skipped.
                                if (key == "upload_file_minidump")
                                {
                                    currentLineIndex = lines.Length;
                                    continue;
                                }

                                // Ends on the last line before the next boundary, or on the text's
                                // last line. Trace for header name="pid", then "", "1234",
                                // boundary: value is "" first, then "1234", and the loop stops
                                // because the next line is a boundary.
                                do
                                {
                                    value = lines[++currentLineIndex];
                                    //avoid infinity loop.
                                    if (currentLineIndex + 1 >= lines.Length) break;
                                }
                                while (!lines[currentLineIndex + 1].StartsWith("-----MultipartBoundary-"));

                                value = value.Trim();

                                // A repeated field name overwrites the earlier value.
                                MetaData[key] = value;
                            }

                        }
                        // After a field this lands on the next boundary line, so the next pass
                        // handles that part.
                        currentLineIndex++;
                    }// while (currentLineIndex < lines.Length)
                }// if (iBoundryPos > -1)

                // Because . does not match a newline, the header must be followed directly by a
                // blank line; "Content-Type: application/octet-stream\r\n\r\n" yields
                // application/octet-stream after Trim.
                var regFileColumn = new Regex(@"(?<=Content\-Type:)(.*?)(?=\r\n\r\n)");
                var contentTypeMatch = regFileColumn.Match(debugContent);

                // Takes the first filename="..." anywhere in the text.
                var regFileName = new Regex(@"(?<=filename\=\"")(.*?)(?=\"")");
                var filenameMatch = regFileName.Match(debugContent);

                if (contentTypeMatch.Success && filenameMatch.Success)
                {
                    ContentType = contentTypeMatch.Value.Trim();
                    Filename = filenameMatch.Value.Trim();
                    // Overwrites any form field that was itself named filename.
                    MetaData["filename"] = Filename;
                    Success = true;
                }
            }
            catch (Exception e)
            {
                // Logs the line index reached and the whole decoded body with the exception.
                s_Logger.LogErrorEx(string.Format("Parse crash metadata error. line:{0} content:{1}", currentLineIndex, debugContent), e);
                Success = false;
            }
        }


        int IndexOf(byte[] searchWithin, byte[] serachFor, int startIndex)
        {
            int index = 0;
            int startPos = Array.IndexOf(searchWithin, serachFor[0], startIndex);

            if (startPos != -1)
            {
                while ((startPos + index) < searchWithin.Length)
                {
                    if (searchWithin[startPos + index] == serachFor[index])
                    {
                        index++;
                        if (index == serachFor.Length)
                        {
                            return startPos;
                        }
                    }
                    else
                    {
                        startPos = Array.IndexOf<byte>(searchWithin, serachFor[0], startPos + index);
                        if (startPos == -1)
                        {
                            return -1;
                        }
                        index = 0;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Reads 32 KB chunks until Read returns zero or less and keeps the whole body in memory;
        /// the stream is left open.
        /// </summary>
        byte[] ToByteArray(Stream stream)
        {
            byte[] buffer = new byte[32768];
            using (MemoryStream ms = new MemoryStream()) {
                while (true)
                {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                        return ms.ToArray();
                    ms.Write(buffer, 0, read);
                }
            }
        }

        #endregion // Ctor

        #region Properties
        public bool Success
        {
            get;
            private set;
        }

        public string ContentType {
            get;
            private set;
        }

        public string Filename
        {
            get;
            private set;
        }

        /// <summary>
        /// Holds string values keyed by form-field name, plus filename when Success is true.
        /// </summary>
        public JObject MetaData {
            get;
            private set;
        }
        #endregion //Properties
    }

}
