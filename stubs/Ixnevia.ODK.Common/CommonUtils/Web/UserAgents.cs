// Replacement of the client's CommonUtils library type UserAgents: the User-Agent the client sends
// (the client's own library, not in this repository), made from the running program's name and
// version and the system's.
using System;
using System.Reflection;

namespace IxneVia.Client.CommonUtils.Web
{
    public static class UserAgents
    {
        public static string IxneviaClientUserAgent
        {
            get
            {
                var program = (Assembly.GetEntryAssembly() ?? typeof(UserAgents).Assembly).GetName();
                return $"Ixnevia/{program.Version} ({program.Name}; {Environment.OSVersion.VersionString})";
            }
        }
    }
}
