using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("HostService")]
[assembly: AssemblyDescription("Records video and audio from capture devices into rotating files.")]
[assembly: AssemblyProduct("HostService")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]

// log4net reads its settings from the log4net section of HostService.exe.config.
[assembly: log4net.Config.XmlConfigurator(Watch = true)]
