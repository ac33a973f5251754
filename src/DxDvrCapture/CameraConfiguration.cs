namespace DxDvrCapture
{
    /// <summary>
    /// Recording settings of one camera, as a Worker takes them.
    /// </summary>
    public class CameraConfiguration
    {
        public int DeviceIndex { get; set; }
        public int AudioDeviceIndex { get; set; }
        public int StreamFormatIndex { get; set; }
        /// <summary>
        /// The Format text of the stream format at StreamFormatIndex; empty takes that format unchecked.
        /// </summary>
        public string StreamFormatName { get; set; }
        public string VideoCompressor { get; set; }
        public string AudioCompressor { get; set; }
        /// <summary>
        /// A file name with {0} where the start time stands, in FileNameDateFormat.
        /// </summary>
        public string FileNamePattern { get; set; }
        public string FileNameDateFormat { get; set; }
        public string FilePath { get; set; }
        public int RecordingDurationPerFileInSec { get; set; }
        public int RecordingSizeLimitMb { get; set; }
        /// <summary>
        /// 0 keeps the stream format's own value, as do RecordingWidth and RecordingHeight.
        /// </summary>
        public int FrameRate { get; set; }
        public int RecordingWidth { get; set; }
        public int RecordingHeight { get; set; }
    }
}
