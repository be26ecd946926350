/*
 * Enumerations for file listener states and for the text encodings a caller may name.
 */
namespace CEFBrowserProcess.API.sync.io.enums
{
    public enum fileListenerState
    {
        running,
        terminated,
        truncated,
        started
    };

    public enum encoding
    {
        Default, UTF8, UTF32, Unicode, UTF7, ASCII, BigEndianUnicode
    };
}
