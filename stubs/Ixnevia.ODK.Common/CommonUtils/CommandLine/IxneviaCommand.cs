// Replacement of the client's CommonUtils library type IxneviaCommand: the helper subprocess's
// command switch values and exit codes (the client's own library, not in this repository).
namespace IxneVia.Client.CommonUtils.CommandLine.Switches
{
    public static class IxneviaCommand
    {
        /// <summary>Values of --command. No member is 0, so a missing switch names no command.</summary>
        public enum OWHelperCommandType
        {
            OWHelperCommandType_7zExtract = 1
        }

        /// <summary>Exit codes of the helper subprocess; the commands' own codes start at 1001.</summary>
        public enum HelperSubProcessExitCode
        {
            Success = 0,
            UnknownError = 1,
            UnknownCommand = 2
        }
    }
}
