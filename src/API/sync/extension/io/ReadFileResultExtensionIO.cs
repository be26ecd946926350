/*
 * Result of an extension text-file read, adding the file's text in content.
 */
using CEFBrowserProcess.API.sync.common;

namespace CEFBrowserProcess.API.sync.@extension.io
{
    public class ReadFileResultExtensionIO : BaseResult
    {
        public string content { get; set; }
    }
}
