using System;

namespace Ixnevia.Client
{
    class VersionNumber
    {
        public const string VERSION_MAJ = "0";
        public const string VERSION_MIN = "300";
        public const string VERSION_REL = "0";
        public const string VERSION_BLD = "11";
        public const string VERSION_NUMBER = VERSION_MAJ + "." + VERSION_MIN + "." + VERSION_REL + "." + VERSION_BLD;
        /// <summary>
        /// Three-part form without the build part.
        /// </summary>
        public const string VERSION_NUMBER_SHORT = VERSION_MAJ + "." + VERSION_MIN + "." + VERSION_REL;
        public const string COMPANY_NAME = "Ixnevia LTD";
        public const string COPYRIGHT = "Copyright Ixnevia © 2026";
        public const string PRODUCT_NAME = "Ixnevia";
        public const string ASSEMBLY_CONFIGURATION = "Release";
        public static readonly Version Version = new Version(VERSION_NUMBER);
    }

}
