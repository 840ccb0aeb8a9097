namespace LanleTor.Server
{
    /// <summary>
    /// The options the server asks a terminal for.
    /// </summary>
    class ZKDeviceMap
    {
        /// <summary>
        /// Comma-separated option names for the GET OPTIONS command.
        /// </summary>
        internal string DeviceOptions
        {
            get
            {
                return string.Join(",", new string[] {
                    Constants.Option_SerialNumber, Constants.Option_IPAddress, Constants.Option_DeviceType,
                    Constants.Option_DeviceName, Constants.Option_FirmwareVersion, Constants.Option_PushVersion,
                    Constants.Option_ReaderCount, Constants.Option_SupportedFace, Constants.Option_SupportedFingers,
                    Constants.Option_MaxPackageSize, Constants.Option_MaxUserCount, Constants.Option_MaxFingerCount,
                    Constants.Option_MaxBioPhotoCount, Constants.Option_MaxMultiBioDataCount, Constants.Option_MultiBioDataSupport });
            }
        }
    }
}
