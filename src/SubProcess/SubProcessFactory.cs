/*
 * Parses the command line once, then picks the sub-process by --type: "crashpad-handler" or
 * "ow-helper" get their own classes, and any other value, or none, gets CEFSubProcess.
 */
namespace CEFBrowserProcess.SubProcess
{
    static class SubProcessFactory
    {
        public static IxneviaSubProcessBase Create(string[] args)
        {
            var baseComandLine = RendererCommandLine.Parse(args);

            switch (baseComandLine.ProcessType)
            {
                case CrashHandlerSubProcess.kCrashpadRendererType:
                    return new CrashHandlerSubProcess(args , baseComandLine);
                case HelperSubProcess.kHelperSubProcessType:
                    return new HelperSubProcess(args , baseComandLine);
                default:
                    return new CEFSubProcess(args , baseComandLine);
            }
        }


    }
}
