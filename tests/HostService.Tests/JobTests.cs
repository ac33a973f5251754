/*
 * Runs the built program through ProgramRun in each way a user starts it, and checks what it
 * prints, the recordings it leaves and its exit code. Recording tests wait for the prompt, then
 * end the run by key, Ctrl+C, a closed terminal or a service stop, and use Ended to check that
 * each camera's only file was closed. Each ProgramRun has a fresh copy of the program folder, so
 * files add up only within one run, as in the failed-start test.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace HostService.Tests
{
    /// <summary>
    /// Each job of the program, started as its user starts it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The first line of each camera's recording, as CaptureGraph writes it on Run; an empty
        /// compressor name shows as none.
        /// </summary>
        const string Camera0 = "Video: USB Video Camera, MJPG 1280x720 30 fps; video compressor: none; audio: Microphone (USB Video Camera); audio compressor: none";
        const string Camera1 = "Video: HD Capture Card, YUY2 640x480 15 fps; video compressor: MJPEG Compressor; audio: Line In (HD Capture Card); audio compressor: PCM";

        /// <summary>
        /// True once the camera's folder holds exactly one file and that file has the Frames line
        /// that CaptureGraph.Stop appends, so the recording started once and was closed; a missing
        /// folder gives false.
        /// </summary>
        static bool Ended(ProgramRun run, string camera)
        {
            var files = run.Files(Path.Combine("Recordings", camera));
            return files.Length == 1 && files[0].Contains("Frames: ");
        }

        /// <summary>
        /// Each configured camera records into its own folder, in its own format and compressors,
        /// until a key ends every file.
        /// </summary>
        static void RecordsConfiguredCamerasUntilKey(string command, string mode)
        {
            using (var run = new ProgramRun().Start(command, terminal: true))
            {
                run.WaitFor("press any key to stop.");
                Assert.Contains(mode, run.Output);
                Assert.StartsWith(Camera0, Assert.Single(run.Files("Recordings/Camera0")));
                Assert.StartsWith(Camera1, Assert.Single(run.Files("Recordings/Camera1")));
                // The name is the camera's pattern with the start time in its date format, so only
                // its shape is checked.
                Assert.Matches(@"^Camera0_\d{4}-\d\d-\d\d_\d\d\.\d\d\.\d\d\.avi$", Path.GetFileName(Directory.GetFiles(Path.Combine(run.Folder, "Recordings/Camera0")).Single()));

                Thread.Sleep(500);
                // A carriage return stands for the key; exit code 0 and a Frames line in both
                // files show that every file was closed.
                run.Type("\r");
                Assert.Equal(0, run.WaitForExit());
                Assert.True(Ended(run, "Camera0") && Ended(run, "Camera1"), run.Output);
            }
        }

        [Fact]
        public void HelpShowsTheFileVersionThenTheOptions()
        {
            using (var run = new ProgramRun().Start("mono HostService.exe /?"))
            {
                Assert.Equal(0, run.WaitForExit());
                var version = typeof(StreamDevices).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
                Assert.StartsWith($"Host service application version {version}\nCommand line options:\n", run.Output);
                Assert.Contains("HostService /r - run service as console application", run.Output);
            }
        }

        [Theory]
        [InlineData("/d")]
        [InlineData("/x")]
        [InlineData("x")]
        public void DeviceListingGoesOnPastADeviceThatDoesNotAnswer(string option)
        {
            using (var run = new ProgramRun().Start("mono HostService.exe " + option))
            {
                run.Type("\n\n");
                Assert.Equal(0, run.WaitForExit());
                Assert.Contains("Installed audio devices: \n\n    Index: 0, Name: Microphone (USB Video Camera)\n    Index: 1, Name: Line In (HD Capture Card)\n", run.Output);
                Assert.Contains("Available audio compressors: \n\n    Index: 0, Name: PCM\n    Index: 1, Name: MPEG Layer-3\n", run.Output);
                // Device 2 is listed by name, but Filter.GetStreamCaps throws for it, so the
                // expected text has the failure right after its name and the listing still
                // reaching its final prompt.
                Assert.Contains("    Index: 1, Name: HD Capture Card\n\n       0: MJPG, 1920 x 1080, 30 fps\n       1: YUY2, 640 x 480, 30 fps\n"
                    + "    Index: 2, Name: Network Camera (offline)\n\nFailed communication with device.\n\nPress any key to continue.", run.Output);
            }
        }

        [Fact]
        public void OneOffRecordingAsksAgainForAWrongEntryAndRecordsUntilAKey()
        {
            using (var run = new ProgramRun().Start("mono HostService.exe /s"))
            {
                // The answers hold two refused video device entries and one refused stream format,
                // each followed by a retry; the expected recording shows the choices finally
                // taken: HD Capture Card in YUY2 640x480 at 30 fps, device 0's microphone, the
                // MJPEG Compressor and no audio compressor.
                run.Type("x\n3\n1\n0\n0\n-\n\n2\n1\n");
                run.WaitFor("Press any key to stop.");
                run.Type("\n");
                Assert.Equal(0, run.WaitForExit());

                Assert.Equal(2, run.Output.Split('\n').Count(l => l == "Selected video devices is incorrect. Please try again."));
                Assert.Contains("Selected stream vormat is incorrect. Please try again.", run.Output);
                // On Unix this Windows-style name is not rooted, so Path.Combine gives a folder
                // literally named C:\DxDvrCaptureRec inside the run folder, where the one-off
                // recording must land.
                var recording = Assert.Single(Directory.GetFiles(Path.Combine(run.Folder, @"C:\DxDvrCaptureRec")));
                Assert.Contains($"Recording will be saved to '{Path.GetFileName(Path.GetDirectoryName(recording))}/{Path.GetFileName(recording)}'.", run.Output);
                Assert.StartsWith("Video: HD Capture Card, YUY2 640x480 30 fps; video compressor: MJPEG Compressor; audio: Microphone (USB Video Camera); audio compressor: none\nFrames: ",
                    File.ReadAllText(recording));
            }
        }

        [Fact]
        public void ConfiguredCamerasRecordInAConsoleUntilAKey()
        {
            RecordsConfiguredCamerasUntilKey("mono HostService.exe /r", "Running as console: immediate single time start.");
        }

        [Fact]
        public void StartWithoutOptionsFromATerminalRecordsAsAConsole()
        {
            RecordsConfiguredCamerasUntilKey("mono HostService.exe", "Running as console\n");
        }

        [Fact]
        public void CtrlCStopsEveryWorkerAndTheProgramStillWaitsForItsKey()
        {
            // exec: a shell left between script and the program (dash) would itself die of Ctrl+C.
            using (var run = new ProgramRun().Start("exec mono HostService.exe /r", terminal: true))
            {
                run.WaitFor("press any key to stop.");
                Thread.Sleep(500);
                // \x03 typed into script's terminal is Ctrl+C; both files must be closed before
                // any key is typed, and the program must still wait for that key.
                run.Type("\x03");
                ProgramRun.WaitUntil(() => Ended(run, "Camera0") && Ended(run, "Camera1"), () => run.Output);
                Thread.Sleep(500);
                run.Type("\r");
                Assert.Equal(0, run.WaitForExit());
            }
        }

        [Fact]
        public void AClosedTerminalStopsEveryWorkerAndEndsTheProgram()
        {
            // $$ is the shell's process id, and exec replaces the shell with mono under the same
            // id, so program.pid holds the program's id for the /proc check.
            using (var run = new ProgramRun().Start("echo $$ > program.pid; exec mono HostService.exe /r", terminal: true))
            {
                run.WaitFor("press any key to stop.");
                var pid = File.ReadAllText(Path.Combine(run.Folder, "program.pid")).Trim();
                // Killing script closes the program's terminal; the program must then close both
                // files and exit by itself.
                run.Kill();
                ProgramRun.WaitUntil(() => !Directory.Exists("/proc/" + pid), () => "Program still running");
                Assert.True(Ended(run, "Camera0") && Ended(run, "Camera1"));
            }
        }

        [Fact]
        public void ServiceRecordsUntilItIsStopped()
        {
            // mono-service keeps the service's process id in service.lock while it runs; the
            // lock's disappearance after the kill marks the service as stopped.
            using (var run = new ProgramRun().Start("mono-service -l:service.lock HostService.exe"))
            {
                var lockFile = Path.Combine(run.Folder, "service.lock");
                ProgramRun.WaitUntil(() => File.Exists(lockFile) && run.Files("Recordings/Camera1").Length == 1, () => "Service did not start");
                Assert.StartsWith(Camera0, Assert.Single(run.Files("Recordings/Camera0")));

                Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
                ProgramRun.WaitUntil(() => !File.Exists(lockFile), () => "Service did not stop");
                Assert.True(Ended(run, "Camera0") && Ended(run, "Camera1"));
            }
        }

        [Fact]
        public void InstallAndUninstallRunTheServiceInstaller()
        {
            using (var install = new ProgramRun().Start("mono HostService.exe /i"))
            using (var uninstall = new ProgramRun().Start("mono HostService.exe /u"))
            {
                Assert.Equal(0, install.WaitForExit());
                Assert.EndsWith("Installing service\nService installed\n", install.Output);
                Assert.Equal(0, uninstall.WaitForExit());
                Assert.EndsWith("Uninstalling service\nService uninstalled\n", uninstall.Output);
            }
        }

        [Fact]
        public void FailedStartIsLoggedAndEndsWithCode10OrFailsTheService()
        {
            using (var run = new ProgramRun())
            {
                // Camera 0 asks for MJPG 1280x720@30 in the shipped configuration; naming another
                // format's text makes CapturingProcessor's check fail with this exact message.
                File.WriteAllText(run.Config, File.ReadAllText(run.Config).Replace("streamFormat=\"MJPG 1280x720@30\"", "streamFormat=\"YUY2 640x480@30\""));
                const string error = "Stream format 0 of 'USB Video Camera' is 'MJPG 1280x720@30', not 'YUY2 640x480@30'.";

                run.Start("mono HostService.exe /r", terminal: true);
                run.WaitFor(error);
                run.Type("\r");
                Assert.Equal(10, run.WaitForExit());
                // ProgramRun points the Mono local event log into the run folder, beside the
                // log4net files.
                Assert.Contains("FATAL Logger - System.ArgumentException: " + error, run.Files("Logs").Single());
                Assert.Contains(run.Files("EventLog/DxDvrCaptureLog"), entry => entry.Contains(error));

                // --no-daemon keeps mono-service in the foreground, so WaitForExit gets the
                // service's failing exit code.
                run.Start("mono-service --no-daemon -l:service.lock HostService.exe");
                Assert.NotEqual(0, run.WaitForExit());
                // The run folder is reused, so the log and the event log now hold the error from
                // both starts.
                Assert.Equal(2, run.Files("Logs").Single().Split('\n').Count(l => l.Contains("FATAL Logger - System.ArgumentException: " + error)));
                Assert.Equal(2, run.Files("EventLog/DxDvrCaptureLog").Count(entry => entry.Contains(error)));
            }
        }
    }
}
