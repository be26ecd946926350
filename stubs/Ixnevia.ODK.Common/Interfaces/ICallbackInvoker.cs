// Replacement of the client's IxneVia.BL.Interfaces library type ICallbackInvoker: what a dynamic
// API is given to run its callbacks on the page's thread (the client's own library, not in this
// repository).
using System;

namespace IxneVia.BL.Interfaces.ODKv2
{
    public interface ICallbackInvoker
    {
        void Invoke(Action<object> task, object args);
    }
}
