/*
 * Entry point for both service and console use. With no argument it calls Run, which uses whether
 * a console can be allocated to decide whether HostService runs as a service or in the console.
 * With an argument it registers a console control handler and dispatches on the option letter:
 * install, uninstall, console run, interactive single recording, device listing or help. The
 * console run keeps its HostService in RecService so the control handler can stop its workers when
 * the window closes or Ctrl+C is pressed. The setup and listing paths call CapturingProcessor
 * directly and read no configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Collections;
using System.Reflection;
using DxDvrCapture;
using System.IO;
using System.Runtime.InteropServices;
using log4net;

namespace HostService
{
    /// <summary>
    /// The numbers Windows passes to the console control handler. ConsoleEventCallback receives one
    /// but treats every type the same.
    /// </summary>
    internal enum CtrlType
    {
        CTRL_C_EVENT = 0,
        CTRL_BREAK_EVENT = 1,
        CTRL_CLOSE_EVENT = 2,
        CTRL_LOGOFF_EVENT = 5,
        CTRL_SHUTDOWN_EVENT = 6
    }

    class Program
    {
        //Log to dedicated file also
        public static readonly ILog LogManual = LogManager.GetLogger("Logger");

        #region Allocated console methods
        [DllImport("kernel32")]
        static extern bool AllocConsole();

        [DllImport("kernel32")]
        static extern bool FreeConsole();
        #endregion

        #region Catching console close event

        // A delegate type to be used as the handler routine 
        // for SetConsoleCtrlHandler.
        private delegate bool ConsoleEventDelegate(CtrlType eventType);

        private static ConsoleEventDelegate handler;   // Keeps it from getting garbage collected
        // Pinvoke
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetConsoleCtrlHandler(ConsoleEventDelegate callback, bool add);
        #endregion

        /// <summary>
        /// Set only by the console branch of Run. It stays null for the service branch and for
        /// every option other than r, so the control handler then has nothing to stop.
        /// </summary>
        static HostService RecService { get; set; }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // Runs before the argument checks, so the version line prints for every option.
            ShowAppInfo(args);

            // With no argument, Run(false) starts either the service or the console host. The
            // check below then ends Main once Run returns.
            if (args == null || args.Length == 0)
            { 
                Run(false);
            }

            if (args.Length <= 0) { return; }

            // An empty first argument, as from "", does nothing beyond ShowAppInfo's output.
            if (string.IsNullOrEmpty(args[0]) || args[0].Length <= 0) { return; }

            //Some boilerplate to react to close window event, CTRL-C, kill, etc
            handler = new ConsoleEventDelegate(ConsoleEventCallback);
            // Registered for every option, though only a console run started through Run has a
            // RecService for the callback to stop.
            SetConsoleCtrlHandler(handler, true);

            // The option letter is the second character of the trimmed argument, and the first
            // character is not checked, so "/r" and "-r" both pick 'r'. Letters are case
            // sensitive, and an unknown letter, or an argument too short to hold one, falls through
            // to the device listing.
            switch (args[0].Trim().PadRight(2)[1])
            {
                case 'i':
                    Console.WriteLine("Installing service");
                    // TransactedInstaller rolls back every installer it holds if any one fails, so
                    // a partly done install does not remain.
                    using (var ti = new TransactedInstaller())
                    {
                        var si = new HostServiceInstaller();
                        ti.Installers.Add(si);
                        // The /assemblypath value tells the service installer which executable the
                        // installed service runs; here it is this assembly's own file.
                        String path = String.Format("/assemblypath={0}", Assembly.GetExecutingAssembly().Location);
                        String[] cmdline = { path };
                        // The installer log goes to DynamicServiceInstall.log relative to the
                        // current directory. Exceptions from Install or Uninstall are not caught
                        // and end Main.
                        var context = new InstallContext("DynamicServiceInstall.log", cmdline);
                        ti.Context = context;
                        // The empty Hashtable is the saved state that the install steps fill in;
                        // uninstall below receives null instead.
                        ti.Install(new Hashtable());
                    }
                    Console.WriteLine("Service installed");
                    break;
                case 'u':
                    Console.WriteLine("Uninstalling service");
                    using (var ti = new TransactedInstaller())
                    {
                        var si = new HostServiceInstaller();
                        ti.Installers.Add(si);
                        String path = String.Format("/assemblypath={0}", Assembly.GetExecutingAssembly().Location);
                        String[] cmdline = { path };
                        var context = new InstallContext("DynamicServiceInstall.log", cmdline);
                        ti.Context = context;
                        ti.Uninstall(null);
                    }
                    Console.WriteLine("Service uninstalled");
                    break;
                case 'r':
                    // Run(true) passes "true" to OnStart, which then reads Devices. ConsoleStart
                    // also gets StreamDevices.Settings here, so the cameras are the same as
                    // without the flag. The only difference is the failure path, which exits with
                    // code 10 instead of rethrowing.
                    Run(true);
                    break;
                case 's':
                    SetupAndRun();
                    break;
                case 'd':
                    GetListOfDevices();
                    break;
                case '?':
                    Console.WriteLine("Command line options:");
                    Console.WriteLine("    HostService /? - show this screen.");
                    Console.WriteLine("    HostService /d - show installed and available streaming devices.");
                    Console.WriteLine("    HostService /i - install windows service.");
                    Console.WriteLine("    HostService /u - uninstall windows service.");
                    Console.WriteLine("    HostService /r - run service as console application with immediate start of service entries");
                    Console.WriteLine("    HostService /s - setup camera settings and start capturing");
                    Console.WriteLine("    HostService without parameters -  show installed and available streaming devices.");
                    break;
                default:
                    GetListOfDevices();
                    break;
            }
        }

        /// <summary>
        /// Windows calls this on a thread of its own. Returning true marks the event handled; for
        /// Ctrl+C and Ctrl+Break that keeps the process alive, so the console run stays in its wait
        /// on input after its workers are stopped. For a window close, Windows ends the process
        /// after the handler returns.
        /// </summary>
        static bool ConsoleEventCallback(CtrlType eventType)
        {
            StopCapturing();
            return true;            
        }

        /// <summary>
        /// An error from stopping is printed, and then this thread waits on console input.
        /// </summary>
        static void StopCapturing()
        {
            try
            {
                if (RecService != null)
                {
                    RecService.ConsoleStop();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Console.Read();
            }
        }

        static void Run(bool isImmediateStart)
        {
            // AllocConsole returns false when the process already has a console, as when started
            // from a command prompt, so that case hosts HostService in this console. A successful
            // call means no console was attached, as under the service control manager, and the
            // new console is freed at once.
            if (!AllocConsole())
            {
                var devices = StreamDevices.Settings.Cameras;
                Console.WriteLine("Running as console" + (isImmediateStart ? ": immediate single time start." : string.Empty));
                // Run as console application
                RecService = new HostService();
                // Settings is passed even when isImmediateStart is false, where OnStart ignores it
                // and reads StreamDevices.Settings itself.
                RecService.ConsoleStart(isImmediateStart, StreamDevices.Settings);
                Console.WriteLine();
                Console.WriteLine("Service initialized and running - press any key to stop.");
                Console.Read();
                RecService.ConsoleStop();
            }
            else
            {
                FreeConsole();
                Console.WriteLine("Running as service");
                // Run as service
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                    new HostService()
                };
                // ServiceBase.Run blocks until the service control manager stops the service.
                ServiceBase.Run(ServicesToRun);
            }
        }

        static void SetupAndRun()
        {
            try
            {
                // The chosen video device number is checked below against this list's count. It
                // later goes both to GetStreamFormats and to the CapturingProcessor constructor.
                var devList = CapturingProcessor.GetListOfDevices();
                int nVideoDeviceIndex = -1;
                int nAudioDeviceIndex = -1;
                String videoCompressor = String.Empty;
                String audioCompressor = String.Empty;
                int nVideoCompressorIndex = -1;
                int nAudioCompressorIndex = -1;
                int nStreamFormatIndex = -1;
                String strStreamFormat = String.Empty;
                String strUserInput = String.Empty;

                Console.WriteLine();
                Console.WriteLine("Installed video devices: ");
                Console.WriteLine();
                foreach (var deviceRecord in devList.VideoDevices)
                {
                    Console.WriteLine($"    Index: {deviceRecord.Key}, Name: {deviceRecord.Value}");
                }
                while (true)
                {
                    Console.WriteLine();
                    Console.Write("Select video device: ");
                    strUserInput = Console.ReadLine();
                    // A number is accepted when it lies from 0 to one less than the number of
                    // listed devices. With three devices, 0, 1 and 2 end the loop, while 3, -1 or
                    // text repeats the prompt.
                    if (int.TryParse(strUserInput, out nVideoDeviceIndex))
                    {
                        if (nVideoDeviceIndex >= 0 && nVideoDeviceIndex < devList.VideoDevices.Count)
                        { break; }
                        else
                        {
                            Console.WriteLine();
                            Console.WriteLine("Selected video devices is incorrect. Please try again.");
                        }
                    }
                    else
                    {
                        Console.WriteLine();
                        Console.WriteLine("Selected video devices is incorrect. Please try again.");
                    }
                }

                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine("Installed audio devices: ");
                Console.WriteLine();
                foreach (var deviceRecord in devList.AudioDevices)
                {
                    Console.WriteLine($"    Index: {deviceRecord.Key}, Name: {deviceRecord.Value}");
                }
                while (true)
                {
                    Console.WriteLine();
                    Console.Write("Select audio device: ");
                    strUserInput = Console.ReadLine();
                    // Same rule as for video, counted against the audio list.
                    if (int.TryParse(strUserInput, out nAudioDeviceIndex))
                    {
                        if (nAudioDeviceIndex >= 0 && nAudioDeviceIndex < devList.AudioDevices.Count)
                        { break; }
                        else
                        {
                            Console.WriteLine();
                            Console.WriteLine("Selected audio devices is incorrect. Please try again.");
                        }
                    }
                    else
                    {
                        Console.WriteLine();
                        Console.WriteLine("Selected audio devices is incorrect. Please try again.");
                    }
                }

                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine("Available video compressors: ");
                Console.WriteLine();
                foreach (var compressor in devList.VideoCompressors)
                {
                    Console.WriteLine($"    Index: {compressor.Key}, Name: {compressor.Value}");
                }
                Console.WriteLine();
                Console.Write("Select video compressor (press '-' to avoid video compressing): ");

                strUserInput = Console.ReadLine();
                // Any input that is not a number, such as the '-' the prompt suggests, leaves
                // videoCompressor as String.Empty. So does a number that matches no listed key.
                if (int.TryParse(strUserInput, out nVideoCompressorIndex))
                {
                    // Unlike the device prompts, the compressor number is matched against the
                    // listed keys, not against a count.
                    foreach (var compressor in devList.VideoCompressors)
                    {
                        if (compressor.Key == nVideoCompressorIndex)
                        { videoCompressor = compressor.Value; break; }
                    }
                }

                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine("Available audio compressors: ");
                Console.WriteLine();
                foreach (var compressor in devList.AudioCompressors)
                {
                    Console.WriteLine($"    Index: {compressor.Key}, Name: {compressor.Value}");
                }
                Console.WriteLine();
                Console.Write("Select audio compressor (press '-' to avoid audio compressing): ");

                strUserInput = Console.ReadLine();
                // Same handling as for the video compressor.
                if (int.TryParse(strUserInput, out nAudioCompressorIndex))
                {
                    foreach (var compressor in devList.AudioCompressors)
                    {
                        if (compressor.Key == nAudioCompressorIndex)
                        { audioCompressor = compressor.Value; break; }
                    }
                }

                // The folder is fixed on this path and does not come from the configuration.
                // CreateDirectory also creates any missing parent folders.
                var folderName = @"C:\DxDvrCaptureRec";
                if (!Directory.Exists(folderName))
                { Directory.CreateDirectory(folderName); }
                // Follows the same shape as the CameraElement defaults. MMM uses the current
                // culture, so the month part depends on the machine's locale.
                var fileName = $"Rec_{DateTime.Now.ToString("dd_MMM_HH.mm.ss")}.avi";
                var recFile = Path.Combine(folderName, fileName);

                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine($"Recording will be saved to '{recFile}'.");
                Console.WriteLine();
                Console.WriteLine("Press any key to continue ...");
                // ReadLine returns only after Enter is pressed.
                Console.ReadLine();

                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine("Retrieving stream recording farmats...");

                var streamInfos = CapturingProcessor.GetStreamFormats(nVideoDeviceIndex);
                foreach (var streamFormat in streamInfos)
                {
                    Console.WriteLine($"    {streamFormat.Index}: {streamFormat.Name}");
                }

                while (true)
                {
                    Console.WriteLine();
                    Console.Write("Select stream format: ");

                    strUserInput = Console.ReadLine();
                    if (int.TryParse(strUserInput, out nStreamFormatIndex))
                    {
                        // The range check uses the count of formats, so with four formats 0 to 3
                        // pass. The format text is then taken from the entry whose Index equals
                        // the number, and stays empty if none does.
                        if (nStreamFormatIndex < 0 || nStreamFormatIndex >= streamInfos.Count)
                        {
                            Console.WriteLine();
                            Console.WriteLine("Selected stream vormat is incorrect. Please try again.");
                        }
                        else
                        {
                            foreach (var streamInfo in streamInfos)
                            {
                                if (streamInfo.Index == nStreamFormatIndex)
                                { strStreamFormat = streamInfo.Format; break; }
                            }
                            break;
                        }
                    }
                    else
                    {
                        Console.WriteLine();
                        Console.WriteLine("Selected stream vormat is incorrect. Please try again.");
                    }
                }

                // Passes both the stream format number and its format text, together with the
                // device numbers, the output path and the two compressor names.
                var cap = new CapturingProcessor(nVideoDeviceIndex, nAudioDeviceIndex, recFile, nStreamFormatIndex, strStreamFormat, videoCompressor, audioCompressor);
                try
                {
                    cap.Start();

                    Console.WriteLine();
                    Console.WriteLine("Recording ... Press any key to stop.");
                    Console.Read();
                }
                finally
                {
                    // cap is not held in RecService, so the console close handler never reaches it;
                    // only this call releases it, also when an error ends the recording.
                    cap.Dispose();
                }
            }
            catch (Exception e)
            {
                // Any failure in setup, including device enumeration, is printed and then waits
                // for input before Main returns.
                Console.WriteLine(e);
                Console.Read();
            }
        }

        /// <summary>
        /// Lists devices and compressors, then opens each video device in turn to list its stream
        /// formats.
        /// </summary>
        static void GetListOfDevices()
        {
            try
            {
                var devList = CapturingProcessor.GetListOfDevices();
                Console.WriteLine();
                Console.WriteLine("Installed video devices: ");
                Console.WriteLine();
                foreach (var deviceRecord in devList.VideoDevices)
                {
                    Console.WriteLine($"    Index: {deviceRecord.Key}, Name: {deviceRecord.Value}");
                }
                Console.WriteLine();
                Console.WriteLine("Installed audio devices: ");
                Console.WriteLine();
                foreach (var deviceRecord in devList.AudioDevices)
                {
                    Console.WriteLine($"    Index: {deviceRecord.Key}, Name: {deviceRecord.Value}");
                }
                Console.WriteLine();
                Console.WriteLine("Available video compressors: ");
                Console.WriteLine();
                foreach (var compressor in devList.VideoCompressors)
                {
                    Console.WriteLine($"    Index: {compressor.Key}, Name: {compressor.Value}");
                }
                Console.WriteLine();
                Console.WriteLine("Available audio compressors: ");
                Console.WriteLine();
                foreach (var compressor in devList.AudioCompressors)
                {
                    Console.WriteLine($"    Index: {compressor.Key}, Name: {compressor.Value}");
                }
                Console.WriteLine();
                Console.WriteLine("Accessing devices to find streaming formats...");
                Console.WriteLine();

                List<StreamFormatInfo> streamInfos = null;
                foreach (var videoDevice in devList.VideoDevices)
                {
                    Console.WriteLine($"    Index: {videoDevice.Key}, Name: {videoDevice.Value}");
                    Console.WriteLine();
                    try
                    {
                        // A failure on one device prints a message and waits for input, and the
                        // loop then goes on with the next device.
                        streamInfos = CapturingProcessor.GetStreamFormats(videoDevice.Key);
                        foreach (var streamFormat in streamInfos)
                        {
                            Console.WriteLine($"       {streamFormat.Index}: {streamFormat.Name}");
                        }
                    }
                    catch
                    {
                        Console.WriteLine("Failed communication with device.");
                        Console.Read();
                    }
                }
                Console.WriteLine();
                Console.WriteLine("Press any key to continue.");
                Console.Read();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Console.Read();
            }
        }

        private static void ShowAppInfo(string[] args)
        {
            var arrAsmAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true);
            if (arrAsmAttributes.Length > 0 && arrAsmAttributes[0] is AssemblyFileVersionAttribute)
            {
                var record = arrAsmAttributes[0] as AssemblyFileVersionAttribute;
                var version = record.Version;
                Console.WriteLine($"Host service application version {version}");
                // The hint is skipped only when the first argument is exactly "/?". "-?" still
                // shows it, although the switch treats it as help. With no file version attribute,
                // neither line prints.
                if (args == null || args.Length == 0 || args[0] != "/?")
                {
                    Console.WriteLine("Type HostService /? for more information.");
                }                
            }
        }
    }
}
