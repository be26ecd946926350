/*
 * Tests the ixnevia.io page API against files in a temporary folder that Dispose removes. It
 * covers listing, existence checks, text and binary reads at byte offsets, file listeners,
 * permission and argument checks, and the API's enums. Frame opens an app subframe with a chosen
 * permissions value, and Call and CallBack send a call and keep its output in m_Lines. Callbacks
 * then polls the session and adds to that same list until a named callback has been seen enough
 * times. Since m_Lines is never cleared within a test, callback counts are cumulative, and the
 * listener tests rely on that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ValnoNo.Tests
{
    public class IoTests : IDisposable
    {
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "iotests-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> m_Lines = new List<string>();

        public IoTests()
        {
            Directory.CreateDirectory(m_Dir);
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(m_Dir, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Waits (a few seconds at most) until the page callback name was called count times; gives its first arguments.
        /// </summary>
        internal static JToken[] Callbacks(Session i_Session, List<string> i_Lines, string i_Name, int i_Count = 1)
        {
            var prefix = "callback " + i_Name + " ";
            // Polls for at most five seconds; after that it returns whatever it found, possibly
            // fewer than i_Count, and the caller's assertions show the shortfall.
            var end = DateTime.UtcNow.AddSeconds(5);
            while (true)
            {
                // New lines are added to the caller's list, so callbacks gathered by earlier calls
                // are counted again here.
                i_Lines.AddRange(i_Session.Take());
                // Session.Json parses the text after the prefix, and item 0 is the callback's
                // first argument.
                var found = i_Lines.Where(l => l.StartsWith(prefix)).Select(l => Session.Json(l, prefix)[0]).ToArray();
                if (found.Length >= i_Count || DateTime.UtcNow > end)
                {
                    return found;
                }
                // Lets the host run for 100 ms before the next poll.
                i_Session.Host.Wait(100);
            }
        }

        /// <summary>
        /// An app page in a subframe: it takes the permissions that its browser's extra info gives its uid.
        /// </summary>
        private static Session Frame(int i_Permissions)
        {
            var uid = "io" + Guid.NewGuid().ToString("N");
            // The uid is new each time, so permissions and state of one test's app do not reach
            // another's.
            return new Session().Open($"ixnevia-extension://{uid}/frame.html", $"{{\"uid\":\"{uid}\",\"permissions\":{i_Permissions},\"internal-api\":0}}", false);
        }

        private string MakeFile(string i_Name, string i_Text, Encoding i_Encoding = null)
        {
            var path = Path.Combine(m_Dir, i_Name);
            // Uses UTF-8 without a BOM by default so that file offsets match the text's bytes: é
            // takes two bytes, which makes héllo plus its newline 7 bytes.
            File.WriteAllBytes(path, (i_Encoding ?? new UTF8Encoding(false)).GetBytes(i_Text));
            return path;
        }

        private JToken CallBack(Session i_Session, string i_Path, string i_Args, string i_Name)
        {
            // The call itself returns undefined; the result arrives only through the callback.
            Assert.Contains("return \"undefined\"", Call(i_Session, i_Path, i_Args));
            // Single fails if the named callback arrived zero times or more than once.
            return Callbacks(i_Session, m_Lines, i_Name).Single();
        }

        private string[] Call(Session i_Session, string i_Path, string i_Args)
        {
            var lines = i_Session.Call(i_Path, i_Args);
            // Kept so that a callback already printed during the call is still found by a later
            // Callbacks.
            m_Lines.AddRange(lines);
            return lines;
        }

        private static string Q(string i_Text) => JsonConvert.ToString(i_Text);

        [Fact]
        public void DirListsFilesNewestFirstThenFoldersAndExistFindsThem()
        {
            var session = Frame(1);
            // A fixed old write time makes the newest-first order independent of how quickly the
            // two files are written.
            File.SetLastWriteTime(MakeFile("old.txt", "o"), new DateTime(2020, 1, 1));
            MakeFile("new.txt", "n");
            Directory.CreateDirectory(Path.Combine(m_Dir, "sub"));

            var dir = CallBack(session, "ixnevia.io.dir", $"[{Q(m_Dir)},{{\"$fn\":\"dir\"}}]", "dir");
            var exist = CallBack(session, "ixnevia.io.exist", $"[{Q(Path.Combine(m_Dir, "sub"))},{{\"$fn\":\"ex\"}}]", "ex");

            Assert.Equal("[{\"name\":\"new.txt\",\"type\":\"file\"},{\"name\":\"old.txt\",\"type\":\"file\"},{\"name\":\"sub\",\"type\":\"dir\"}]",
                dir["data"].ToString(Formatting.None));
            Assert.True((bool)dir["success"]);
            Assert.True((bool)exist["exist"]);
        }

        [Theory]
        [InlineData("UTF8", 0, 0, "héllo\nworld\nthird\n", true, 19, 3)]
        [InlineData("UTF8", 7, 3, "world\n", false, 13, 1)]
        [InlineData("Unicode", 0, 0, "héllo\nworld\nthird\n", true, 36, 3)]
        public void ReadTextFileReadsLinesFromOffsetUpToMaxBytes(string i_Encoding, int i_Offset, int i_Max, string i_Content, bool i_Done, int i_Index, int i_LineCount)
        {
            var session = Frame(1);
            var path = MakeFile("t.txt", "héllo\nworld\nthird\n", i_Encoding == "Unicode" ? new UnicodeEncoding(false, false) : null);

            var result = CallBack(session, "ixnevia.io.readTextFile",
                $"[{Q(path)},{{\"encoding\":\"{i_Encoding}\",\"offset\":{i_Offset},\"maxBytesToRead\":{i_Max}}},{{\"$fn\":\"rt\"}}]", "rt");

            Assert.True((bool)result["success"], (string)result["error"]);
            Assert.Equal(i_Content, (string)result["content"]);
            Assert.Equal(i_Done, (bool)result["info"]["done"]);
            Assert.Equal(i_Index, (int)result["info"]["index"]);
            Assert.Equal(i_LineCount, (int)result["info"]["lines"]);
        }

        [Theory]
        [InlineData("UTF8")]
        [InlineData("Unicode")]
        public void ReadTextFileInChunksFromEachReturnedIndexReadsTheWholeFile(string i_Encoding)
        {
            var session = Frame(1);
            var path = MakeFile("c.txt", "ab\ncafé\nxyz\n", i_Encoding == "Unicode" ? new UnicodeEncoding(false, false) : null);
            var content = new StringBuilder();
            JToken result = null;

            // The next pass's offset is the index returned by the pass before, set in the loop's
            // step part; with maxBytesToRead 1 each pass returns one line, so three passes reach
            // the end.
            for (int i = 0, offset = 0; i < 3; i++, offset = (int)result["info"]["index"])
            {
                result = CallBack(session, "ixnevia.io.readTextFile",
                    $"[{Q(path)},{{\"encoding\":\"{i_Encoding}\",\"offset\":{offset},\"maxBytesToRead\":1}},{{\"$fn\":\"rt{i}\"}}]", "rt" + i);
                content.Append((string)result["content"]);
            }

            Assert.Equal("ab\ncafé\nxyz\n", content.ToString());
            Assert.True((bool)result["info"]["done"]);
        }

        [Theory]
        [InlineData("t.txt", 9, "offset is out of bounds (9 > 2)")]
        [InlineData("missing.txt", 0, "File not found '{0}'")]
        public void ReadTextFileRefusesOffsetPastTheEndAndMissingFiles(string i_Name, int i_Offset, string i_Error)
        {
            var session = Frame(1);
            MakeFile("t.txt", "a\n");
            var path = Path.Combine(m_Dir, i_Name);

            var result = CallBack(session, "ixnevia.io.readTextFile", $"[{Q(path)},{{\"offset\":{i_Offset}}},{{\"$fn\":\"rt\"}}]", "rt");

            Assert.False((bool)result["success"]);
            // string.Format puts the full path into the file-not-found message; the other message
            // has no placeholder, so it passes through unchanged.
            Assert.Equal(string.Format(i_Error, path), (string)result["error"]);
        }

        [Theory]
        [InlineData(0, 0, 10)]
        [InlineData(2, 5, 5)]
        [InlineData(8, 5, 2)]
        [InlineData(11, 0, -1)]
        public void ReadBinaryFileGivesAnArrayBufferOfTheBytesRead(int i_Offset, int i_Max, int i_Length)
        {
            var session = Frame(1);
            var path = MakeFile("b.dat", "abcdefghij");

            var result = CallBack(session, "ixnevia.io.readBinaryFile", $"[{Q(path)},{{\"offset\":{i_Offset},\"maxBytesToRead\":{i_Max}}},{{\"$fn\":\"rb\"}}]", "rb");

            Assert.Equal(i_Length >= 0, (bool)result["success"]);
            Assert.Equal(Math.Max(i_Length, 0), (int)result["length"]);
            Assert.Equal(i_Length >= 0 ? (JToken)i_Length : JValue.CreateNull(), result["content"]);
        }

        [Fact]
        public void ListenOnFileReportsLinesAsAppendedUntilStopped()
        {
            var session = Frame(1);
            var path = MakeFile("log.txt", "first\n");
            var id = Guid.NewGuid().ToString();

            Call(session, "ixnevia.io.listenOnFile", $"[{Q(id)},{Q(path)},{{}},{{\"$fn\":\"l\"}}]");
            // Two callbacks are expected: started with empty content, then running with the line
            // already in the file.
            Callbacks(session, m_Lines, "l", 2);
            File.AppendAllText(path, "second\n");
            Callbacks(session, m_Lines, "l", 3);
            // A second listener with the same id gets an error through its own callback while the
            // first keeps running.
            var duplicate = CallBack(session, "ixnevia.io.listenOnFile", $"[{Q(id)},{Q(path)},{{}},{{\"$fn\":\"dup\"}}]", "dup");
            Call(session, "ixnevia.io.stopFileListener", $"[{Q(id)}]");
            var calls = Callbacks(session, m_Lines, "l", 4);

            Assert.Equal(new[] { "started", "running", "running", "terminated" }, calls.Select(c => (string)c["state"]));
            Assert.Equal(new[] { "", "first", "second", "" }, calls.Select(c => (string)c["content"]));
            // start is 6, the byte length of first and its newline, which is where second begins;
            // info arrives as a JSON string.
            Assert.Equal(6, (int)JToken.Parse((string)calls[2]["info"])["start"]);
            Assert.Equal($"'{id}' file id already exists", (string)duplicate["error"]);
        }

        [Fact]
        public void ListenOnFileSkipsToTheEndAndEndsWhenTheFileIsTruncated()
        {
            var session = Frame(1);
            var path = MakeFile("log.txt", "old\n");

            Call(session, "ixnevia.io.listenOnFile", $"[{Q(Guid.NewGuid().ToString())},{Q(path)},{{\"skipToEnd\":true}},{{\"$fn\":\"l\"}}]");
            // With skipToEnd only started is reported, and the existing old line is not.
            Callbacks(session, m_Lines, "l", 1);
            File.AppendAllText(path, "new\n");
            Callbacks(session, m_Lines, "l", 2);
            // Emptying the file ends the listener with the truncated state.
            File.WriteAllText(path, "");
            var calls = Callbacks(session, m_Lines, "l", 3);

            Assert.Equal(new[] { "started", "running", "truncated" }, calls.Select(c => (string)c["state"]));
            Assert.Equal("new", (string)calls[1]["content"]);
            // old and its newline take 4 bytes, so new starts at 4.
            Assert.Equal(4, (int)JToken.Parse((string)calls[1]["info"])["start"]);
        }

        [Fact]
        public void IoFunctionsAreRefusedWithoutTheIoPermission()
        {
            var session = Frame(0);

            // Without the Io permission the call throws before any callback is made.
            Assert.Equal(new[] { "exception Uncaught Error: The function |ixnevia.io.exist| requires the |Io| permission." },
                session.Call("ixnevia.io.exist", $"[{Q(m_Dir)},{{\"$fn\":\"ex\"}}]"));
        }

        [Theory]
        [InlineData("ixnevia.io.exist", "['/tmp']", "Expected '2' arguments but got 1")]
        [InlineData("ixnevia.io.dir", "['/tmp','cb']", "Expected '1' Argument of type string, and '1' of callback")]
        [InlineData("ixnevia.io.readTextFile", "['/tmp','utf8',{'$fn':'cb'}]", "Expected 3 of type (string path, object options, function callback)")]
        [InlineData("ixnevia.io.listenOnFile", "['id','/tmp',true,{'$fn':'cb'}]", "Invalid argument '2' :Expected argument of type object,listenOnFile(string id, string file, object options, callback)")]
        [InlineData("ixnevia.io.stopFileListener", "[7]", "Invalid argument '1' :Expected argument of type string,ixnevia.io.stopFileListener(string id)")]
        public void IoFunctionsRefuseWrongArguments(string i_Path, string i_Args, string i_Error)
        {
            var session = Frame(1);

            // Argument errors are thrown at once, so the exception line is the whole output.
            Assert.Equal(new[] { "exception Uncaught Error: " + i_Error }, session.Call(i_Path, i_Args.Replace('\'', '"')));
        }

        [Fact]
        public void IoEnumsNameEncodingsAndListenerStates()
        {
            var enums = Frame(0).Get("ixnevia.io.enums");

            // Only the values are compared, in the order the page object lists its properties.
            Assert.Equal(new[] { "Default", "UTF8", "UTF32", "Unicode", "UTF7", "ASCII", "BigEndianUnicode" }, ((JObject)enums["encoding"]).Properties().Select(p => (string)p.Value));
            Assert.Equal(new[] { "running", "terminated", "truncated", "started" }, ((JObject)enums["fileListenerState"]).Properties().Select(p => (string)p.Value));
        }
    }
}
