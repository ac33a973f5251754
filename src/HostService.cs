/*
 * Runs the recording service. On start it turns each configured camera into a CameraConfiguration
 * and starts one Worker per camera. Every worker is kept in Workers so that a stop, or a failed
 * start, can stop them all. ConsoleStart and ConsoleStop let the console host drive the same
 * OnStart and OnStop. ConsoleStart stores the settings in Devices before the start reads them.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Diagnostics;
using DxDvrCapture;
using log4net;

namespace HostService
{
    internal partial class HostService : ServiceBase
    {
        //Log to dedicated file also
        public static readonly ILog LogManual = LogManager.GetLogger("Logger");

        StreamDevices Devices { get; set; }
        List<Worker> Workers { get; set; }

        /// <summary>
        /// CreateEventSource needs administrative rights. Later runs find the source already
        /// registered and skip that step.
        /// </summary>
        public HostService()
        {
            InitializeComponent();

            bool bLogCreated = false;
            if (!EventLog.SourceExists("DxDvrCapture"))
            {
                bLogCreated = true;
                EventLog.CreateEventSource("DxDvrCapture", "DxDvrCaptureLog");
            }

            eventLog.Source = "DxDvrCapture";
            eventLog.Log = "DxDvrCaptureLog";

            // The error entry is written only on the run that registered the source.
            if (bLogCreated)
            {
                eventLog.WriteEntry("Test error message", EventLogEntryType.Error, 1);
            }

            Workers = new List<Worker>();
        }

        public void ConsoleStart(bool isImmediateStart, StreamDevices devices)
        {
            // Must be set before OnStart, which reads Devices only when the flag is true.
            Devices = devices;
            // OnStart receives the flag as the text "true" or "false".
            OnStart(new string[] { isImmediateStart.ToString().ToLowerInvariant() });
        }

        public void ConsoleStop()
        {
            OnStop();
        }

        /// <When the service is stopped/>
        protected override void OnStop()
        {
            // A Stop that throws ends ForEach, so the workers after it in the list are not
            // stopped. The list is also kept, so a later call stops the same workers again.
            if (Workers != null)
            {
                try
                {
                    Workers.ForEach(w =>
                    {
                        w.Stop();
                    });
                }
                catch(Exception e)
                {
                    eventLog.WriteEntry(e.Message, EventLogEntryType.Error, 1);
                    Console.WriteLine(e);
                    LogManual.Fatal(e);
                    Console.ReadLine();
                }
            }
            Console.WriteLine("Successfuly stopped");
        }

        /// <When the service is started/>
        protected override void OnStart(string[] args)
        {
            try
            {
                Console.WriteLine("Starting service...");

                StreamDevices streamSettings = null;
                // Only the exact text "true" selects Devices. Under the service control manager
                // the arguments are the service start parameters, which are normally empty, so the
                // static settings are used.
                if (args.Length > 0 && args[0] == "true")
                {
                    streamSettings = Devices;
                }
                else
                {
                    // Settings is null when the StreamDevices section is missing, and the loop
                    // below then throws into the catch.
                    streamSettings = StreamDevices.Settings;
                }

                // One worker per camera entry, in file order. An exception aborts the remaining
                // cameras and stops the workers already started.
                foreach (CameraElement camera in streamSettings.Cameras)
                {
                    //Configure recording parameters
                    CameraConfiguration conf = new CameraConfiguration
                    {
                        DeviceIndex = camera.DeviceIndex,
                        FrameRate = camera.FrameRate,
                        RecordingWidth = camera.RecordingWidth,
                        RecordingHeight = camera.RecordingHeight,
                        AudioCompressor = camera.AudioCompressor,
                        AudioDeviceIndex = camera.AudioDeviceIndex,
                        FileNameDateFormat = camera.FileNameDateFormat,
                        FileNamePattern = camera.FileNamePattern,
                        FilePath = camera.FilePath,
                        StreamFormatName = camera.StreamFormat,
                        RecordingDurationPerFileInSec = camera.RecordingDurationPerFileInSec,
                        RecordingSizeLimitMb = camera.RecordingSizeLimitMb,
                        StreamFormatIndex = camera.StreamFormatIndex,
                        VideoCompressor = camera.VideoCompressor,
                    };

                    //Start new worker instance
                    var worker = new Worker();
                    // The worker is added before Record runs, so a worker whose Record throws is
                    // still in the list that OnStop walks.
                    Workers.Add(worker);
                    worker.Record(conf);
                }
                Console.WriteLine("Successfuly started!");
            }
            catch (Exception e)
            {
                eventLog.WriteEntry(e.Message, EventLogEntryType.Error, 1);
                LogManual.Fatal(e);
                OnStop();

                // In the console mode with immediate start, the process ends with code 10 after a
                // key press. Otherwise the rethrow lets ServiceBase report the start as failed.
                if (args.Length > 0 && args[0] == "true")
                {
                    Console.WriteLine(e);
                    Console.Read();
                    ExitCode = 10;
                    Environment.Exit(10);
                }
                else
                {
                    throw;
                }
            }
        }
    }
}
