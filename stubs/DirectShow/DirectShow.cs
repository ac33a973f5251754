// Stand-in for DirectShow, with the capture devices and codecs of a machine, which Mono lacks.
// The devices and codecs are read from a text file: the one DIRECTSHOW_DEVICES names, else
// devices.txt beside the program. A line is "category|name", and for a video device
// "video|name|formats", the formats separated by ';', each "SUBTYPE WIDTHxHEIGHT@FPS".
// A video device listed without formats stands for one that does not answer.
// The capture graph writes what it records as text: on Run a line naming the sources, the format
// and the compressors, on Stop the number of frames the run held.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DirectShow
{
    public enum FilterCategory { VideoInputDevice, AudioInputDevice, VideoCompressor, AudioCompressor }

    public class MediaFormat
    {
        public string Subtype { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int FrameRate { get; set; }
    }

    /// <summary>
    /// A device or codec of one category, in the order the system lists them.
    /// </summary>
    public class Filter
    {
        static readonly string[] CategoryNames = { "video", "audio", "videocompressor", "audiocompressor" };

        List<MediaFormat> formats;

        public string Name { get; private set; }

        public static List<Filter> Enumerate(FilterCategory category)
        {
            var file = Environment.GetEnvironmentVariable("DIRECTSHOW_DEVICES")
                ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.txt");
            var filters = new List<Filter>();
            foreach (var line in File.ReadAllLines(file))
            {
                var parts = line.Split('|');
                if (parts.Length < 2 || Array.IndexOf(CategoryNames, parts[0].Trim()) != (int)category)
                { continue; }
                var filter = new Filter { Name = parts[1].Trim() };
                if (parts.Length > 2 && parts[2].Trim().Length > 0)
                {
                    filter.formats = parts[2].Split(';').Select(ParseFormat).ToList();
                }
                filters.Add(filter);
            }
            return filters;
        }

        /// <summary>
        /// The stream capabilities a video device reports when asked.
        /// </summary>
        public List<MediaFormat> GetStreamCaps()
        {
            if (formats == null)
            { throw new IOException($"Device '{Name}' does not answer."); }
            return formats;
        }

        static MediaFormat ParseFormat(string text)
        {
            var parts = text.Trim().Split(' ', 'x', '@');
            return new MediaFormat { Subtype = parts[0], Width = int.Parse(parts[1]), Height = int.Parse(parts[2]), FrameRate = int.Parse(parts[3]) };
        }
    }

    /// <summary>
    /// A capture graph: video source in a format, optional video compressor, audio source,
    /// optional audio compressor, file writer.
    /// </summary>
    public class CaptureGraph
    {
        readonly string description;
        readonly string outputFile;
        readonly int frameRate;
        readonly Stopwatch clock = new Stopwatch();
        StreamWriter writer;

        public CaptureGraph(Filter videoSource, MediaFormat format, Filter videoCompressor, Filter audioSource, Filter audioCompressor, string outputFile)
        {
            description = $"Video: {videoSource.Name}, {format.Subtype} {format.Width}x{format.Height} {format.FrameRate} fps; "
                + $"video compressor: {videoCompressor?.Name ?? "none"}; audio: {audioSource.Name}; audio compressor: {audioCompressor?.Name ?? "none"}";
            this.outputFile = outputFile;
            frameRate = format.FrameRate;
        }

        public void Run()
        {
            writer = new StreamWriter(outputFile);
            writer.WriteLine(description);
            writer.Flush();
            clock.Start();
        }

        public void Stop()
        {
            if (writer == null)
            { return; }
            writer.WriteLine($"Frames: {(long)(clock.Elapsed.TotalSeconds * frameRate)}");
            writer.Dispose();
            writer = null;
        }
    }
}
