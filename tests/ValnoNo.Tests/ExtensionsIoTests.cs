/*
 * Tests the ixnevia.extensions.io storage spaces through Session. It covers text written to
 * appDataRoaming, the videos and screenshots spaces mapped to folders from the first app's extra
 * info, and refusals for escaping paths or unknown spaces. Call gives each page callback its own
 * name (cb0, cb1 and so on), clears m_Lines, sends the call and waits through IoTests.Callbacks
 * for that callback's first argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CEFBrowserProcess.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ValnoNo.Tests
{
    public class ExtensionsIoTests : IDisposable
    {
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "extiotests-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> m_Lines = new List<string>();
        /// <summary>
        /// Counter for callback names, so that each Call waits for its own callback and not for one
        /// from an earlier call.
        /// </summary>
        private int m_Calls = 0;

        /// <summary>
        /// Each folder holds f.txt whose text is the folder's own name, so a read shows which
        /// folder a space maps to.
        /// </summary>
        public ExtensionsIoTests()
        {
            foreach (var folder in new[] { "videos", "shots", "videos2" })
            {
                Directory.CreateDirectory(Path.Combine(m_Dir, folder));
                File.WriteAllText(Path.Combine(m_Dir, folder, "f.txt"), folder);
            }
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

        private JToken Call(Session i_Session, string i_Function, string i_Args)
        {
            var name = "cb" + m_Calls++;
            m_Lines.Clear();
            // Single quotes in the test's arguments become double quotes, and the callback object
            // is appended as the last argument.
            m_Lines.AddRange(i_Session.Call("ixnevia.extensions.io." + i_Function, "[" + i_Args.Replace('\'', '"') + ",{\"$fn\":\"" + name + "\"}]"));
            // If no callback arrives within the wait, the array is empty and indexing it throws.
            return IoTests.Callbacks(i_Session, m_Lines, name)[0];
        }

        /// <summary>
        /// Returns content on success and the error text otherwise, so one string can be compared
        /// against either outcome.
        /// </summary>
        private static string Content(JToken i_Result) => (bool)i_Result["success"] ? (string)i_Result["content"] : (string)i_Result["error"];

        [Fact]
        public void WriteTextFileReplacesAndReadTextFileReadsInTheAppsRoamingSpace()
        {
            var session = Session.App("ext" + Guid.NewGuid().ToString("N"));

            Call(session, "writeTextFile", "'appDataRoaming','notes/a.txt','hello there'");
            // The second write replaces the file: the read expects world, not the two texts
            // joined.
            Call(session, "writeTextFile", "'appDataRoaming','notes/a.txt','world'");

            Assert.Equal("world", Content(Call(session, "readTextFile", "'appDataRoaming','notes/a.txt'")));
        }

        [Fact]
        public void MediaSpacesAreTheFoldersOfTheFirstAppUidOnly()
        {
            // The first browser with a uid sets the media folders of the process: start as the first.
            RendererExtensionUtils.UID = null;
            var uid = "media" + Guid.NewGuid().ToString("N");
            // JsonConvert.ToString quotes and escapes each path so that it can be spliced into the
            // extra JSON fragment.
            var session = Session.App(uid, extra: $",\"video-folder\":{JsonConvert.ToString(Path.Combine(m_Dir, "videos"))},\"screenshot-folder\":{JsonConvert.ToString(Path.Combine(m_Dir, "shots"))}");
            var other = Session.App("other" + Guid.NewGuid().ToString("N"));

            var videos = Content(Call(session, "readTextFile", "'videos','f.txt'"));
            var screenshots = Content(Call(session, "readTextFile", "'screenshots','f.txt'"));
            // Moves this uid's videos space to videos2 and keeps the screenshots folder; the next
            // read of videos expects the text videos2.
            session.Host.Message(session.BrowserId, session.Frame, "UpdateExtensionMediaFolder", new JArray(uid, Path.Combine(m_Dir, "videos2"), Path.Combine(m_Dir, "shots")).ToString());
            var updated = Content(Call(session, "readTextFile", "'videos','f.txt'"));

            Assert.Equal(new[] { "videos", "shots", "videos2" }, new[] { videos, screenshots, updated });
            Assert.Equal("Permission denied", Content(Call(other, "readTextFile", "'videos','f.txt'")));
        }

        [Theory]
        [InlineData("readTextFile", "'appDataRoaming','../x.txt'")]
        [InlineData("writeTextFile", "'appDataRoaming','a/../../x.txt','x'")]
        public void PathsThatLeaveTheSpaceAreRefused(string i_Function, string i_Args)
        {
            var session = Session.App("ext" + Guid.NewGuid().ToString("N"));

            Assert.Equal("Permission denied", Content(Call(session, i_Function, i_Args)));
        }

        [Fact]
        public void UnknownSpaceIsRefused()
        {
            var session = Session.App("ext" + Guid.NewGuid().ToString("N"));

            // An unknown space throws during the call itself, so the only output is the exception
            // line and no callback follows.
            Assert.Equal(new[] { "exception Uncaught Error: invalid argument |StorageSpace|: 'music'" },
                session.Call("ixnevia.extensions.io.readTextFile", "[\"music\",\"a.txt\",{\"$fn\":\"cb\"}]"));
        }
    }
}
