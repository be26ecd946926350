// Replacement of the client's Ixnevia.Cef library type CefUtils: runs work on the renderer thread
// (the client's own library, not in this repository).
using System;
using Ixnevia.Cef.Utils;
using Xilium.CefGlue;

namespace Ixnevia.Cef
{
    public static class CefUtils
    {
        /// <summary>Posts the task, with its argument, to the renderer thread; false if CEF refused it.</summary>
        public static bool RunTaskOnRendererThread(Action<object> task, object args)
        {
            return CefRuntime.PostTask(CefThreadId.Renderer, new GenericCefTask<object>(task, args));
        }
    }
}
