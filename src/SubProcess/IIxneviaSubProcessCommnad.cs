/*
 * Runs a helper subprocess command from raw arguments, returning its exit code.
 */
using IxneVia.Client.CommonUtils.CommandLine.Switches;

namespace CEFBrowserProcess.SubProcess
{
    public interface IIxneviaSubProcessCommnad
    {
        IxneviaCommand.HelperSubProcessExitCode Execute(string[] args);
    }
}
