// Replacement of the client's IxneVia.BL.Interfaces library type Permissions: the permission flags
// that an app's browser holds and an API member demands (the client's own library, not in this
// repository).
using System;

namespace IxneVia.BL.Interfaces.ODKv2
{
    [Flags]
    public enum Permissions
    {
        None = 0,
        Io = 1,
        EnforceOnProductionEnv = 2
    }
}
