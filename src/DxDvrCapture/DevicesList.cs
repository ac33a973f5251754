using System;
using System.Collections.Generic;

namespace DxDvrCapture
{
    /// <summary>
    /// Devices and compressors by index, 0 to Count-1 in the order the system lists them.
    /// </summary>
    public class DevicesList
    {
        public Dictionary<int, String> VideoDevices { get; set; }
        public Dictionary<int, String> AudioDevices { get; set; }
        public Dictionary<int, String> VideoCompressors { get; set; }
        public Dictionary<int, String> AudioCompressors { get; set; }
    }
}
