// Replacement of the client's CommonUtils library type CommonFeatures: the client's feature
// switches (the client's own library, not in this repository). kDisableCrashHandler is on when the
// environment variable IXNEVIA_DISABLE_CRASH_HANDLER is "1", "true", "yes" or "on".
namespace IxneVia.Client.CommonUtils.Features
{
    public static class CommonFeatures
    {
        public const string kDisableCrashHandlerVariable = "IXNEVIA_DISABLE_CRASH_HANDLER";

        public static bool kDisableCrashHandler => Settings.IsOn(kDisableCrashHandlerVariable);
    }
}
