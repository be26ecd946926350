using ODKv2API;
using System;

namespace CEFBrowserProcess.API.sync.web
{
    internal partial class WebSocketInstance
    {
        #region IIxneviaWebSokcet

        /// <summary>
        /// used for api completion
        /// </summary>
        /// <param name="callback"></param>
        public void connect(JSFunctionDescriptor callback)
        {
            throw new NotSupportedException("connect");
        }

        /// <summary>
        /// used for api completion
        /// </summary>
        /// <param name="message"></param>
        /// <param name="callback"></param>
        public void send(string message, JSFunctionDescriptor callback)
        {
            throw new NotSupportedException("send");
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
