// Part of the stand-in for the Chromium Embedded Framework (CEF, a whole browser engine that can't
// be had here). This file holds what a subprocess gives CEF: the application (CefApp), its render
// process handler, the main arguments and the command line.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xilium.CefGlue
{
    public abstract class CefApp
    {
        /// <summary>Lets the application change the command line; processType is empty in the browser process.</summary>
        protected internal virtual void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine)
        {
        }

        protected internal virtual CefRenderProcessHandler GetRenderProcessHandler() => null;
    }

    /// <summary>The renderer's events, called on the renderer thread.</summary>
    public abstract class CefRenderProcessHandler
    {
        protected internal virtual void OnWebKitInitialized()
        {
        }

        protected internal virtual void OnBrowserCreated(CefBrowser browser, CefDictionaryValue extraInfo)
        {
        }

        protected internal virtual void OnBrowserDestroyed(CefBrowser browser)
        {
        }

        protected internal virtual void OnContextCreated(CefBrowser browser, CefFrame frame, CefV8Context context)
        {
        }

        protected internal virtual void OnContextReleased(CefBrowser browser, CefFrame frame, CefV8Context context)
        {
        }

        protected internal virtual void OnUncaughtException(CefBrowser browser, CefFrame frame, CefV8Context context, CefV8Exception exception, CefV8StackTrace stackTrace)
        {
        }

        protected internal virtual bool OnProcessMessageReceived(CefBrowser browser, CefFrame frame, CefProcessId sourceProcess, CefProcessMessage message) => false;
    }

    public sealed class CefMainArgs
    {
        public CefMainArgs(string[] args)
        {
            Args = args ?? new string[0];
        }

        public string[] Args { get; }
    }

    /// <summary>A Chromium command line: the program, then switches (--name or --name=value) and arguments.</summary>
    public sealed class CefCommandLine
    {
        private readonly List<string> m_argv;

        internal CefCommandLine(IEnumerable<string> argv)
        {
            m_argv = argv.ToList();
        }

        public void AppendSwitch(string name) => m_argv.Add("--" + name);

        public void AppendSwitch(string name, string value) => m_argv.Add("--" + name + "=" + value);

        internal bool HasSwitch(string name) => Switches(name).Any();

        /// <summary>The value of the last occurrence of the switch; empty when it has none or is missing.</summary>
        internal string GetSwitchValue(string name) => Switches(name).LastOrDefault() ?? "";

        /// <summary>What is not a switch, and everything after a lone "--".</summary>
        public string[] GetArguments()
        {
            var end = m_argv.IndexOf("--", 1);
            var before = end < 0 ? m_argv.Skip(1) : m_argv.Skip(1).Take(end - 1);
            return before.Where(a => !a.StartsWith("-")).Concat(end < 0 ? new string[0] : m_argv.Skip(end + 1)).ToArray();
        }

        private IEnumerable<string> Switches(string name)
        {
            foreach (var arg in m_argv.Skip(1).TakeWhile(a => a != "--"))
            {
                var text = arg.StartsWith("--") ? arg.Substring(2) : arg.StartsWith("-") ? arg.Substring(1) : null;
                var split = text?.IndexOf('=') ?? -1;
                if (text != null && (split < 0 ? text : text.Substring(0, split)) == name)
                {
                    yield return split < 0 ? "" : text.Substring(split + 1);
                }
            }
        }
    }
}
