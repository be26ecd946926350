/*
 * Implements the 7z extraction helper command. It reads --file and --output-folder, extracts
 * through Nsis7zHandler, and reports failures as exit codes carried in
 * HelperSubProcessExecutionException, which HelperSubProcess.Run returns.
 */
using System;
using CommandLine;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.CommandLine.Switches;
using IxneVia.Client.CommonUtils.Features;

namespace CEFBrowserProcess.SubProcess
{
    public class Extract7Zcommand : IIxneviaSubProcessCommnad
    {
        public IxneviaCommand.HelperSubProcessExitCode Execute(string[] args)
        {
            var commandLineObj = Extract7ZCommandLineModel.Parse(args);
            // Both options are marked required, but a failed parse still yields an empty model. A
            // missing switch therefore shows up here as code 1001 rather than as an exception from
            // parsing.
            if (string.IsNullOrEmpty(commandLineObj.File) || string.IsNullOrEmpty(commandLineObj.ExtractFolder))
            {
                throw new HelperSubProcessExecutionException(1001);
            }
            try
            {
                Nsis7zHandler.Extract(commandLineObj.File, commandLineObj.ExtractFolder);
            }
            catch (Exception ex)
            {
                // Only this HResult maps to 1002. Any other failure is rethrown and becomes
                // UnknownError in HelperSubProcess.Run.
                if (ex.HResult == -2146233052) // 0x80131524
                {
                    throw new HelperSubProcessExecutionException(1002);
                }
                throw ex;
            }
            return IxneviaCommand.HelperSubProcessExitCode.Success; // exit code success
        }

        internal class Extract7ZCommandLineModel : BaseCommandLine<Extract7ZCommandLineModel>, IBaseCommandLine
        {
            [Option("file", Required = true)]
            public string File { get; set; }

            [Option("output-folder", Required = true)]
            public string ExtractFolder { get; set; }

            public void OnParsed()
            {
            }
        }
    }
}
