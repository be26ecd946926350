/*
 * Holds the outcome of a background call: a success flag, an error message, optional data, and
 * whether the callback should stay alive for further results.
 */
using System;

namespace CEFBrowserProcess.API.sync.common
{
    public class BaseResult : IDisposable
    {
        public bool KeepCallbackAlive { get; set; }
        public bool Success { get; set; }

        public string Error { get; set; }
        public string Data { get; set; }

        public virtual void Dispose()
        {            
            Error = null;
            Data = null;
            GC.SuppressFinalize(this);           
        }
    }
}
