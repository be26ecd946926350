// Replacement of the client's API library type IxneviaAPI: the client's service calls (the
// client's own library, not in this repository). Tracking is a plain stand-in of the tracking
// service: each event is written to the shared log instead of being sent.
using IxneVia.Client.CommonUtils.IxneviaAPI.Enums;
using IxneVia.Client.CommonUtils.Logging;

namespace IxneVia.Client.API
{
    public static class IxneviaAPI
    {
        public static class Tracking
        {
            /// <summary>Writes "tracking &lt;event&gt;: &lt;data&gt;" to the shared log.</summary>
            public static void InsertStats(eIxneviaTracking trackingEvent, string data)
            {
                LogHelper.Current.LogInfo($"tracking {trackingEvent}: {data}");
            }
        }
    }
}
