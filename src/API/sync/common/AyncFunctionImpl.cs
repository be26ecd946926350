/*
 * Runs a function called from JavaScript on a background thread and passes its result to a
 * JavaScript callback on the context's own thread. Run takes a trailing function argument as the
 * callback. It then captures the current V8 context, calls the OnContextResolved hook and runs
 * RunAsync on the thread pool. The result, or a failed one built from an exception, is posted
 * through the context's task runner to ExecuteResultSafe. That method builds the callback object
 * from SetBasicResult and SetResult and invokes the callback. It then releases the callback,
 * context and result unless KeepCallbackAlive asks to keep them. Callers validate the arguments
 * before Run.
 */
using CEFBrowserProcess.CEF;
using CEFBrowserProcess.Common;
using Xilium.CefGlue;
using Ixnevia.Cef.Utils;
using System;
using System.Threading.Tasks;

namespace CEFBrowserProcess.API.sync.common
{
    public abstract class AyncFunctionImpl<T> : AyncFunctionImplBase where T : BaseResult, new()
    {
        /// <summary>
        /// Captured in Run on the thread that invoked the function; ReportCallback posts the result
        /// to this context's task runner, and it is disposed and cleared after the callback unless
        /// the result asks to keep it.
        /// </summary>
        protected CefV8Context _context;
        /// <summary>
        /// Set only when the last argument is a JavaScript function; otherwise it stays null and
        /// ExecuteResultSafe skips the call.
        /// </summary>
        protected CefV8Value _callback;

        /// <summary>
        /// Runs on a thread-pool thread, so it must not touch V8 values; exceptions it throws are
        /// turned into a failed result by Run.
        /// </summary>
        protected abstract T RunAsync();
        /// <summary>
        /// Called inside the context scope after success and error are set, to add call-specific
        /// fields to the object passed to the callback.
        /// </summary>
        protected abstract void SetResult(T result, ref CefV8Value callbackValue);
        public virtual int ArgumentsLength { get { return 0; } }
        public override Tuple<bool, string> ValidateArguments(CefV8Value[] arguments)
        {
            // A null array counts as zero arguments. Example: ArgumentsLength 3 with two arguments
            // fails with "Expected '3' arguments but got 2".
            int? argsLength = arguments == null ? 0 : arguments.Length;
            if (argsLength != this.ArgumentsLength)
            {
                return new Tuple<bool, string>(false, $"Expected '{ArgumentsLength}' " + $"arguments but got {argsLength}");
            }
            return new Tuple<bool, string>(true, null);
        }

        public override void Run(CefV8Value[] arguments)
        {
            // Dereferences arguments directly, so the array must have passed validation first, as
            // RunFunc in FunctionsHandler does.
            int argumentsLength = arguments.Length;
            if (argumentsLength > 0)
            {
                if (arguments[argumentsLength - 1].IsFunction)
                {
                    _callback = arguments[argumentsLength - 1];
                }
            }

            // The context must be taken here, on the calling thread, before the work moves to the
            // thread pool; OnContextResolved runs right after with it, still on this thread.
            _context = CefV8Context.GetCurrentContext();
            OnContextResolved(_context);
            // The task body catches every exception, so t.Result in the continuation yields a
            // result instead of rethrowing what RunAsync threw.
            Task.Run(() =>
            {
                try
                {
                    return RunAsync();

                }
                catch (Exception e)
                {
                    T error = new T()
                    {
                        Success = false,
                        Error = "Internal Exception: " + e.Message
                    };
                    return error;
                }
            })
                .ContinueWith(t =>
                {
                    try
                    {
                        // A failure while posting is only logged, and the callback is not invoked
                        // for this call.
                        ReportCallback(t.Result);
                    }
                    catch (Exception e)
                    {
                        RendererLogger.Instance.Error("error report callback " + FunctionName, e);
                    }
                });
        }

        protected virtual void OnContextResolved(CefV8Context context)
        {

        }

        protected void ReportCallback(T result)
        {
            // With no captured context there is no thread to post to, so the result is dropped.
            using (CefTaskRunner messageLoop = _context?.GetTaskRunner())
            {
                if (messageLoop == null)
                    return;

                // The posted task runs ExecuteResultSafe on the context's own thread, where V8
                // values can be created.
                messageLoop.PostTask(new GenericCefTask<T>(ExecuteResultSafe, result));
            }
        }

        protected virtual void ExecuteResultSafe(T result)
        {
            // Stays false if the scope body throws, because the empty catch swallows the
            // exception; KeepCallbackAlive alone then decides the cleanup.
            bool scopeFailed = false;
            try
            {

                scopeFailed = !CefUtils.SafeContextScope(_context,()=>
                {
                    if (_callback == null)
                        return;

                    // Builds the single callback argument, an object with success, error on
                    // failure and then the fields SetResult adds, e.g. { success: true, content:
                    // "..." }.
                    var arguments = new[] { CefV8Value.CreateObject() };
                    SetBasicResult(result, ref arguments[0]);
                    SetResult(result, ref arguments[0]);

                    // Called with a null this; the returned value is disposed at once.
                    using (_callback.ExecuteFunction((CefV8Value)null, arguments))
                    { }

                    arguments.ClearArray();
                });
            }
#pragma warning disable CS0168 // Variable is declared but never used
            catch { }
#pragma warning restore CS0168 // Variable is declared but never used

            // A kept callback remains usable for later results; a failed scope always falls
            // through to cleanup.
            if (!scopeFailed && result.KeepCallbackAlive)
            {
                return;
            }
            // Releases the callback, context and result; the fields are cleared in finally, so a
            // later call to this method finds no callback to invoke.
            try
            {
                _callback?.Dispose();
                _context?.Dispose();
            }
            catch { }
            finally
            {
                result?.Dispose();
                _callback = null;
                _context = null;
            }
        }

        /// <summary>
        /// success is set for every result, but error only when Success is false, so a successful
        /// callback object has no error property.
        /// </summary>
        protected virtual void SetBasicResult(T result, ref CefV8Value callbackValue)
        {
            using (CefV8Value successV8 = CefV8Value.CreateBool(result.Success))
            {
                callbackValue.SetValue("success", successV8, CefV8PropertyAttribute.None);
            }

            if (!result.Success)
            {
                using (CefV8Value errorV8 = CefV8Value.CreateString(result.Error))
                {
                    callbackValue.SetValue("error", errorV8, CefV8PropertyAttribute.None);
                }
            }
        }
    }
}
