// Part of the stand-in for the Chromium Embedded Framework (CEF, a whole browser engine that can't
// be had here). This file holds the browsers and frames of the renderer: CefBrowser and CefFrame
// handles over the objects that the host session (CefHostSession) creates.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Xilium.CefGlue
{
    internal sealed class BrowserData
    {
        public readonly int Id;
        public readonly CefHostSession Session;
        public readonly List<FrameData> Frames = new List<FrameData>();
        public FrameData Main;

        public BrowserData(int id, CefHostSession session)
        {
            Id = id;
            Session = session;
        }
    }

    internal sealed class FrameData
    {
        public readonly string Id;
        public readonly BrowserData Browser;
        public string Url = "";
        public string Name = "";
        public bool IsMain;
        public V8ContextData Context;

        public FrameData(string id, BrowserData browser)
        {
            Id = id;
            Browser = browser;
        }
    }

    /// <summary>A handle to a browser; Dispose ends the handle only.</summary>
    public sealed class CefBrowser : IDisposable
    {
        internal readonly BrowserData m_data;

        internal CefBrowser(BrowserData data)
        {
            m_data = data;
        }

        public int Identifier => m_data.Id;

        public CefFrame GetMainFrame() => CefFrame.Wrap(m_data.Main);

        public CefFrame GetFrameByName(string name) => CefFrame.Wrap(m_data.Frames.FirstOrDefault(f => f.Name == name));

        public bool IsSame(CefBrowser that) => that != null && that.m_data == m_data;

        public void Dispose()
        {
        }
    }

    /// <summary>A handle to a frame; Dispose ends the handle only.</summary>
    public sealed class CefFrame : IDisposable
    {
        internal readonly FrameData m_data;

        internal CefFrame(FrameData data)
        {
            m_data = data;
        }

        internal static CefFrame Wrap(FrameData data) => data == null ? null : new CefFrame(data);

        public string Identifier => m_data.Id;

        public string Url => m_data.Url;

        public string Name => m_data.Name;

        public bool IsMain => m_data.IsMain;

        /// <summary>A new handle to the frame's page context, or null when it has none.</summary>
        public CefV8Context V8Context => m_data.Context != null && m_data.Context.Live ? new CefV8Context(m_data.Context) : null;

        /// <summary>Runs code in the page: the session prints it. Only works on the renderer thread.</summary>
        public void ExecuteJavaScript(string code, string url, int line)
        {
            if (m_data.Browser.Session.OnRendererThread(nameof(ExecuteJavaScript)))
            {
                m_data.Browser.Session.Print("js " + m_data.Id + " " + JsonConvert.ToString(code ?? ""));
            }
        }

        /// <summary>Sends a message to the browser process: the session prints it. Only works on the renderer thread.</summary>
        public void SendProcessMessage(CefProcessId target, CefProcessMessage message)
        {
            if (target == CefProcessId.Browser && message != null && m_data.Browser.Session.OnRendererThread(nameof(SendProcessMessage)))
            {
                using (var arguments = message.Arguments)
                {
                    m_data.Browser.Session.Print("send " + message.Name + " " + CefData.ToJson(arguments.m_items).ToString(Formatting.None));
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
