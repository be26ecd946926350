/*
 * Sends one HTTP request for a JavaScript caller and reports the outcome through a JS callback.
 * Send reads the url, method, headers array and body from the V8 arguments, keeps the last
 * argument as the callback, and starts the request without waiting for it. When the request
 * completes, the result is posted back to the task runner of the V8 context captured at
 * construction. There HandleResponse builds the result object and calls the callback, and Dispose
 * then releases the V8 handles and raises Disposed so the owner can drop the instance. Each
 * instance serves a single request.
 */
using CEFBrowserProcess.CEF;
using CEFBrowserProcess.V8;
using Newtonsoft.Json;
using IxneVia.Client.CommonUtils;
using IxneVia.Client.CommonUtils.Web;
using Ixnevia.Cef.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xilium.CefGlue;

namespace CEFBrowserProcess.API.sync.web
{
    internal class HttpRequestInstance : ISyncWebBaseInstance
    {
        public CefV8Context? Context { get; private set; }
        public CefV8Value? WebCefObject { get; private set; }

        public HttpRequestInstance()
        {
            // The context is captured here, on the V8 thread that made the call, because the
            // completion later needs it to get a task runner and to enter its scope.
            Context = CefV8Context.GetCurrentContext();
        }

        public void Send(CefV8Value[] arguments)
        {
            var url = arguments[0].GetStringValue();
            var methodParam = arguments[1].GetStringValue() ?? string.Empty;
            // The expected order is url, method, headers, body, with the callback as the last
            // argument.
            var data = arguments[3].GetStringValue() ?? string.Empty;
            // The method must parse as a HttpRequestMethods member, but the parsed value is
            // discarded and the original string is what gets sent.
            if (!Enum.TryParse(methodParam, out ODKv2API.HttpRequestMethods _))
                throw new Exception("invalid 'method' parameter");

            var headersOrg = new Dictionary<string, string>();
            var headersParam = arguments[2];
            if (!headersParam.IsNull && headersParam.IsArray)
            {
                for (int i = 0; i < headersParam.GetArrayLength(); i++)
                {
                    using (var header = headersParam.GetValue(i))
                    {
                        // Headers without a "key" are skipped and a missing value becomes empty; a
                        // duplicate key makes Dictionary.Add throw, so Send fails before any
                        // request starts.
                        var key = header.GetStringValueForId("key");
                        if (key == null)
                            continue;
                        var value = header.GetStringValueForId("value");
                        headersOrg.Add(key, value ?? string.Empty);
                    }
                }
            }

            // The callback is kept until Dispose, because it is called only after the asynchronous
            // request completes.
            WebCefObject = arguments.Last();

            // SendHttpRequestImpl is async void and returns at its first await, so Send returns
            // before the response arrives.
            SendHttpRequestImpl(url, methodParam, headersOrg.ToArray(), data);
        }

        public event EventHandler Disposed;

        public void Dispose()
        {
            try
            {
                // If either Dispose throws, both references are cleared instead.
                WebCefObject?.Dispose();
                Context.Dispose();
            }
            catch
            {
                Context = null;
                WebCefObject = null;
            }
            // Exceptions from Disposed handlers are swallowed, and clearing the event afterwards
            // stops a second Dispose from notifying again.
            try { Disposed?.Invoke(this, EventArgs.Empty); }
            catch { }
            Disposed = null;
        }

        async void SendHttpRequestImpl(string url, string method, KeyValuePair<string, string>[] headers, string data)
        {
            try
            {
                // ContinueWith turns a faulted or cancelled task into status 0 with the base
                // exception message, which is empty on cancellation, so request failures never
                // throw at this await.
                var response = await HttpRequest.SendAsync(url, method.ToString(), headers, data, UserAgents.IxneviaClientUserAgent)
                    .ContinueWith(t => t.Status == TaskStatus.RanToCompletion ? t.Result : Tuple.Create((HttpStatusCode)0, t.Exception?.GetBaseException().Message ?? string.Empty));
                try
                {
                    // V8 values may only be used on their context's thread, so handling and
                    // disposal are posted to that context's task runner rather than run on the
                    // continuation thread.
                    using (var taskRunner = Context.GetTaskRunner())
                        taskRunner?.PostTask(new GenericCefTaskBase<Tuple<HttpStatusCode, string>>(res =>
                        {
                            HandleResponse(res);
                            Dispose();
                        }, response, false));
                }
                catch (Exception ex)
                {
                    // If posting fails, the instance is disposed and the callback is never called.
                    Dispose();
                }
            }
            catch { }
        }

        private void HandleResponse(Tuple<HttpStatusCode, string> response)
        {
            try
            {
                CefUtils.SafeContextScope(Context, () =>
                {
                    // Success is true only for 2xx codes; a 404 gives false with statusCode 404,
                    // and a failed request gives false with statusCode 0 and the error message in
                    // data.
                    using (var result = Helpers.CreateBaseResultObject((int)response.Item1 >= 200 && (int)response.Item1 < 300, "", true))
                    {
                        result.SetIntValue("statusCode", (int)response.Item1);
                        result.SetStringValue("data", response.Item2);
                        JavascriptHelper.ExecuteCallback(WebCefObject, result);
                    }
                });

            }
            catch (Exception ex)
            {
                // If building the result or running the callback throws, the callback is called
                // again with a failure and the exception message, this time outside the context
                // scope.
                using (var result = Helpers.CreateBaseResultObject(false, ex.Message, true))
                {
                    JavascriptHelper.ExecuteCallback(WebCefObject, result);
                }
            }
        }
    }
}
