/*
 * Calls CapturingProcessor, Worker and the StreamDevices section directly in the test process,
 * against the devices.txt built with the program. It checks the errors they throw and the files a
 * Worker writes and deletes. Each test gets its own class instance and so its own folder, which
 * Dispose removes.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using DxDvrCapture;
using Xunit;

namespace HostService.Tests
{
    /// <summary>
    /// The rules the jobs rest on: device and format choice, compressors, rotation, the size limit
    /// and the StreamDevices section.
    /// </summary>
    public sealed class RuleTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "HostService.Tests", Guid.NewGuid().ToString("N"));

        public RuleTests()
        {
            // Filter.Enumerate reads this variable, so the in-process calls see the program's
            // device list rather than a file beside the test runner.
            Environment.SetEnvironmentVariable("DIRECTSHOW_DEVICES", Path.Combine(ProgramRun.BuiltFolder, "devices.txt"));
        }

        public void Dispose()
        {
            if (Directory.Exists(folder))
            { Directory.Delete(folder, true); }
        }

        /// <summary>
        /// Device 1's format 1 matches the name YUY2 640x480@30, and RecordingWidth 320 overrides
        /// only the width, so recordings read 320x480. The milliseconds in the date format keep
        /// apart files started within one second, and DeleteOldest matches Cam_*.avi.
        /// </summary>
        CameraConfiguration Camera(int durationInSec, int sizeLimitMb)
        {
            return new CameraConfiguration
            {
                DeviceIndex = 1, AudioDeviceIndex = 1, StreamFormatIndex = 1, StreamFormatName = "YUY2 640x480@30",
                VideoCompressor = "", AudioCompressor = "PCM", FilePath = folder, FileNamePattern = "Cam_{0}.avi", FileNameDateFormat = "HH.mm.ss.fff",
                RecordingDurationPerFileInSec = durationInSec, RecordingSizeLimitMb = sizeLimitMb, RecordingWidth = 320,
            };
        }

        [Fact]
        public void CapturingProcessorRefusesWhatTheDevicesCannotDo()
        {
            var file = Path.Combine(Path.GetTempPath(), "unused.avi");
            // Assert.Throws wants the exact type, and ArgumentOutOfRangeException derives from
            // ArgumentException. Wrong format text, unknown codec names and a video codec asked
            // for as audio compressor throw the base type; indexes past a list throw the derived
            // one; device 2, which has no formats, throws IOException.
            Assert.Throws<ArgumentException>(() => new CapturingProcessor(0, 0, file, 1, "MJPG 1280x720@30", "", ""));
            Assert.Throws<ArgumentOutOfRangeException>(() => new CapturingProcessor(0, 0, file, 3, "", "", ""));
            Assert.Throws<ArgumentException>(() => new CapturingProcessor(0, 0, file, 0, "", "No Such Codec", ""));
            Assert.Throws<ArgumentException>(() => new CapturingProcessor(0, 0, file, 0, "", "", "MJPEG Compressor"));
            Assert.Throws<ArgumentOutOfRangeException>(() => new CapturingProcessor(0, 2, file, 0, "", "", ""));
            Assert.Throws<ArgumentOutOfRangeException>(() => CapturingProcessor.GetStreamFormats(3));
            Assert.Throws<IOException>(() => CapturingProcessor.GetStreamFormats(2));
            // CaptureGraph creates the file only in Run, which no refused constructor reaches.
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void WorkerStartsANewFileEachPeriodAndStopsOnce()
        {
            var worker = new Worker();
            // With a 1 second period and 2.5 seconds of waiting, the first file plus ticks at 1
            // and 2 seconds give 3 files, or 2 if a tick runs late.
            worker.Record(Camera(1, 1024));
            Thread.Sleep(2500);
            worker.Stop();
            worker.Stop();

            var files = Directory.GetFiles(folder).Select(File.ReadAllLines).ToList();
            Assert.InRange(files.Count, 2, 3);
            Assert.All(files, lines =>
            {
                Assert.Equal("Video: HD Capture Card, YUY2 320x480 30 fps; video compressor: none; audio: Line In (HD Capture Card); audio compressor: PCM", lines[0]);
                Assert.StartsWith("Frames: ", lines[1]);
            });
        }

        [Fact]
        public void WorkerDeletesItsOldestRecordingsWhileTheyAreOverTheLimit()
        {
            Directory.CreateDirectory(folder);
            // Oldest first: Cam_1, Other, Cam_3, Cam_2; each 600 KB against a limit of 1 MB.
            foreach (var name in new[] { "Cam_2.avi", "Cam_3.avi", "Other.avi", "Cam_1.avi" })
            {
                var path = Path.Combine(folder, name);
                File.WriteAllBytes(path, new byte[600 * 1024]);
                // Each file is dated back one day per file already present. Pattern Cam_*.avi
                // skips Other.avi; against the 1 MB limit (1048576 bytes), the three 614400-byte
                // Cam files plus the new one come to over 1843200, so Cam_1 and then Cam_3 are
                // deleted and the total falls under the limit.
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-Directory.GetFiles(folder).Length));
            }

            var worker = new Worker();
            worker.Record(Camera(60, 1));
            worker.Stop();

            var left = Directory.GetFiles(folder).Select(Path.GetFileName).ToList();
            Assert.Equal(new[] { "Cam_2.avi", "Other.avi" }, left.Where(f => f.Length == 9).OrderBy(f => f));
            Assert.Single(left, f => f.Length > 9);
        }

        /// <summary>
        /// Subclassing gives access to the protected DeserializeSection, which is fed the camera
        /// elements wrapped in the section's own elements.
        /// </summary>
        class Section : StreamDevices
        {
            public void Load(string cameras)
            {
                DeserializeSection(XmlReader.Create(new StringReader($"<StreamDevices><Cameras>{cameras}</Cameras></StreamDevices>")));
            }
        }

        [Fact]
        public void StreamDevicesRefusesAMissingRequiredAttributeAndAValueOutOfRange()
        {
            const string camera = "<add deviceIndex=\"0\" audioDeviceIndex=\"0\" streamFormatIndex=\"0\" streamFormat=\"\" fileNamePattern=\"C_{0}.avi\" "
                + "fileNameDateFormat=\"HH\" filePath=\"R\" recordingDurationPerFileInSec=\"{0}\" recordingSizeLimitMb=\"1\" />";
            var section = new Section();
            // The text {0}" r occurs only after the duration's value, since the file pattern's {0}
            // is followed by .avi, so only the duration is filled in.
            section.Load(camera.Replace("{0}\" r", "10\" r"));
            Assert.Equal(10, section.Cameras[0].RecordingDurationPerFileInSec);

            Assert.Throws<ConfigurationErrorsException>(() => new Section().Load(camera.Replace("{0}\" r", "5\" r")));
            Assert.Throws<ConfigurationErrorsException>(() => new Section().Load(camera.Replace("recordingDurationPerFileInSec=\"{0}\"", "")));
        }
    }
}
