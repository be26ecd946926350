/*
 * Holds process-wide string settings as static properties that stay null until assigned; the class
 * has no logic of its own.
 */
using Ixnevia.ODK.Common;
using IxneVia.Client.CommonUtils.Helper;
using IxneVia.Client.CommonUtils;

namespace CEFBrowserProcess.Utils
{
    public sealed class RendererExtensionUtils
    {

        public static string UID { get; set; } = null;
        public static string AppDataFolder { get; set; } = null;
        public static string VideoFolder { get; set; } = null;
        public static string ScreenshotFolder { get; set; } = null;


    }
}
