using System;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;

namespace DxDvrCapture
{
    /// <summary>
    /// Records one camera into its folder, a new file every RecordingDurationPerFileInSec seconds,
    /// deleting its oldest recordings while together they are over RecordingSizeLimitMb.
    /// </summary>
    public class Worker
    {
        static readonly ILog Log = LogManager.GetLogger("Logger");

        readonly object sync = new object();
        CameraConfiguration configuration;
        CapturingProcessor processor;
        Timer rotation;

        /// <summary>
        /// Starts the first file at once; an error in it is thrown to the caller.
        /// </summary>
        public void Record(CameraConfiguration configuration)
        {
            this.configuration = configuration;
            Directory.CreateDirectory(configuration.FilePath);
            lock (sync)
            {
                StartFile();
                var period = TimeSpan.FromSeconds(configuration.RecordingDurationPerFileInSec);
                rotation = new Timer(state => NextFile(), null, period, period);
            }
        }

        /// <summary>
        /// Ends the current file and the rotation; a second call does nothing.
        /// </summary>
        public void Stop()
        {
            lock (sync)
            {
                rotation?.Dispose();
                rotation = null;
                processor?.Dispose();
                processor = null;
            }
        }

        void NextFile()
        {
            lock (sync)
            {
                if (rotation == null)
                { return; }
                processor?.Dispose();
                processor = null;
                try
                {
                    StartFile();
                }
                catch (Exception e)
                {
                    // The next period tries again.
                    Log.Error(e);
                }
            }
        }

        void StartFile()
        {
            var c = configuration;
            var fileName = Path.GetFullPath(Path.Combine(c.FilePath, String.Format(c.FileNamePattern, DateTime.Now.ToString(c.FileNameDateFormat))));
            processor = new CapturingProcessor(c.DeviceIndex, c.AudioDeviceIndex, fileName, c.StreamFormatIndex, c.StreamFormatName,
                c.VideoCompressor, c.AudioCompressor, c.FrameRate, c.RecordingWidth, c.RecordingHeight);
            processor.Start();
            DeleteOldest(fileName);
        }

        void DeleteOldest(String currentFile)
        {
            var recordings = new DirectoryInfo(configuration.FilePath).GetFiles(String.Format(configuration.FileNamePattern, "*"))
                .Where(f => f.FullName != currentFile)
                .OrderBy(f => f.LastWriteTimeUtc)
                .ToList();
            long total = recordings.Sum(f => f.Length) + new FileInfo(currentFile).Length;
            foreach (var recording in recordings.TakeWhile(f => total > configuration.RecordingSizeLimitMb * 1024L * 1024L))
            {
                total -= recording.Length;
                recording.Delete();
            }
        }
    }
}
