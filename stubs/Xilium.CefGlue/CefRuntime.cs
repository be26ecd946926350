// Part of the stand-in for the Chromium Embedded Framework (CEF, a whole browser engine that can't
// be had here). This file holds the runtime: process start (the renderer runs the host session),
// the renderer thread's task queue, URL and JSON parsing, tasks and the runtime's enums.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Xilium.CefGlue
{
    public enum CefThreadId
    {
        UI,
        FileBackground,
        FileUserVisible,
        FileUserBlocking,
        ProcessLauncher,
        IO,
        Renderer,
    }

    [Flags]
    public enum CefJsonParserOptions
    {
        Rfc = 0,
        AllowTrailingCommas = 1 << 0,
    }

    public sealed class CefRuntimeException : Exception
    {
        public CefRuntimeException(string message) : base(message)
        {
        }
    }

    /// <summary>Work for a CEF thread; Execute runs on that thread.</summary>
    public abstract class CefTask
    {
        protected internal abstract void Execute();

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public sealed class CefUrlParts
    {
        public string Spec { get; internal set; }

        public string Scheme { get; internal set; }

        public string Host { get; internal set; }

        public string Port { get; internal set; }

        public string Path { get; internal set; }

        public string Query { get; internal set; }
    }

    public static class CefRuntime
    {
        private static readonly Queue<CefTask> s_rendererTasks = new Queue<CefTask>();

        /// <summary>The thread that runs the host session.</summary>
        internal static Thread RendererThread;

        /// <summary>Nothing to load: the stand-in is managed code.</summary>
        public static void Load()
        {
        }

        /// <summary>
        /// Runs a subprocess: -1 without --type (the browser process), the host session for a
        /// renderer, and for other types waits until standard input closes; then 0.
        /// </summary>
        public static int ExecuteProcess(CefMainArgs args, CefApp application, IntPtr windowsSandboxInfo)
        {
            var commandLine = new CefCommandLine(new[] { Environment.GetCommandLineArgs()[0] }.Concat(args.Args));
            if (!commandLine.HasSwitch("type"))
            {
                return -1;
            }
            var processType = commandLine.GetSwitchValue("type");
            application?.OnBeforeCommandLineProcessing(processType, commandLine);
            if (processType == "renderer")
            {
                return new CefHostSession(application?.GetRenderProcessHandler(), Console.Out).Run(Console.In);
            }
            while (Console.In.ReadLine() != null)
            {
            }
            return 0;
        }

        /// <summary>Ends the renderer's message loop: tasks not yet run are dropped.</summary>
        public static void Shutdown(bool force)
        {
            lock (s_rendererTasks)
            {
                s_rendererTasks.Clear();
            }
        }

        /// <summary>Queues the task for the renderer thread, the only CEF thread of a renderer process.</summary>
        public static bool PostTask(CefThreadId threadId, CefTask task)
        {
            if (threadId != CefThreadId.Renderer || task == null)
            {
                return false;
            }
            lock (s_rendererTasks)
            {
                s_rendererTasks.Enqueue(task);
                Monitor.PulseAll(s_rendererTasks);
            }
            return true;
        }

        public static bool CurrentlyOn(CefThreadId threadId) => threadId == CefThreadId.Renderer && Thread.CurrentThread == RendererThread;

        /// <summary>Runs the queued renderer tasks, including those they post, until the queue is empty.</summary>
        internal static void RunRendererTasks()
        {
            while (true)
            {
                CefTask task;
                lock (s_rendererTasks)
                {
                    if (s_rendererTasks.Count == 0)
                    {
                        return;
                    }
                    task = s_rendererTasks.Dequeue();
                }
                task.Execute();
            }
        }

        /// <summary>Waits up to the given time for a renderer task; true when one is queued.</summary>
        internal static bool WaitForRendererTask(int milliseconds)
        {
            lock (s_rendererTasks)
            {
                if (s_rendererTasks.Count == 0 && milliseconds > 0)
                {
                    Monitor.Wait(s_rendererTasks, milliseconds);
                }
                return s_rendererTasks.Count > 0;
            }
        }

        /// <summary>Splits an absolute URL; false (parts null) when it has no scheme or can't be parsed.</summary>
        public static bool ParseUrl(string url, out CefUrlParts parts)
        {
            parts = null;
            if (url == null || !Regex.IsMatch(url, "^[A-Za-z][A-Za-z0-9+.-]*:") || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return false;
            }
            parts = new CefUrlParts
            {
                Spec = uri.AbsoluteUri,
                Scheme = uri.Scheme,
                Host = uri.Host,
                Port = uri.IsDefaultPort || uri.Port < 0 ? "" : uri.Port.ToString(),
                Path = uri.AbsolutePath,
                Query = uri.Query.TrimStart('?'),
            };
            return true;
        }

        /// <summary>Parses JSON into a value (whole numbers in int range as Int); null when it isn't JSON.</summary>
        public static CefValue ParseJson(string value, CefJsonParserOptions options)
        {
            try
            {
                return new CefValue(CefData.FromJson(CefData.Parse(value)));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
