/*
 * Runs the "ow-helper" process type, which performs one utility command selected by --command and
 * exits with a code describing the result. Run converts that result to int. A
 * HelperSubProcessExecutionException supplies its own code, and any other exception gives
 * UnknownError.
 */
using System;
using CommandLine;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.CommandLine.Switches;
using IxneVia.Client.CommonUtils.Features;

namespace CEFBrowserProcess.SubProcess
{
    class HelperSubProcess : IxneviaSubProcessBase
    {
        public const string kHelperSubProcessType = "ow-helper";
        internal HelperSubProcess(string[] args , RendererCommandLine commandLine) : base(args , commandLine)
        {
        }

        public override int Run()
        {
            try
            {
                return (int)ExecuteCommand();
            }
            catch (HelperSubProcessExecutionException ex)
            {
                return ex.ExitCode;
            }
            catch
            {
                return (int)IxneviaCommand.HelperSubProcessExitCode.UnknownError;
            }
        }

        IxneviaCommand.HelperSubProcessExitCode ExecuteCommand()
        {
            // Unknown switches are ignored, so the command's own options do not break this parse.
            // The command then parses the same full argument array again.
            var commandLineObj = HelperSubProcessCommandLine.Parse(Args);

            switch (commandLineObj.command)
            {
                case IxneviaCommand.OWHelperCommandType.OWHelperCommandType_7zExtract:
                    {
                        var command = new Extract7Zcommand();
                        return command.Execute(Args);
                    }
                // Any command value without a case returns UnknownCommand instead of throwing.
                default:
                    return IxneviaCommand.HelperSubProcessExitCode.UnknownCommand;
            }
        }
    }

    internal class HelperSubProcessCommandLine : BaseCommandLine<HelperSubProcessCommandLine>, IBaseCommandLine
    {

        [Option("command", Required = false, HelpText = "Ixnevia helper Command type")]
        public IxneviaCommand.OWHelperCommandType command { get; set; }

        public void OnParsed()
        {
        }
    }

    /// <summary>
    /// Carries a process exit code out of command code; the exception message is left at its
    /// default.
    /// </summary>
    public class HelperSubProcessExecutionException : Exception
    {
        public int ExitCode { get; }

        public HelperSubProcessExecutionException(int exitCode)
        {
            ExitCode = exitCode;
        }
    }

}
