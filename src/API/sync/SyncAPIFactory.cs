/*
 * Maps a namespace string to a creator that injects a synchronous API into a V8 object; only the
 * IO plugin creator is registered. OnAPICreated injects into the given root only when the
 * namespace is known, and context release is passed on to every registered creator.
 */
using CEFBrowserProcess.API.sync.io;
using System.Collections.Generic;
using Xilium.CefGlue;

namespace CEFBrowserProcess.API.sync
{
    public sealed class SyncAPIFactory
    {
        private static Dictionary<string, ISyncAPICreator> _syncAPIs = new Dictionary<string, ISyncAPICreator>();

        static SyncAPIFactory()
        {
            AddAPI(new IOPluginAPICreator());
        }

        private static void AddAPI(ISyncAPICreator apiCreator)
        {
            // Dictionary.Add throws on a duplicate key, so two creators cannot register the same
            // namespace.
            _syncAPIs.Add(apiCreator.Namespace, apiCreator);
        }

        public static void OnAPICreated(string namesapce, CefV8Value root)
        {
            // Unknown namespaces are skipped without error and nothing is injected.
            if (!_syncAPIs.TryGetValue(namesapce, out var creator))
            {
                return;
            }

            creator.InjectAPI(root);
        }

        public static void OnContextReleased(CefV8Context context, CefFrame frame)
        {
            foreach (var creator in _syncAPIs.Values)
            {
                creator?.OnContextReleased(context, frame);
            }
        }
    }
}
