/*
 * Command-line option holders implement OnParsed as a post-parsing hook.
 */
namespace CEFBrowserProcess.SubProcess
{
    public interface IBaseCommandLine
    {
        void OnParsed();
    }
}
