/*
 * Holds what a terminal reported about itself. The constructor sets defaults, and Initialise then
 * overwrites them from a body of key=value pairs. Only the keys it recognises change a property.
 * The two palm values are not sent as plain values: PalmValue picks them by position out of
 * colon-separated lists.
 */
using System;

namespace LanleTor.Server
{
    /// <summary>
    /// What a terminal reported about itself in its options: serial number, address, supported
    /// biometrics and capacities.
    /// </summary>
    class ZKDeviceOptions
    {
        // Position of the palm in the colon-separated lists of biometric types (Type=8).
        const int _palmType = 8;

        internal string SerialNumber { get; set; }

        internal string IPAddress { get; set; }

        internal ZKDeviceCommandType CommandType { get; set; }

        internal bool SupportedFace { get; set; }

        internal bool SupportedFingers { get; set; }

        internal bool SupportedPalm { get; set; }

        internal int MaxUserCount { get; set; }

        internal int MaxFingerCount { get; set; }

        internal int MaxBioPhotoCount { get; set; }

        internal int MaxPalmCount { get; set; }

        internal ZKDeviceOptions()
        {
            this.SerialNumber = string.Empty;
            // IPAddress keeps this default unless the body carries an IP address key.
            this.IPAddress = Constants.DefaultIP;
            this.CommandType = ZKDeviceCommandType.NoPrefix;
        }

        /// <summary>
        /// Reads the key=value pairs of an options body, separated by commas or line breaks. The
        /// serial number argument stands in when the body has none. True when options were read
        /// and the serial number is known.
        /// </summary>
        internal bool Initialise(string serialNumber, string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return false;
            }

            // Start from the caller's serial number; a serial number key in the body replaces it.
            string deviceSerialNumber = serialNumber;
            // Counts every pair that has a key, recognised or not, so "Foo=1" alone gives 1.
            int read = 0;

            foreach (var pair in body.Split(new char[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int index = pair.IndexOf('=');

                // Skips pairs without '=' and pairs that start with '=', such as "=5", since they
                // have no key.
                if (index < 1)
                {
                    continue;
                }

                string key = pair.Substring(0, index).Trim();
                // Only the first '=' splits, so a value that contains '=' is kept whole.
                string value = pair.Substring(index + 1).Trim();
                read++;

                // Keys must match exactly, case included; unmatched keys change nothing.
                switch (key)
                {
                    case Constants.Option_SerialNumber:
                        deviceSerialNumber = value;
                        break;
                    case Constants.Option_IPAddress:
                        this.IPAddress = value;
                        break;
                    case Constants.Option_SupportedFace:
                        this.SupportedFace = Tool.ToBool(value);
                        break;
                    case Constants.Option_SupportedFingers:
                        this.SupportedFingers = Tool.ToBool(value);
                        break;
                    case Constants.Option_MaxUserCount:
                        this.MaxUserCount = Tool.ToInt(value);
                        break;
                    case Constants.Option_MaxFingerCount:
                        this.MaxFingerCount = Tool.ToInt(value);
                        break;
                    case Constants.Option_MaxBioPhotoCount:
                        this.MaxBioPhotoCount = Tool.ToInt(value);
                        break;
                    case Constants.Option_MultiBioDataSupport:
                        // Entry 8 of the list: "0:1:0:0:0:0:0:0:1" has nine entries, entry 8 is
                        // "1", so the palm is supported.
                        this.SupportedPalm = Tool.ToBool(PalmValue(value));
                        break;
                    case Constants.Option_MaxMultiBioDataCount:
                        this.MaxPalmCount = Tool.ToInt(PalmValue(value));
                        break;
                }
            }

            // Properties set by the loop stay set even when this returns false; only SerialNumber
            // is left unchanged.
            if (read < 1 || string.IsNullOrWhiteSpace(deviceSerialNumber))
            {
                return false;
            }

            this.SerialNumber = deviceSerialNumber.Trim();
            return true;
        }

        private static string PalmValue(string list)
        {
            string[] values = list.Split(':');
            // With eight entries or fewer this gives an empty string, which ToBool reads as false
            // and ToInt as 0.
            return values.Length > _palmType ? values[_palmType] : string.Empty;
        }
    }
}
