/*
 * Runs the crash reporting handler process. On the developer channel, or when the crash handler
 * feature is disabled, it exits with 0 and does nothing. Otherwise it initializes the crashpad
 * handler and then continues as a normal CEF child process.
 */
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.Features;
using CEFBrowserProcess.Crashpad;



namespace CEFBrowserProcess.SubProcess
{
    class CrashHandlerSubProcess : CEFSubProcess
    {
        public const string kCrashpadRendererType = "crashpad-handler";

        public CrashHandlerSubProcess(string[] args , RendererCommandLine commandLine) : base(args , commandLine)
        {
            // Runs after the base constructor, so it replaces the renderer-only rule set there and
            // silences logging.
            DisableLog = true;
        }

        public override int Run()
        {
            try
            {
                if (IsDevChannel() || CommonFeatures.kDisableCrashHandler)
                {
                    return 0;
                }
                IxneviaCrashpadHandler.Instance.Init();
                return base.Run();
            }
            catch
            {
                return -1;
            }
        }

        bool IsDevChannel()
        {
            try
            {
                // A failure to read the session counts as not being on the developer channel.
                return ClientIxneviaInfo.CurrentSession.IsDeveloperChannel;
            }
            catch
            {
                return false;
            }
        }
    }
}
