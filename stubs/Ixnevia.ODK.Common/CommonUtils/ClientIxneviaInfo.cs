// Replacement of the client's CommonUtils library type ClientIxneviaInfo: what the client knows
// about its installation and user (the client's own library, not in this repository). The
// developer channel comes from the environment variable IXNEVIA_DEVELOPER_CHANNEL and the last
// known user name from IXNEVIA_USERNAME.
using System;

namespace IxneVia.Client.CommonUtils
{
    public class ClientIxneviaInfo
    {
        public const string kDeveloperChannelVariable = "IXNEVIA_DEVELOPER_CHANNEL";
        public const string kUsernameVariable = "IXNEVIA_USERNAME";

        /// <summary>The information of the running session, read when asked.</summary>
        public static ClientIxneviaInfo CurrentSession => new ClientIxneviaInfo();

        public bool IsDeveloperChannel => Settings.IsOn(kDeveloperChannelVariable);

        public string LastKnownUsername => Environment.GetEnvironmentVariable(kUsernameVariable) ?? string.Empty;
    }
}
