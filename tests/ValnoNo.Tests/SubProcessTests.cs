/*
 * Runs the helper subprocess in process and the built ValnoNo.exe under mono as a separate
 * process. It checks 7z extraction results, exit codes for damaged archives and unknown commands,
 * that a renderer exits after the process named by --ow-process-id ends, and that the renderer
 * writes logs under the data root taken from IXNEVIA_DATA_ROOT. The helper tests go through
 * SubProcessFactory.Create and Run. The process tests send renderer commands as JSON lines on
 * standard input.
 */
using System;
using System.Diagnostics;
using System.IO;
using CEFBrowserProcess.SubProcess;
using IxneVia.Client.CommonUtils.CommandLine.Switches;
using Xunit;

namespace ValnoNo.Tests
{
    public class SubProcessTests
    {
        // readme.txt, docs/guide.txt, docs/img/logo.txt and the empty folder cache, stored
        // uncompressed: the first file's data starts at byte 32.
        private static readonly string s_Sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "sample.7z");

        /// <summary>
        /// Gives only a unique path and creates nothing; extraction and logging create the folder.
        /// </summary>
        private static string TempFolder()
        {
            return Path.Combine(Path.GetTempPath(), "valnono-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// The helper is disposed after Run returns its exit code.
        /// </summary>
        private static int RunHelper(params string[] args)
        {
            using (var helper = SubProcessFactory.Create(args))
            {
                return helper.Run();
            }
        }

        /// <summary>
        /// Builds the switch set the 7z extract command takes: the archive in --file and the
        /// destination in --output-folder.
        /// </summary>
        private static int Extract(string file, string output)
        {
            return RunHelper("--type=ow-helper", "--command=OWHelperCommandType_7zExtract", "--file=" + file, "--output-folder=" + output);
        }

        /// <summary>Starts the built program under Mono, its standard input and output redirected.</summary>
        private static Process StartProgram(string dataRoot, string args)
        {
            // The program is expected next to the test assembly.
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValnoNo.exe");
            var info = new ProcessStartInfo("mono", $"\"{exe}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // Tells the program where its data root is; the logging test below looks for its log
            // file there.
            info.EnvironmentVariables["IXNEVIA_DATA_ROOT"] = dataRoot;
            return Process.Start(info);
        }

        [Fact]
        public void HelperExtractsFilesAndFolders()
        {
            var output = TempFolder();

            // Exit code 0 means success.
            Assert.Equal(0, Extract(s_Sample, output));

            Assert.Equal("top\n", File.ReadAllText(Path.Combine(output, "readme.txt")));
            Assert.Equal("guide\n", File.ReadAllText(Path.Combine(output, "docs", "guide.txt")));
            Assert.Equal("logo\n", File.ReadAllText(Path.Combine(output, "docs", "img", "logo.txt")));
            // The empty folder stored in the archive must be created too, even with nothing in it.
            Assert.True(Directory.Exists(Path.Combine(output, "cache")));
            Directory.Delete(output, true);
        }

        [Fact]
        public void HelperWithDamagedArchiveExitsWithUnknownError()
        {
            var damaged = TempFolder() + ".7z";
            var bytes = File.ReadAllBytes(s_Sample);
            // Flips one bit in the first file's stored data, which starts at byte 32 as the field
            // comment notes. The archive still opens, but extraction must fail.
            bytes[32] ^= 0x01;
            File.WriteAllBytes(damaged, bytes);

            var output = TempFolder();

            // A damaged archive maps to the UnknownError exit code. The output folder is created
            // all the same, since it is deleted afterwards.
            Assert.Equal((int)IxneviaCommand.HelperSubProcessExitCode.UnknownError, Extract(damaged, output));
            File.Delete(damaged);
            Directory.Delete(output, true);
        }

        [Fact]
        public void HelperWithUnknownCommandExitsWithUnknownCommand()
        {
            // The archive and output are valid, so only the command name decides this exit code.
            Assert.Equal((int)IxneviaCommand.HelperSubProcessExitCode.UnknownCommand,
                RunHelper("--type=ow-helper", "--command=OWHelperCommandType_Unknown", "--file=" + s_Sample, "--output-folder=" + TempFolder()));
        }

        [Fact]
        public void ProcessEndsSoonAfterItsParent()
        {
            // The sleep process's id is passed to the renderer as --ow-process-id, and killing it
            // is what must end the renderer.
            using (var parent = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            using (var child = StartProgram(TempFolder(), "--type=renderer --ow-process-id=" + parent.Id))
            {
                try
                {
                    // While the parent lives, the renderer must still be running after 1.5 s.
                    Assert.False(child.WaitForExit(1500));
                    parent.Kill();
                    parent.WaitForExit();

                    // Once the parent is gone, the renderer must exit within 5 s and with code 0.
                    Assert.True(child.WaitForExit(5000));
                    Assert.Equal(0, child.ExitCode);
                }
                finally
                {
                    // Kills a renderer still running after a failed assertion, so no process
                    // outlives the test.
                    if (!child.HasExited)
                    {
                        child.Kill();
                    }
                }
            }
        }

        [Fact]
        public void RendererLogsCommandLineAndErrorsUnderTheDataRoot()
        {
            var root = TempFolder();
            using (var renderer = StartProgram(root, "--type=renderer"))
            {
                // Each JSON line is one host command: create browser 1 for app logapp, then load
                // its main frame.
                renderer.StandardInput.WriteLine("{\"do\":\"browser\",\"id\":1,\"extra\":{\"uid\":\"logapp\",\"permissions\":0,\"internal-api\":0}}");
                renderer.StandardInput.WriteLine("{\"do\":\"load\",\"browser\":1,\"frame\":\"f1\",\"url\":\"ixnevia-extension://logapp/index.html\",\"main\":true,\"name\":\"main\"}");
                // a user message without its arguments: the renderer logs the failure
                renderer.StandardInput.WriteLine("{\"do\":\"message\",\"browser\":1,\"frame\":\"f1\",\"name\":\"GetCurrentUser\",\"args\":[]}");
                // Closing standard input ends the command stream, which lets the renderer exit.
                renderer.StandardInput.Close();
                // Reading all output keeps the renderer from blocking on a full output pipe before
                // it exits.
                renderer.StandardOutput.ReadToEnd();
                Assert.True(renderer.WaitForExit(10000));

                // The log file name includes the renderer's process id and sits in the Log folder
                // under the data root.
                var log = File.ReadAllText(Path.Combine(root, "Log", $"ValnoNoError_{renderer.Id}.log"));
                // The log starts with the program's command line and also holds the failure of the
                // GetCurrentUser message.
                Assert.Contains("ValnoNo.exe --type=renderer", log);
                Assert.Contains("CreateNamespace error", log);
            }
            Directory.Delete(root, true);
        }
    }
}
