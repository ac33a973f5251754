using System;
using System.Collections.Generic;
using System.Linq;
using DirectShow;

namespace DxDvrCapture
{
    /// <summary>
    /// Records one video device in one of its stream formats, with one audio device, through the
    /// named compressors into a file, from Start until Dispose.
    /// </summary>
    public class CapturingProcessor : IDisposable
    {
        CaptureGraph graph;

        /// <summary>
        /// A non-empty streamFormat must be the Format of the stream format at streamFormatIndex. An
        /// empty compressor name means none. A frame rate, width or height of 0 keeps the format's own.
        /// </summary>
        public CapturingProcessor(int videoDeviceIndex, int audioDeviceIndex, String fileName, int streamFormatIndex, String streamFormat,
            String videoCompressor, String audioCompressor, int frameRate = 0, int width = 0, int height = 0)
        {
            var videoDevice = GetFilter(FilterCategory.VideoInputDevice, videoDeviceIndex);
            var formats = videoDevice.GetStreamCaps();
            if (streamFormatIndex < 0 || streamFormatIndex >= formats.Count)
            { throw new ArgumentOutOfRangeException(nameof(streamFormatIndex), $"Device '{videoDevice.Name}' has no stream format {streamFormatIndex}."); }
            var format = formats[streamFormatIndex];
            if (!String.IsNullOrEmpty(streamFormat) && streamFormat != FormatText(format))
            { throw new ArgumentException($"Stream format {streamFormatIndex} of '{videoDevice.Name}' is '{FormatText(format)}', not '{streamFormat}'."); }

            var recordedFormat = new MediaFormat
            {
                Subtype = format.Subtype,
                Width = width > 0 ? width : format.Width,
                Height = height > 0 ? height : format.Height,
                FrameRate = frameRate > 0 ? frameRate : format.FrameRate,
            };
            graph = new CaptureGraph(videoDevice, recordedFormat, GetCompressor(FilterCategory.VideoCompressor, videoCompressor),
                GetFilter(FilterCategory.AudioInputDevice, audioDeviceIndex), GetCompressor(FilterCategory.AudioCompressor, audioCompressor), fileName);
        }

        public static DevicesList GetListOfDevices()
        {
            return new DevicesList
            {
                VideoDevices = Names(FilterCategory.VideoInputDevice),
                AudioDevices = Names(FilterCategory.AudioInputDevice),
                VideoCompressors = Names(FilterCategory.VideoCompressor),
                AudioCompressors = Names(FilterCategory.AudioCompressor),
            };
        }

        /// <summary>
        /// Throws when the index names no video device or the device does not answer.
        /// </summary>
        public static List<StreamFormatInfo> GetStreamFormats(int videoDeviceIndex)
        {
            return GetFilter(FilterCategory.VideoInputDevice, videoDeviceIndex).GetStreamCaps()
                .Select((format, index) => new StreamFormatInfo
                {
                    Index = index,
                    Name = $"{format.Subtype}, {format.Width} x {format.Height}, {format.FrameRate} fps",
                    Format = FormatText(format),
                })
                .ToList();
        }

        public void Start()
        {
            graph.Run();
        }

        /// <summary>
        /// Ends the recording; a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            graph?.Stop();
            graph = null;
        }

        static String FormatText(MediaFormat format)
        {
            return $"{format.Subtype} {format.Width}x{format.Height}@{format.FrameRate}";
        }

        static Dictionary<int, String> Names(FilterCategory category)
        {
            var filters = Filter.Enumerate(category);
            return Enumerable.Range(0, filters.Count).ToDictionary(i => i, i => filters[i].Name);
        }

        static Filter GetFilter(FilterCategory category, int index)
        {
            var filters = Filter.Enumerate(category);
            if (index < 0 || index >= filters.Count)
            { throw new ArgumentOutOfRangeException(nameof(index), $"No {category} has index {index}."); }
            return filters[index];
        }

        static Filter GetCompressor(FilterCategory category, String name)
        {
            if (String.IsNullOrEmpty(name))
            { return null; }
            return Filter.Enumerate(category).FirstOrDefault(f => f.Name == name)
                ?? throw new ArgumentException($"No {category} is named '{name}'.");
        }
    }
}
