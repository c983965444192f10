namespace FenriRix
{
    /// <summary>
    /// Value struct, so assignment copies every field; the string fields still share their
    /// references, while editing a copy's numeric limits never changes the original.
    /// </summary>
    public struct RFDeviceParameters
    {
        public int MinimumFrequency;
        public int MaximumFrequency;

        public int MinPhaseStep;
        /// <summary>
        /// Phase angles are unsigned, so a negative angle cannot be stored here.
        /// </summary>
        public uint MinPhaseAngle;
        public uint MaxPhaseAngle;

        public int MaxChannel;

        public int UnitScale;
        public bool HiRes;

        /// <summary>
        /// Teldenex Serial Number of the Device. Ex. "00002"
        /// </summary>
        public string VnxSerialNumber;
        /// <summary>
        /// Model Number of the Device. Ex. "VDS-2"
        /// </summary>
        public string VnxModel;

        /// <summary>
        /// Hardware address of the device.
        /// </summary>
        public ulong MAC_Address;
        /// <summary>
        /// The firmware revision of the device. Ex. "001.0.1.0"
        /// </summary>
        public string VnxSwversion;
    };
}
