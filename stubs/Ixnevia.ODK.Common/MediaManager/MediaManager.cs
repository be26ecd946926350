// Replacement of the client's Ixnevia.ODK.Common library type MediaManager: the page's media
// dynamic API, ixnevia.media (the client's own library, not in this repository). It stands in for
// the client's media capture, a device: what the device reports reaches the renderer as
// MediaCallback messages from the browser process, and each live instance raises onMediaEvent with
// the message's arguments, on the page's thread through its invoker.
using System;
using System.Collections.Generic;
using System.Linq;
using IxneVia.BL.Interfaces.ODKv2;
using Ixnevia.ODK.Common.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xilium.CefGlue;

namespace Ixnevia.Ixnevia.ODK.Common
{
    [DynamicApi("ixnevia.media")]
    public class MediaManager
    {
        private static readonly List<WeakReference<MediaManager>> s_Instances = new List<WeakReference<MediaManager>>();
        private readonly ICallbackInvoker m_Invoker;

        /// <summary>
        /// initData is the API's settings as JSON text (from --ow-dynamic); the stand-in has no
        /// device to set up with them.
        /// </summary>
        public MediaManager(string initData, ICallbackInvoker invoker)
        {
            m_Invoker = invoker;
            lock (s_Instances)
            {
                s_Instances.Add(new WeakReference<MediaManager>(this));
            }
        }

        /// <summary>Raised with an array of the arguments of each MediaCallback message.</summary>
        public event Action<object> onMediaEvent;

        /// <summary>
        /// Hands the message's arguments to every live instance and returns how many there are.
        /// Strings carrying the protocol's prefixes are decoded: "S_" text, "O_" JSON.
        /// </summary>
        public static int OnMediaCallback(CefProcessMessage message)
        {
            JArray payload;
            using (var arguments = message.Arguments)
            {
                payload = ToJson(arguments);
            }

            List<MediaManager> live;
            lock (s_Instances)
            {
                s_Instances.RemoveAll(r => !r.TryGetTarget(out _));
                live = s_Instances.Select(r => r.TryGetTarget(out var m) ? m : null).Where(m => m != null).ToList();
            }
            foreach (var instance in live)
            {
                instance.m_Invoker.Invoke(instance.Raise, payload);
            }
            return live.Count;
        }

        private void Raise(object payload)
        {
            onMediaEvent?.Invoke(payload);
        }

        private static JArray ToJson(CefListValue list)
        {
            var array = new JArray();
            for (var i = 0; i < list.Count; i++)
            {
                using (var value = list.GetValue(i))
                {
                    array.Add(ToJson(value));
                }
            }
            return array;
        }

        private static JToken ToJson(CefValue value)
        {
            switch (value.GetValueType())
            {
                case CefValueType.Bool:
                    return value.GetBool();
                case CefValueType.Int:
                    return value.GetInt();
                case CefValueType.Double:
                    return value.GetDouble();
                case CefValueType.String:
                    return Decode(value.GetString());
                case CefValueType.List:
                    using (var list = value.GetList())
                    {
                        return ToJson(list);
                    }
                case CefValueType.Dictionary:
                    using (var dictionary = value.GetDictionary())
                    {
                        var obj = new JObject();
                        foreach (var key in dictionary.GetKeys())
                        {
                            using (var item = dictionary.GetValue(key))
                            {
                                obj[key] = ToJson(item);
                            }
                        }
                        return obj;
                    }
                default:
                    return JValue.CreateNull();
            }
        }

        private static JToken Decode(string text)
        {
            if (text == null)
            {
                return JValue.CreateNull();
            }
            if (text.StartsWith("S_", StringComparison.Ordinal))
            {
                return text.Substring(2);
            }
            if (text.StartsWith("O_", StringComparison.Ordinal))
            {
                try
                {
                    return JToken.Parse(text.Substring(2));
                }
                catch (JsonException)
                {
                    return text;
                }
            }
            return text;
        }
    }
}
