using System.Reflection;
using System.Runtime.CompilerServices;
[assembly: IgnoresAccessChecksTo("LethalLevelLoader")]
[assembly: AssemblyCompany("GiantsDeep")]
[assembly: AssemblyConfiguration("Debug")]
[assembly: AssemblyDescription("Giant's Deep")]
[assembly: AssemblyFileVersion("0.3.50.0")]
[assembly: AssemblyInformationalVersion("0.3.50")]
[assembly: AssemblyProduct("GiantsDeep")]
[assembly: AssemblyTitle("GiantsDeep")]
[assembly: AssemblyVersion("0.3.50.0")]
