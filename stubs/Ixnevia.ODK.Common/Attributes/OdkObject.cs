// Replacement of the client's attribute OdkObject: marks an interface whose instances live in the
// browser process and are proxied to the page under a namespace and object name (the client's own
// library, not in this repository). It sits in IxneVia.Client because that is the namespace that
// its caller, src/CefFunc.cs, imports.
using System;

namespace IxneVia.Client
{
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
    public sealed class OdkObject : Attribute
    {
        public OdkObject(string odkNamespace, string odkObjectName)
        {
            OdkNamespace = odkNamespace;
            OdkObjectName = odkObjectName;
        }

        public string OdkNamespace { get; }

        public string OdkObjectName { get; }
    }
}
