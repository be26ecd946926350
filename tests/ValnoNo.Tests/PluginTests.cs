/*
 * Loads .NET classes as page plugins through the init callback and checks how calls, arguments,
 * overloads, callbacks and events pass between page and object. LoadPlugin answers an
 * ixnevia.teamspeak.init call with a GetExtraObjectCallback message naming a class and an assembly
 * file, after which the plugin appears as $cb.0.sample. SamplePlugin has one member for each
 * behaviour under test. SharedPlugin counts constructions and disposals in static fields so that a
 * test can see two frames sharing one instance. Those counters last for the whole test process, so
 * the test compares them with values read beforehand.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ValnoNo.Tests
{
    public enum Shade
    {
        Unknown,
        Red,
        Green
    }

    public class Greeting
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// A plugin for the tests and the README example: any .NET class can serve as one.
    /// </summary>
    public class SamplePlugin : IDisposable
    {
        /// <summary>
        /// Static, so the count covers every instance in the process; Disposed exposes it to the
        /// page as a property.
        /// </summary>
        public static int DisposeCount;

        public string Title { get; set; } = "sample";

        public int Disposed => DisposeCount;

        public event Action<object> onMessage;

        public event Action<object, object> onPair;

        /// <summary>
        /// Declared before describe(int, int); the overload test expects a string argument to pick
        /// this one and a number to reach the next, with times defaulting to 2, so 5 gives
        /// number:10.
        /// </summary>
        public string describe(string text)
        {
            return "text:" + text;
        }

        public string describe(int number, int times = 2)
        {
            return "number:" + number * times;
        }

        public string greet(Greeting greeting)
        {
            return greeting.Name + "!";
        }

        /// <summary>
        /// Enum values print by name, so Green with Red and Green gives Green+Red,Green.
        /// </summary>
        public string paint(Shade shade, Shade[] more)
        {
            return shade + "+" + string.Join(",", more);
        }

        public long sum(int[] values, long start = 0)
        {
            // values.Sum() is an int sum, which throws on overflow, and is widened when added to
            // start; [1,2,3] with 4 gives 10.
            return start + values.Sum();
        }

        public void later(string text, Action<object> callback)
        {
            callback(text.ToUpper());
        }

        public void pair(Action<object, object> callback)
        {
            // The page receives both values as one argument list, 1 and two.
            callback(1, "two");
        }

        public void recorder(Action<object> callback)
        {
            // Passes a JObject with OdkObjectContract and Id 9; the test expects the page to get a
            // proxy with an onStateChanged member in place of the plain object.
            callback(JObject.Parse("{\"OdkObjectContract\":\"ValnoNo.Tests.ISampleRecorder, ValnoNo.Tests\",\"Id\":\"9\"}"));
        }

        public void list(Action<object[]> callback)
        {
            callback(new object[] { 1, 2, 3 });
        }

        public void typed(Action<string> callback)
        {
            // The test expects Action<string> to be refused as an unsupported callback form, so
            // this line is not reached.
            callback("never");
        }

        public void fail(string text)
        {
            // Since the method is called through reflection, the page error is expected to name
            // TargetInvocationException.
            throw new InvalidOperationException("failed " + text);
        }

        public void raise(string text)
        {
            onMessage?.Invoke(text);
            // onMessage gets the text, and onPair gets the text and its length, as in boom and 4.
            onPair?.Invoke(text, text.Length);
        }

        public void Dispose()
        {
            DisposeCount++;
        }
    }

    /// <summary>
    /// A plugin that only the sharing test loads, so that no other page keeps its instance.
    /// </summary>
    public class SharedPlugin : IDisposable
    {
        /// <summary>
        /// Read as differences by the sharing test, because these values carry over from earlier
        /// tests in the same process.
        /// </summary>
        public static int Created;
        public static int Disposed;

        public SharedPlugin()
        {
            Created++;
        }

        public event Action<object> onPing;

        public void ping(string text)
        {
            onPing?.Invoke(text);
        }

        public void Dispose()
        {
            Disposed++;
        }
    }

    public class PluginTests
    {
        /// <summary>
        /// A page's asynchronous call that the browser answers with GetExtraObjectCallback; the
        /// plugin lands in the page function cb ("$cb.0.sample").
        /// </summary>
        internal static Session LoadPlugin(string className, string file = null, Session session = null)
        {
            // Without a session a new app page is opened, so each such call gives a separate
            // frame.
            session = session ?? Session.App("pluginapp");
            var send = session.Call("ixnevia.teamspeak.init", "[{},{\"$fn\":\"cb\"}]").Single(l => l.StartsWith("send InvokeFunction "));
            var callbackId = (int)Session.Json(send, "send InvokeFunction ")[1][1];
            // @class is used because class is a C# keyword; a null file falls back to this test
            // assembly, while an empty string is passed on as it is.
            var data = JsonConvert.SerializeObject(new { @class = className, file = file ?? typeof(SamplePlugin).Assembly.Location });
            // The answer's arguments are S_sample and the O_ data, which is why the plugin shows
            // up as $cb.0.sample.
            session.Host.Message(session.BrowserId, session.Frame, "GetExtraObjectCallback", new JArray(callbackId, new JArray("S_sample", "O_" + data)).ToString());
            return session;
        }

        [Fact]
        public void PluginReachesCallbackWithWorkingMethodsPropertiesAndEvents()
        {
            var session = LoadPlugin("ValnoNo.Tests.SamplePlugin");

            // The callback's first argument is the status object, with status, success and path.
            var result = Session.Json(session.Take().Single(l => l.StartsWith("callback cb ")), "callback cb ")[0];
            Assert.Equal("success", (string)result["status"]);
            Assert.True((bool)result["success"]);
            Assert.Equal(typeof(SamplePlugin).Assembly.Location, (string)result["path"]);
            Assert.Equal("sample", (string)session.Get("$cb.0.sample.Title"));
            Assert.Equal("return \"text:hi\"", session.Call("$cb.0.sample.describe", "[\"hi\"]").Single());

            session.Call("$cb.0.sample.onPair.addListener", "[{\"$fn\":\"pairs\"}]");
            // raise calls the onPair listener during the call, so its callback line is part of
            // this call's output.
            Assert.Contains("callback pairs [\"boom\",4]", session.Call("$cb.0.sample.raise", "[\"boom\"]"));
        }

        [Fact]
        public void PluginIsSharedByFramesAndDisposedWithTheLast()
        {
            var created = SharedPlugin.Created;
            var disposed = SharedPlugin.Disposed;
            var first = LoadPlugin("ValnoNo.Tests.SharedPlugin");
            var second = LoadPlugin("ValnoNo.Tests.SharedPlugin");
            first.Call("$cb.0.sample.onPing.addListener", "[{\"$fn\":\"one\"}]");
            second.Call("$cb.0.sample.onPing.addListener", "[{\"$fn\":\"two\"}]");

            // The ping event reaches the listeners of both frames; the second frame's line is
            // taken from its own session.
            var output = first.Call("$cb.0.sample.ping", "[\"hello\"]").Concat(second.Take()).ToArray();

            // Both loads together create only one instance.
            Assert.Equal(created + 1, SharedPlugin.Created);
            Assert.Contains("callback one [\"hello\"]", output);
            Assert.Contains("callback two [\"hello\"]", output);
            first.Host.Release(first.Frame);
            // After the first frame is released the second still uses the plugin, so it is not
            // disposed yet.
            Assert.Equal(disposed, SharedPlugin.Disposed);
            second.Host.Release(second.Frame);
            Assert.Equal(disposed + 1, SharedPlugin.Disposed);
        }

        [Theory]
        [InlineData("/nonexistent/Missing.dll", "Missing.dll")]
        [InlineData("", "")]
        public void MissingAssemblyGivesErrorStatus(string file, string fileName)
        {
            var session = LoadPlugin("ValnoNo.Tests.Missing", file);

            var lines = session.Take();
            var result = Session.Json(lines.Single(l => l.StartsWith("callback cb ")), "callback cb ")[0];
            Assert.Equal("error", (string)result["status"]);
            Assert.False((bool)result["success"]);
            Assert.Equal("Failed to create plugin instance", (string)result["error"]);
            Assert.Null(result["sample"]);
            // A js line logging the failure names the file-name part of the path, which is empty
            // for the empty path.
            Assert.Contains(lines, l => l.StartsWith("js ") && l.Contains("Fail to load plugin [" + fileName + "]"));
        }

        [Theory]
        [InlineData("[\"hi\"]", "return \"text:hi\"")]                  // first overload that converts
        [InlineData("[5]", "return \"number:10\"")]                      // next overload, default filled in
        [InlineData("[5,3]", "return \"number:15\"")]
        [InlineData("[]", "exception Uncaught Error: Failed to execute describe on SamplePlugin with 0 arguments. details: arguments are not match ")]
        [InlineData("[[5]]", "exception Uncaught Error: Failed to execute describe on SamplePlugin with 1 arguments. details: arguments are not match ")]
        public void OverloadIsTheFirstThatTakesTheArguments(string args, string expected)
        {
            var session = LoadPlugin("ValnoNo.Tests.SamplePlugin");

            // Only the last output line is compared, since it holds the call's return value or
            // exception.
            Assert.Equal(expected, session.Call("$cb.0.sample.describe", args).Last());
        }

        [Theory]
        [InlineData("paint", "[\"green\",[\"Red\",\"2\"]]", "return \"Green+Red,Green\"")]  // names ignore case, array items take names and numbers
        [InlineData("paint", "[\"purple\",[]]", "return \"Unknown+\"")]                        // unknown name falls back to zero
        [InlineData("paint", "[1,[\"Green\"]]", "return \"Red+Green\"")]                       // number as enum
        [InlineData("sum", "[[1,2,3],4]", "return 10")]                                          // int widened to long
        [InlineData("greet", "[{\"Name\":\"bob\"}]", "return \"bob!\"")]                                // object deserialized into the class
        [InlineData("sum", "[5]", "exception Uncaught Error: Failed to execute sum on SamplePlugin with 1 arguments. details: arguments are not match ")]
        [InlineData("describe", "[{\"$fn\":\"f\"}]", "exception Uncaught Error: Failed to execute describe on SamplePlugin with 1 arguments. details: The function 'describe' expects argument 0 of type Int32, got 'null'. ")]
        public void ArgumentsAreConvertedToTheParameterTypes(string method, string args, string expected)
        {
            var session = LoadPlugin("ValnoNo.Tests.SamplePlugin");

            Assert.Equal(expected, session.Call("$cb.0.sample." + method, args).Last());
        }

        [Theory]
        [InlineData("later", "[\"abc\",{\"$fn\":\"f\"}]", "callback f [\"ABC\"]")]
        [InlineData("pair", "[{\"$fn\":\"f\"}]", "callback f [1,\"two\"]")]
        [InlineData("list", "[{\"$fn\":\"f\"}]", "callback f [1,2,3]")]
        [InlineData("recorder", "[{\"$fn\":\"f\"}]", "callback f [{\"onStateChanged\":{")]                // host-object proxy
        [InlineData("typed", "[{\"$fn\":\"f\"}]", "exception Uncaught Error: Failed to execute typed on SamplePlugin with 1 arguments. details: argument '0' error: unsupported .NET callback format")]
        [InlineData("fail", "[\"x\"]", "exception Uncaught Error: Failed to execute fail on SamplePlugin with 1 arguments. details: System.Reflection.TargetInvocationException")]
        public void CallbacksOfTheActionShapesAreCalledAndFailuresReported(string method, string args, string expected)
        {
            var session = LoadPlugin("ValnoNo.Tests.SamplePlugin");

            // StartsWith is used because the proxy and exception texts continue past the expected
            // part.
            Assert.Contains(session.Call("$cb.0.sample." + method, args), l => l.StartsWith(expected));
        }
    }
}
