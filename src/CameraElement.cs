/*
 * Describes one camera entry of the configuration section. Each XML attribute maps to a typed
 * property that the configuration system converts and validates on load. The overridden
 * deserialization rejects an entry that lacks a required attribute, before normal parsing runs.
 * HostService.OnStart copies every one of these properties into a CameraConfiguration.
 */
using System.Configuration;
using System.Xml;

namespace HostService
{
    public class CameraElement : ConfigurationElement
    {
        /// <summary>
        /// Mono's configuration reader does not refuse a missing required attribute itself.
        /// </summary>
        protected override void DeserializeElement(XmlReader reader, bool serializeCollectionKey)
        {
            // ElementInformation.Properties covers every property declared with
            // ConfigurationProperty below, so a new property marked IsRequired = true comes under
            // this check with no further code.
            foreach (PropertyInformation property in ElementInformation.Properties)
            {
                // The raw attribute is read from the current element. An attribute that is present
                // but empty, such as streamFormat="", passes, and only an absent attribute is
                // caught.
                if (property.IsRequired && reader.GetAttribute(property.Name) == null)
                {
                    // The base implementation of OnRequiredPropertyNotFound throws, so loading
                    // stops at the first missing attribute found.
                    OnRequiredPropertyNotFound(property.Name);
                }
            }
            // The check has to run before this call, because the base method consumes the element
            // from the reader.
            base.DeserializeElement(reader, serializeCollectionKey);
        }

        //Settings
        [ConfigurationProperty("deviceIndex", DefaultValue = 0, IsRequired = true, IsKey = true), IntegerValidator(MinValue = 0, MaxValue = 100)]
        public int DeviceIndex
        {
            // deviceIndex is the collection key, so it also identifies the entry. Values outside 0
            // to 100 fail validation when the configuration loads.
            get
            {
                return (int)this["deviceIndex"];
            }
            set
            {
                this["deviceIndex"] = value;
            }
        }

        [ConfigurationProperty("audioDeviceIndex", DefaultValue = 0, IsRequired = true), IntegerValidator(MinValue = 0, MaxValue = 100)]
        public int AudioDeviceIndex
        {
            get
            {
                return (int)this["audioDeviceIndex"];
            }
            set
            {
                this["audioDeviceIndex"] = value;
            }
        }

        /// <summary>
        /// Validated to 0 through 500. Because the attribute is required, a file must always supply
        /// it, and the default 70 applies only to an element built in code.
        /// </summary>
        [ConfigurationProperty("streamFormatIndex", DefaultValue = 70, IsRequired = true), IntegerValidator(MinValue = 0, MaxValue = 500)]
        public int StreamFormatIndex
        {
            get
            {
                return (int)this["streamFormatIndex"];
            }
            set
            {
                this["streamFormatIndex"] = value;
            }
        }

        /// <summary>
        /// Required but not validated, so an empty value is accepted and passed on as
        /// StreamFormatName.
        /// </summary>
        [ConfigurationProperty("streamFormat", DefaultValue = "", IsRequired = true)]
        public string StreamFormat
        {
            get
            {
                return (string)this["streamFormat"];
            }
            set
            {
                this["streamFormat"] = value;
            }
        }


        [ConfigurationProperty("videoCompressor", DefaultValue = "", IsRequired = false)]
        public string VideoCompressor
        {
            get
            {
                return (string)this["videoCompressor"];
            }
            set
            {
                this["videoCompressor"] = value;
            }
        }

        [ConfigurationProperty("audioCompressor", DefaultValue = "", IsRequired = false)]
        public string AudioCompressor
        {
            get
            {
                return (string)this["audioCompressor"];
            }
            set
            {
                this["audioCompressor"] = value;
            }
        }


        /// <summary>
        /// SetupAndRun builds its own file name from the same shape as these two defaults: Rec_,
        /// then the formatted time, then .avi.
        /// </summary>
        [ConfigurationProperty("fileNamePattern", DefaultValue = "Rec_{0}.avi", IsRequired = true)]
        public string FileNamePattern
        {
            get
            {
                return (string)this["fileNamePattern"];
            }
            set
            {
                this["fileNamePattern"] = value;
            }
        }


        /// <summary>
        /// A .NET custom date format. MMM gives the current culture's month abbreviation, and the
        /// dots separate hours, minutes and seconds, so 09:30:05 appears as 09.30.05.
        /// </summary>
        [ConfigurationProperty("fileNameDateFormat", DefaultValue = "dd_MMM_HH.mm.ss", IsRequired = true)]
        public string FileNameDateFormat
        {
            get
            {
                return (string)this["fileNameDateFormat"];
            }
            set
            {
                this["fileNameDateFormat"] = value;
            }
        }


        [ConfigurationProperty("filePath", DefaultValue = "C:\\", IsRequired = true)]
        public string FilePath
        {
            get
            {
                return (string)this["filePath"];
            }
            set
            {
                this["filePath"] = value;
            }
        }


        /// <summary>
        /// Validated to 10 through 3600 seconds. The default 60 is one minute per file, and a value
        /// of 5 or 7200 makes loading fail.
        /// </summary>
        [ConfigurationProperty("recordingDurationPerFileInSec", DefaultValue = 60, IsRequired = true), IntegerValidator(MinValue = 10, MaxValue = 3600)]
        public int RecordingDurationPerFileInSec
        {
            get
            {
                return (int)this["recordingDurationPerFileInSec"];
            }
            set
            {
                this["recordingDurationPerFileInSec"] = value;
            }
        }

        [ConfigurationProperty("recordingSizeLimitMb", DefaultValue = 1024, IsRequired = true)]
        public int RecordingSizeLimitMb
        {
            get
            {
                return (int)this["recordingSizeLimitMb"];
            }
            set
            {
                this["recordingSizeLimitMb"] = value;
            }
        }

        /// <summary>
        /// Optional, like recordingWidth and recordingHeight. An absent attribute reads as 0, and
        /// that 0 is copied unchanged into CameraConfiguration.
        /// </summary>
        [ConfigurationProperty("frameRate", DefaultValue = 0, IsRequired = false)]
        public int FrameRate
        {
            get
            {
                return (int)this["frameRate"];
            }
            set
            {
                this["frameRate"] = value;
            }
        }

        [ConfigurationProperty("recordingWidth", DefaultValue = 0, IsRequired = false)]
        public int RecordingWidth
        {
            get
            {
                return (int)this["recordingWidth"];
            }
            set
            {
                this["recordingWidth"] = value;
            }
        }

        [ConfigurationProperty("recordingHeight", DefaultValue = 0, IsRequired = false)]
        public int RecordingHeight
        {
            get
            {
                return (int)this["recordingHeight"];
            }
            set
            {
                this["recordingHeight"] = value;
            }
        }
    }
}
