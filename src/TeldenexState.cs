namespace FenriRix
{
  /// <summary>
	/// Set all synthesizer parameters data structure.
	/// </summary>
    public class TeldenexState
    {
        public bool HaveDevice;	//true if device is connected
        public int DeviceType;	//The VNX:LO device type being used
        public int SerialNumber;	//The VNX:LO serial number
        /// <summary>
        /// Channel values are unsigned, so a negative selection cannot be stored here.
        /// </summary>
        public uint Channel;	    //The currently selected device channel (0 is default)
        public uint FrameNumber;	//The frame number for this frame (for cosmetic use only)

        /// <summary>
        /// ProfileMaxLengthSaved keeps the earlier value so a later change to this limit can be
        /// detected by comparing the two.
        /// </summary>
        public uint ProfileMaxLength;	    //The maximum length of an entire profile for this device
        public uint ProfileMaxLengthSaved;	//The saved maximum profile length (for checking after changes)
        public uint GlobalChannel;		//The selected channel's number across the expansion bus
        public uint TotalChannels;	    //Total number of device channels
        public uint ActiveBank;			//The active memory bank

        public bool MultiChannel;	    //Indicates multiple channels exist
        public bool HasExpansionBus;  //Indicates device has expanded bank support

        /// <summary>
        /// The 0-3 range is not enforced here; any uint can be stored.
        /// </summary>
        public uint BankID;		//The bank number (0-3)

        public bool HasEthernet;  //Indicates if the device uses Ethernet
        public bool UseDHCP;      //Send a request for an IP (supported by some devices)

        /// <summary>
        /// The address fields hold whole IPv4 values packed into a uint; the byte order is not
        /// fixed here.
        /// </summary>
        public uint IP_Address;   //The IP address if using Ethernet
        public uint IP_Subnetmask;//The subnet mask if using Ethernet
        public uint IP_Gateway;   //The default gateway if using Ethernet
        public uint IP_Port;      //The IP port number if using Ethernet

        //The arrays of the below variables are initiated to 64, which is the maximum number of channels
        public uint[] PhaseAngle = new uint[64];	//Profile phase
        public uint[] DwellTime = new uint[64];	//Profile dwell time
        public uint[] Frequency = new uint[64];	//Profile frequency
        public uint[] DwellTime2 = new uint[64];  //Profile second dwell time
        public uint[] IdleTime = new uint[64];	//Profile idle time
        public uint[] HoldTime = new uint[64];	//Profile hold time for sweeps
        public uint[] SweepStart = new uint[64];   //Sweep start value
        public uint[] SweepEnd = new uint[64];	//Sweep end value
        public uint[] PhaseStep = new uint[64];    //Phase step value (per time tick)
        public uint[] PhaseStep2 = new uint[64];   //An alternate phase step value (per time tick)

        public bool[] SweepDirection = new bool[64];			//The sweep direction
        public bool[] SweepRepeat = new bool[64];				//Sweep continually or once
        public bool[] SweepBidirectional = new bool[64];		//Bidirectional or unidirectional sweep
        public bool[] ProfileActive = new bool[64];			//Profile in sweep or not
        public bool[] SweepDirectionOut = new bool[64];		//Used internally for sweeps
        public bool[] SweepRepeatOut = new bool[64];			//Used internally for sweeps
        public bool[] SweepBidirectionalOut = new bool[64];	//Used internally for sweeps
        public bool[] ProfileActiveOut = new bool[64];		//Used internally for sweeps
        public bool[] SweepActive = new bool[64];				//Used internally for sweeps
        public bool[] ParamsChanged = new bool[64];			//Indicates a sweep parameters has changed

        //Allocating virtual RAM to simulate profiles in non-RAM devices.
        public uint[] ProfileLength = new uint[64];		//Length of the profile
        public uint[] ProfileDwell = new uint[64];		//Profile dwell tick
        public uint[] ProfileIdle = new uint[64];		    //Profile idle tick
        /// <summary>
        /// Valid ProfileIndex values depend on the file index array, which this class does not
        /// check.
        /// </summary>
        public uint[] ProfileIndex = new uint[64];		//Profile index file (ArbitraryFileIndex array)

        //When the device is physically attached, the RFDevParameters 
        //structure reflects the state of the device.
        public RFDeviceParameters RFDevParameters = new RFDeviceParameters();

        //An array of profile values for downloading through a file
        //or by use of paramaters.
        public ushort[] Profile = new ushort[1000];
    }
}
