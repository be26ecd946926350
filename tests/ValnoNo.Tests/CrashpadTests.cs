/*
 * Tests the crash handler subprocess end to end, and tests its multipart parser directly. A single
 * handler is started lazily through SubProcessFactory with a standard input that is already at its
 * end, and every upload test shares it. Each upload test points the data root variable at a new
 * temp folder, posts hand-built multipart bodies to the handler's loopback port, and then reads
 * the pid-named JSON reports under Crashpad. The handler is shared and environment variables apply
 * to the whole process, so these tests rely on the handler reading the data root for each upload.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using CEFBrowserProcess.Crashpad;
using CEFBrowserProcess.SubProcess;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ValnoNo.Tests
{
    public class CrashpadTests
    {
        private const string kBoundary = "---MultipartBoundary-t9QzLm---";
        private const string kDataRoot = "IXNEVIA_DATA_ROOT";

        // The crash handler of this test process, started once (it serves until the process ends).
        private static readonly Lazy<int> s_Handler = new Lazy<int>(() => RunCrashHandler(new WatchedReader()));

        /// <summary>
        /// An input that is at its end from the start: ReadLine always returns null. WasRead shows
        /// whether the handler ever asked for a line, which lets the off-switch test prove the
        /// handler quit without reading its input.
        /// </summary>
        private sealed class WatchedReader : TextReader
        {
            public bool WasRead { get; private set; }

            public override string ReadLine()
            {
                WasRead = true;
                return null;
            }
        }

        /// <summary>Runs the crash handler kind with the given standard input (its end ends it).</summary>
        private static int RunCrashHandler(TextReader input)
        {
            // Console.In belongs to the whole process, so the finally block puts the previous
            // reader back even when Create or Run throws.
            var stdin = Console.In;
            Console.SetIn(input);
            try
            {
                using (var handler = SubProcessFactory.Create(new[] { "--type=crashpad-handler" }))
                {
                    return handler.Run();
                }
            }
            finally
            {
                Console.SetIn(stdin);
            }
        }

        /// <summary>Runs the action with the crash handler serving and a crash folder of its own.</summary>
        private static void WithCrashHandler(Action<string> action)
        {
            // The first use blocks until Run returns, and each test expects 0 from it. Later calls
            // reuse that result and start no second handler.
            Assert.Equal(0, s_Handler.Value);
            var dataRoot = Environment.GetEnvironmentVariable(kDataRoot);
            // A GUID-named root keeps each test's reports apart, so the file counts and names
            // asserted later see no leftovers.
            var root = Path.Combine(Path.GetTempPath(), "valnono-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable(kDataRoot, root);
            try
            {
                action(Path.Combine(root, "Crashpad"));
            }
            finally
            {
                Environment.SetEnvironmentVariable(kDataRoot, dataRoot);
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// Builds the pid, product and ptype text fields, then an upload_file_minidump part holding
        /// MDMP, and closes with the final --boundary-- line. With withFileName false the file part
        /// has no filename attribute; the upload for 9103 is built this way and must be rejected.
        /// </summary>
        private static byte[] Upload(string pid, bool withFileName = true, string boundary = kBoundary)
        {
            var fields = new[] { ("pid", pid), ("product", "Ixnevia"), ("ptype", "renderer") };
            var body = string.Concat(fields.Select(f => $"--{boundary}\r\nContent-Disposition: form-data; name=\"{f.Item1}\"\r\n\r\n{f.Item2}\r\n"))
                + $"--{boundary}\r\nContent-Disposition: form-data; name=\"upload_file_minidump\"" + (withFileName ? $"; filename=\"{pid}.dmp\"" : "")
                + $"\r\nContent-Type: application/octet-stream\r\n\r\nMDMP\r\n--{boundary}--\r\n";
            return Encoding.UTF8.GetBytes(body);
        }

        /// <summary>
        /// The Content-Type always names kBoundary, whatever boundary the body used. With gzip the
        /// whole body is compressed and declared through Content-Encoding, and the 9102 upload
        /// checks that the handler inflates it.
        /// </summary>
        private static HttpStatusCode Post(byte[] body, bool gzip = false)
        {
            if (gzip)
            {
                using (var packed = new MemoryStream())
                {
                    using (var zip = new GZipStream(packed, CompressionMode.Compress))
                    {
                        zip.Write(body, 0, body.Length);
                    }
                    body = packed.ToArray();
                }
            }
            using (var client = new HttpClient(new HttpClientHandler { UseProxy = false }))
            using (var content = new ByteArrayContent(body))
            {
                content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=" + kBoundary);
                if (gzip)
                {
                    content.Headers.ContentEncoding.Add("gzip");
                }
                return client.PostAsync("http://127.0.0.1:54288/", content).Result.StatusCode;
            }
        }

        [Fact]
        public void CrashUploadsBecomePidJsonFiles()
        {
            WithCrashHandler(folder =>
            {
                Assert.Equal(HttpStatusCode.OK, Post(Upload("9101")));
                Assert.Equal(HttpStatusCode.OK, Post(Upload("9102"), gzip: true));
                Assert.Equal(HttpStatusCode.BadRequest, Post(Upload("9103", withFileName: false)));

                var report = JObject.Parse(File.ReadAllText(Path.Combine(folder, "9101.json")));
                Assert.Equal("Ixnevia", (string)report["product"]);
                Assert.Equal("renderer", (string)report["ptype"]);
                Assert.Equal("9101.dmp", (string)report["filename"]);
                Assert.Equal("9102.dmp", (string)JObject.Parse(File.ReadAllText(Path.Combine(folder, "9102.json")))["filename"]);
                Assert.False(File.Exists(Path.Combine(folder, "9103.json")));
            });
        }

        [Fact]
        public void TwentyReportsLeaveTheNewestTen()
        {
            WithCrashHandler(folder =>
            {
                for (var pid = 9201; pid <= 9220; pid++)
                {
                    Assert.Equal(HttpStatusCode.OK, Post(Upload(pid.ToString())));
                }
                // Trimming may finish after the responses arrive, so this polls every 100 ms for
                // at most 50 rounds (about 5 s) until ten or fewer reports remain.
                for (var wait = 0; wait < 50 && Directory.GetFiles(folder, "*.json").Length > 10; wait++)
                {
                    Thread.Sleep(100);
                }

                var left = Directory.GetFiles(folder, "*.json").Select(Path.GetFileName).OrderBy(f => f);
                // Pids 9201 to 9220 are posted in order, so the ten newest are 9211 to 9220.
                // Sorting the names as text matches number order because every pid has four
                // digits.
                Assert.Equal(Enumerable.Range(9211, 10).Select(pid => pid + ".json"), left);
            });
        }

        [Theory]
        [InlineData("IXNEVIA_DISABLE_CRASH_HANDLER")]
        [InlineData("IXNEVIA_DEVELOPER_CHANNEL")]
        public void CrashHandlerExitsAtOnceWhenOffOrOnDeveloperChannel(string variable)
        {
            var input = new WatchedReader();
            // The variable is set before Run so the handler sees it at start. The finally block
            // removes it again, so the other tests run without it.
            Environment.SetEnvironmentVariable(variable, "1");
            try
            {
                Assert.Equal(0, RunCrashHandler(input));
                Assert.False(input.WasRead);
            }
            finally
            {
                Environment.SetEnvironmentVariable(variable, null);
            }
        }

        [Theory]
        // fields are read between crash pad boundaries only; the file part still makes a report
        [InlineData("------------------------curl", true, true, null)]
        // without a file name the upload is no report
        [InlineData(kBoundary, false, false, "9301")]
        public void MetadataParsingRules(string boundary, bool withFileName, bool success, string pid)
        {
            var parser = new CrashMetaDataParser(null, new MemoryStream(Upload("9301", withFileName, boundary)));

            Assert.Equal(success, parser.Success);
            // The first case expects null, so MetaData must give null for a pid it did not read.
            Assert.Equal(pid, (string)parser.MetaData["pid"]);
        }
    }
}
