using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Ixnevia.Client;

[assembly: AssemblyTitle("ValnoNo")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration(VersionNumber.ASSEMBLY_CONFIGURATION)]
[assembly: AssemblyCompany(VersionNumber.COMPANY_NAME)]
[assembly: AssemblyProduct(VersionNumber.PRODUCT_NAME)]
[assembly: AssemblyCopyright(VersionNumber.COPYRIGHT)]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion(VersionNumber.VERSION_NUMBER)]
[assembly: AssemblyFileVersion(VersionNumber.VERSION_NUMBER)]
[assembly: InternalsVisibleTo("ValnoNo.Tests")]
