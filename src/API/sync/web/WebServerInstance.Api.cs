using ODKv2API;
using System;

namespace CEFBrowserProcess.API.sync.web
{
    internal partial class WebServerInstance
    {
        #region IIxneviaWebServer

        /// <summary>
        /// used for api completion
        /// </summary>
        /// <param name="callback"></param>
        public void listen(JSFunctionDescriptor callback)
        {
            throw new NotSupportedException("listen");
        }

        /// <summary>
        /// used for api completion
        /// </summary>
        public void close()
        {
            throw new NotSupportedException("close");
        }
        #endregion
    }
}
