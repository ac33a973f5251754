namespace DxDvrCapture
{
    /// <summary>
    /// One stream format of a video device: Index is its position in the device's list, Name is
    /// what is shown, Format is the text a camera's streamFormat holds.
    /// </summary>
    public class StreamFormatInfo
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public string Format { get; set; }
    }
}
