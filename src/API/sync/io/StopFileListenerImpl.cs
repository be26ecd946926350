/*
 * Stops a file listener by id. Validation takes a single string id, and RunAsync passes it to
 * ListenOnFileImpl.Stop on a worker thread and reports success.
 */
using CEFBrowserProcess.API.sync.common;
using Xilium.CefGlue;
using System;

namespace CEFBrowserProcess.API.sync.io
{
    public class StopFileListenerImpl : AyncIOFunctionImpl<BaseResult>
    {
        private string _id;

        public override string FunctionName => "stopFileListener";
        public override int ArgumentsLength => 1;

        public override Tuple<bool, string> ValidateArguments(CefV8Value[] arguments)
        {
            Tuple<bool, string> baseRes = base.ValidateArguments(arguments);
            if (!baseRes.Item1)
            {
                return baseRes;
            }

            // A non-string id fails validation, with the expected signature in the message.
            if (!arguments[0].IsString)
            {
                return new Tuple<bool, string>(false, "Invalid argument '1' :" + "Expected argument of type string,ixnevia.io.stopFileListener(string id)");
            }

            _id = arguments[0].GetStringValue();

            return new Tuple<bool, string>(true, null);
        }

        protected override BaseResult RunAsync()
        {
            ListenOnFileImpl.Stop(_id);
            // Success is reported once Stop returns, without checking whether the id matched a
            // listener.
            return new BaseResult() { Success = true };
        }

        protected override void SetResult(BaseResult result, ref CefV8Value callbackValue)
        {

        }

        
    }
}
