/*
 * Holds the camera entries of the configuration section, creating each one as a CameraElement
 * keyed by its deviceIndex.
 */
using System.Configuration;

namespace HostService
{
    public class CamerasCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new CameraElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((CameraElement)element).DeviceIndex;
        }

        /// <summary>
        /// Looks up an entry by its position in file order, not by deviceIndex.
        /// </summary>
        new public CameraElement this[int idx]
        {
            get
            {
                return (CameraElement)BaseGet(idx);
            }
        }
    }
}
