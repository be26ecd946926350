// Replacement of the client's Ixnevia.Cef.Common library type BrowserMessage: the names of the
// process messages the browser process sends to a renderer (the client's own library, not in
// this repository).
namespace Ixnevia.Cef.Common.Protocol
{
    public enum BrowserMessage
    {
        ExecuteJavascript,
        InvokeEvent,
        AsyncInvokeFunction,
        SetCustomMethod,
        InitializeNewWindow,
        NewBrowserTab,
        GetExtraObjectCallback,
        RemoveFunctionCallback,
        GetCurrentUser,
        XForwardResult,
        SetSettings,
        MediaCallback,
        SetWindowContentScript,
        SetMatchesContentScript,
        UpdateHostedAppPermission,
        UpdateExtensionMediaFolder
    }
}
