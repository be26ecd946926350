// Replacement of the client's CommonUtils library type ILogger: the logger interface its helpers
// hand out (the client's own library, not in this repository).
using System;

namespace IxneVia.Client.CommonUtils.Logging
{
    public interface ILogger
    {
        void LogError(string message);

        void LogErrorEx(string message, Exception exception);
    }
}
