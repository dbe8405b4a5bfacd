using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;

[assembly: AssemblyProduct("Plastic SCM")]
[assembly: AssemblyCopyright("Copyright © Example Software. 2025")]
[assembly: AssemblyCompany("Example Software")]
[assembly: AssemblyVersion("11.0.16.10512")]
[assembly: AssemblyFileVersion("11.0.16.10512")]
#if SCM_PATENT_PENDING
[assembly: AssemblyInformationalVersion("11.0.16.10512@12-01-2025 16:46:32@SCM_PATENT_PENDING")]
#else
[assembly: AssemblyInformationalVersion("11.0.16.10512@12-01-2025 16:46:32")]
#endif
[assembly: AssemblyConfiguration("EXTERNAL")]
[assembly: AssemblyTitle("ClientCore: Client source code")]
