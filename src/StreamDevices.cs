/*
 * Configuration section named StreamDevices that holds the Cameras collection. Settings is read
 * once during type initialization, and it is null if the section is absent or of another type.
 */
using System.Configuration;

namespace HostService
{
    public class StreamDevices : ConfigurationSection
    {
        [ConfigurationProperty("Cameras", IsRequired = true)]
        public CamerasCollection Cameras
        {
            get
            {
                return ((CamerasCollection)(base["Cameras"]));
            }
            set
            {
                base["Cameras"] = value;
            }
        }

        private static StreamDevices streamDevices = ConfigurationManager.GetSection("StreamDevices") as StreamDevices;
        public static StreamDevices Settings
        {
            get { return streamDevices; }
        }
    }
}
