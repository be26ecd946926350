// Part of the stand-in for the Chromium Embedded Framework (CEF, a whole browser engine that can't
// be had here). This file holds the page contexts (a global object each, entered per thread), their
// task runner, and the exception and stack trace that a page script error carries.
using System;
using System.Collections.Generic;

namespace Xilium.CefGlue
{
    /// <summary>One page context: its global object and frame; Live until it is released.</summary>
    internal sealed class V8ContextData
    {
        [ThreadStatic]
        private static List<V8ContextData> t_entered;

        public readonly FrameData Frame;
        public readonly V8Data Global;
        public readonly Dictionary<string, V8Data> PageFunctions = new Dictionary<string, V8Data>();
        // What page script keeps in its own variables: "$name" in a session path.
        public readonly Dictionary<string, V8Data> PageVariables = new Dictionary<string, V8Data>();
        public bool Live = true;

        public V8ContextData(FrameData frame)
        {
            Frame = frame;
            Global = new V8Data(V8Kind.Object, null, this);
            // Chromium pages have a chrome object.
            Global.Put("chrome", new V8Property { Value = new V8Data(V8Kind.Object, null, this) });
        }

        public static V8ContextData Current => t_entered != null && t_entered.Count > 0 ? t_entered[t_entered.Count - 1] : null;

        public static void Enter(V8ContextData context) => (t_entered ?? (t_entered = new List<V8ContextData>())).Add(context);

        public static bool Exit(V8ContextData context)
        {
            var index = t_entered?.LastIndexOf(context) ?? -1;
            if (index >= 0)
            {
                t_entered.RemoveAt(index);
            }
            return index >= 0;
        }
    }

    /// <summary>A handle to a page context.</summary>
    public sealed class CefV8Context : IDisposable
    {
        internal readonly V8ContextData m_data;

        internal CefV8Context(V8ContextData data)
        {
            m_data = data;
        }

        /// <summary>A new handle to the context entered last on this thread, or null.</summary>
        public static CefV8Context GetCurrentContext()
        {
            var current = V8ContextData.Current;
            return current == null ? null : new CefV8Context(current);
        }

        public bool IsValid => m_data.Live && CefRuntime.CurrentlyOn(CefThreadId.Renderer);

        public bool Enter()
        {
            if (!IsValid)
            {
                return false;
            }
            V8ContextData.Enter(m_data);
            return true;
        }

        public bool Exit() => V8ContextData.Exit(m_data);

        public CefV8Value GetGlobal() => IsValid ? new CefV8Value(m_data.Global) : null;

        public CefFrame GetFrame() => IsValid ? new CefFrame(m_data.Frame) : null;

        public CefTaskRunner GetTaskRunner() => new CefTaskRunner();

        public bool IsSame(CefV8Context that) => that != null && that.m_data == m_data;

        public void Dispose()
        {
        }
    }

    /// <summary>Posts tasks to the renderer thread, the thread of the page contexts.</summary>
    public sealed class CefTaskRunner : IDisposable
    {
        internal CefTaskRunner()
        {
        }

        public bool BelongsToCurrentThread => CefRuntime.CurrentlyOn(CefThreadId.Renderer);

        public bool PostTask(CefTask task) => CefRuntime.PostTask(CefThreadId.Renderer, task);

        public void Dispose()
        {
        }
    }

    /// <summary>A page script exception, with the text V8 gives it.</summary>
    public sealed class CefV8Exception : IDisposable
    {
        internal CefV8Exception(string message, string scriptResourceName, int lineNumber)
        {
            Message = message;
            ScriptResourceName = scriptResourceName;
            LineNumber = lineNumber;
        }

        internal static CefV8Exception Thrown(string text) => new CefV8Exception("Uncaught Error: " + text, "", 0);

        public string Message { get; }

        public string ScriptResourceName { get; }

        public int LineNumber { get; }

        public void Dispose()
        {
        }
    }

    public sealed class CefV8StackTrace : IDisposable
    {
        private readonly CefV8StackFrame[] m_frames;

        internal CefV8StackTrace(params CefV8StackFrame[] frames)
        {
            m_frames = frames;
        }

        public int FrameCount => m_frames.Length;

        public CefV8StackFrame GetFrame(int index) => index >= 0 && index < m_frames.Length ? m_frames[index] : null;

        public void Dispose()
        {
        }
    }

    public sealed class CefV8StackFrame
    {
        internal CefV8StackFrame(string functionName, string scriptName)
        {
            FunctionName = functionName;
            ScriptName = scriptName;
        }

        public string FunctionName { get; }

        public string ScriptName { get; }
    }
}
