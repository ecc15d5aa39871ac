using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("IPCServiceLibrary")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Milavo Technologies")]
[assembly: AssemblyProduct("IPCServiceLibrary")]
[assembly: AssemblyCopyright("Copyright (C) 2015")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

[assembly: AssemblyVersion("1.1.3.0")]

[assembly: ComVisible(false)]

[assembly: NeutralResourcesLanguageAttribute("en")]
