/*
 * Drives a family of multi-channel USB HID phase-shifter devices: it finds the first attached unit
 * whose vendor and product IDs match, opens it for overlapped I/O and keeps an asynchronous read
 * loop running for its life. Every command is a 9-byte output report built in one shared buffer
 * and written synchronously. Every reply or status report is decoded on the read callback into a
 * shared TeldenexState object, which is then broadcast through OnTeldenexChanged. Query methods
 * pair a write with a wait of up to 2.5 seconds on an AutoResetEvent that the read callback sets.
 * Because of this pairing, queries run one at a time and need the read loop started by Connect.
 * Per-channel settings are cached and use an all-ones sentinel to mean "not yet read", so a
 * channel change only fetches what is still missing.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Threading;

namespace FenriRix
{
    /// <summary>
    /// Owns one open device handle and stream at a time. All per-channel arrays in the state object
    /// are indexed by the channel that is currently selected, or by the channel decoded from a
    /// report.
    /// </summary>
    public class Teldenex : IDisposable
    {
        /// <summary>
        /// Written only by the HR8Status branch of ParseInput, which keeps the low 11 bits of the
        /// report's dword. It is separate from TeldenexState.FrameNumber, which only the PSStatus
        /// branch fills.
        /// </summary>
        public uint FrameNumber;

        /// <summary>
        /// Vendor ID that HidD_GetAttributes must report before a device is accepted in Connect.
        /// </summary>
        private const int VID = 0x041F;
        /// <summary>
        /// The ten accepted product IDs, stored as boxed ints, which IsLPS_Pid walks linearly. PID5
        /// through PID10 form the multi-channel group that gets the wider profile, expansion-bus
        /// and network handling throughout this class.
        /// </summary>
        private readonly ArrayList OurDevices = new ArrayList { PID1, PID2, PID3, PID4, PID5, PID6, PID7, PID8, PID9, PID10 };
        /// <summary>
        /// Outgoing report buffer shared by every command builder. Each builder clears it, fills it
        /// and hands it to WriteReport, so two threads must never build commands at once.
        /// </summary>
        private byte[] mBuff = new byte[REPORT_LENGTH];
        private const int PID1 = 0x1240;
        private const int PID2 = 0x1241;
        private const int PID3 = 0x1242;
        private const int PID4 = 0x1243;
        private const int PID5 = 0x1244;
        private const int PID6 = 0x1245;
        private const int PID7 = 0x1246;
        private const int PID8 = 0x1247;
        private const int PID9 = 0x1248;
        private const int PID10 = 0x1249;
        /// <summary>
        /// Upper bound of 64 channels, used to size the per-channel cache arrays, to clamp
        /// TotalChannels and to range-check SetChannel.
        /// </summary>
        private const int MAXCHAN = 0x40;
        private TeldenexState mTeldenexState = new TeldenexState();
        /// <summary>
        /// Set by ParseInput for every query-reply report type. It is not tied to a particular
        /// request, so any such reply releases the one pending WaitOne and then resets itself
        /// automatically.
        /// </summary>
        private AutoResetEvent mReadDone = new AutoResetEvent(false);
        private SafeFileHandle mHandle;
        private FileStream mStream;
        /// <summary>
        /// Gates WriteReport: while false, all commands silently do nothing. Connect sets it on a
        /// match, and Disconnect or a read IOException clears it.
        /// </summary>
        private bool mFoundDevice = false;
        /// <summary>
        /// While false, OnReadData still parses reports but raises no change event. Bulk reads turn
        /// it off so that a burst of query replies does not produce one event per reply.
        /// </summary>
        private bool mEnableVnxEvents;
        /// <summary>
        /// Sentinel meaning "value not read from hardware yet". ClearState fills the per-channel
        /// fields with it, and ChannelChangeReadUserSettings queries only the fields that still
        /// hold it.
        /// </summary>
        private const uint NO_DATA = 0xFFFFFFFF;
        private const ushort NO_DATA_SHORT = 0xFFFF;
        /// <summary>
        /// Per-channel profile cache, 64 channels by 1000 elements, matching the largest profile
        /// length the code allows. NO_DATA_SHORT marks elements that are being refetched.
        /// </summary>
        private ushort[,] C_Profile = new ushort[MAXCHAN, 1000];
        /// <summary>
        /// True once a channel's profile has been read from hardware, or written through the cache,
        /// so later channel switches can copy it instead of fetching again.
        /// </summary>
        private bool[] HaveProfile = new bool[MAXCHAN];
        /// <summary>
        /// Number of valid entries in C_Profile for each channel. NO_DATA until the first full
        /// read, and compared against the hardware length to decide whether only the tail needs
        /// fetching.
        /// </summary>
        private uint[] C_Profile_Length = new uint[MAXCHAN];
        /// <summary>
        /// Raised from the read callback thread after a parsed report when events are enabled. It
        /// is also raised, regardless of mEnableVnxEvents, when Connect finds no device or the read
        /// loop hits an IOException.
        /// </summary>
        public event TeldenexChangedEventHandler OnTeldenexChanged;
        public Teldenex()
        {
        }
        /// <summary>
        /// Report-type codes found in byte 1 of incoming reports. Most equal the VNX_ command code
        /// that requested them; for example, MinPhaseAngle 0x34 is VNX_MINATTEN, 52. Codes with no
        /// case in ParseInput, such as Status or MaxPwr, fall through to its default branch.
        /// </summary>
        public enum InputReport : byte
        {
            Frequency = 0x04,
            FStart = 0x06,
            FStop = 0x07,
            FStep = 0x08,
            Sweep = 0x09,
            RFMute = 0x0a,
            SavePar = 0x0c,
            Defaults = 0x0D,
            Status = 0x0E,
            MaxPwr = 0x1B,
            Params = 0x19,
            MinFreq = 0x20,
            MaxFreq = 0x21,
            SerNum = 0x1f,
            AStart = 0x30,
            AStop = 0x31,
            AStep = 0x32,
            ADwell = 0x33,
            MinPhaseAngle = 0x34,
            MaxPhaseAngle = 0x35,
            AIdle = 0x36,
            ADwell2 = 0x37,
            AStep2 = 0x38,
            AHold = 0x39,
            AProfile = 0x3A,
            AProfileNum = 0x3B,
            AProfileDwell = 0x3C,
            AProfileIdle = 0x3D,
            PSPhaseAngle = 0x50,
            /// <summary>
            /// HRStatus and PSStatus share the value 0x52, so the single PSStatus case in
            /// ParseInput handles reports of either name.
            /// </summary>
            HRStatus = 0x52,
            PSStatus = 0x52,
            HR8Status = 0x55,
            HRChannel = 0x54,
            SWVer = 0x60,
            IPMode = 0x61,
            IPAddr = 0x62,
            IPMask = 0x63,
            IPGateway = 0x64,
            IPMacAddress = 0x65,
            IPPort = 0x67
        };

        // -----------------------CONSTANTS------------
        private const byte VNX_SET = 0x80;
        /// <summary>
        /// VNX_SET is ORed into the command byte to make a write, for example VNX_FREQUENCY |
        /// VNX_SET = 0x84. VNX_GET being zero means a bare command code is a query.
        /// </summary>
        private const byte VNX_GET = 0x00;
        private const byte VNX_FREQUENCY = 4;
        private const byte VNX_FDWELL = 5;
        private const byte VNX_FSTART = 6;
        private const byte VNX_FSTOP = 7;
        private const byte VNX_FSTEP = 8;
        private const byte VNX_SWEEP = 9;
        private const byte VNX_RFMUTE = 10;
        private const byte VNX_ATTEN = 11;
        private const byte VNX_SAVEPAR = 12;
        private const byte VNX_DEFAULTS = 15;
        private const byte VNX_PWR = 13;

        /// <summary>
        /// Sweep and profile command codes, 48 to 61. Their incoming replies use the same numbers
        /// as the AStart to AProfileIdle report types.
        /// </summary>
        private const byte VNX_ASTART = 48;
        private const byte VNX_ASTOP = 49;
        private const byte VNX_ASTEP = 50;
        private const byte VNX_ADWELL = 51;
        /// <summary>
        /// These two codes are sent by GetMinPhaseAngle and GetMaxPhaseAngle, and the replies come
        /// back as MinPhaseAngle and MaxPhaseAngle reports.
        /// </summary>
        private const byte VNX_MINATTEN = 52;
        private const byte VNX_MAXATTEN = 53;
        private const byte VNX_AIDLE = 54;
        private const byte VNX_ADWELL2 = 55;
        private const byte VNX_ASTEP2 = 56;
        private const byte VNX_AHOLD = 57;
        private const byte VNX_SETPROFILE = 58;
        private const byte VNX_PROFILECOUNT = 59;
        private const byte VNX_PROFILEDWELL = 60;
        private const byte VNX_PROFILEIDLE = 61;

        private const byte VNX_PHASEDAC = 81;
        private const byte VNX_PHASEANGLE = 80;
        private const byte VNX_PHASECAL = 95;
        private const byte VNX_SAVEROW = 94;
        private const byte VNX_PHSTATUS = 82;
        private const byte VNX_HR8STATUS = 85;
        private const byte VNX_CHANNEL = 84;
        private const byte VNX_PARAM = 25;
        private const byte VNX_SETSERNUM = 31;
        private const byte VNX_CALPWR = 27;
        private const byte VNX_MINFREQUENCY = 32;
        private const byte VNX_MAXFREQUENCY = 33;
        private const byte VNX_SWVERSION = 96;

        /// <summary>
        /// Network configuration codes. They match the IPMode through IPPort report values;
        /// VNX_NETRECFG is only ever sent as a write, by SaveIPSettings.
        /// </summary>
        private const byte VNX_IPMODE = 0x61;
        private const byte VNX_IPADDR = 0x62;
        private const byte VNX_IPMASK = 0x63;
        private const byte VNX_IPGW = 0x64;
        private const byte VNX_MACADDR = 0x65;
        private const byte VNX_NETRECFG = 0x66;
        private const byte VNX_IPPORT = 0x67;

        /// <summary>
        /// Byte 0 is the report ID (always 0 here), byte 1 the command, byte 2 the payload byte
        /// count, and bytes 3 to 8 the payload. Byte 8 doubles as the channel bit mask in several
        /// commands and as status bits in incoming reports.
        /// </summary>
        private const int REPORT_LENGTH = 9;

        /// <summary>
        /// Linear search of OurDevices; the short product ID is widened to int for the comparison,
        /// so a product ID above 0x7FFF could never match.
        /// </summary>
        private bool IsLPS_Pid(short ProductID)
        {
            foreach (int pid in OurDevices)
            {
                if (ProductID == pid)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Walks every present HID interface and stops at the first whose vendor ID and product ID
        /// match. It then resets state, starts the read loop and queries the device in an order
        /// where each step depends on the one before. Throws if an interface's detail cannot be
        /// fetched. If nothing matches, it raises OnTeldenexChanged with HaveDevice false.
        /// </summary>
        public void Connect()
        {
            bool found = false;
            Guid guid;
            uint index = 0;
            mTeldenexState.MultiChannel = false;
            mTeldenexState.Channel = 0;
            mTeldenexState.HasEthernet = false;
            
            // Gets the HID class GUID and a device-information set of present interfaces of that
            // class. The set must be released with SetupDiDestroyDeviceInfoList on every exit
            // path, which both the throw branch and the normal end do.
            HIDImports.HidD_GetHidGuid(out guid);
            IntPtr hdi = HIDImports.SetupDiGetClassDevs(ref guid, null, IntPtr.Zero, HIDImports.DIGCF_DEVICEINTERFACE);
            HIDImports.SP_DEVICE_INTERFACE_DATA did = new HIDImports.SP_DEVICE_INTERFACE_DATA();
            did.cbSize = Marshal.SizeOf(did);

            // The index advances until SetupDiEnumDeviceInterfaces returns false, which is how the
            // API signals that no interfaces remain.
            for (; HIDImports.SetupDiEnumDeviceInterfaces(hdi, IntPtr.Zero, ref guid, index, ref did); index++)
            {
                HIDImports.SP_DEVICE_INTERFACE_DETAIL_DATA detail = new HIDImports.SP_DEVICE_INTERFACE_DETAIL_DATA();
                uint need = 0;

                // The first call passes no buffer and serves only to learn the required size in
                // need. Its failure return is expected and ignored.
                HIDImports.SetupDiGetDeviceInterfaceDetail(hdi, ref did, IntPtr.Zero, 0, out need, IntPtr.Zero);
                // SetupAPI checks cbSize against the fixed header size of the detail structure,
                // which is 8 in a 64-bit process and 5 in a 32-bit one. Any other value makes the
                // second call fail.
                detail.cbSize = (uint)((IntPtr.Size == 8) ? 8 : 5);

                // If this call fails, the method gives up on the whole enumeration rather than
                // skipping the interface.
                if (HIDImports.SetupDiGetDeviceInterfaceDetail(hdi, ref did, ref detail, need, out need, IntPtr.Zero))
                {
                    Debug.WriteLine(index.ToString() + " " + detail.DevicePath + " " + Marshal.GetLastWin32Error().ToString());
                    // Opened exclusively and for overlapped I/O. The overlapped flag is what makes
                    // the FileStream built on this handle issue true asynchronous reads in
                    // BeginAsyncRead.
                    mHandle = HIDImports.CreateFile(detail.DevicePath, FileAccess.ReadWrite, FileShare.None, IntPtr.Zero, FileMode.Open, HIDImports.EFileAttributes.Overlapped, IntPtr.Zero);
                    // Interfaces that cannot be opened, for example ones already held exclusively
                    // elsewhere, are skipped, and enumeration continues with the next index.
                    if (mHandle.IsInvalid)
                        continue;
                    HIDImports.HIDD_ATTRIBUTES attrib = new HIDImports.HIDD_ATTRIBUTES();
                    attrib.Size = Marshal.SizeOf(attrib);
                    // Vendor and product IDs come from the opened handle, not from the device path
                    // string.
                    if (HIDImports.HidD_GetAttributes(mHandle.DangerousGetHandle(), ref attrib))
                    {
                        if (attrib.VendorID == VID && IsLPS_Pid(attrib.ProductID))
                        {
                            Debug.WriteLine("Found " + attrib.ProductID.ToString("x"));
                            found = true;
                            // Zeroes the first three per-channel fields; ClearState, called just
                            // below, then overwrites them with NO_DATA.
                            for (int i = 0; i < MAXCHAN; i++)
                            {
                                mTeldenexState.PhaseAngle[i] = 0;
                                mTeldenexState.Frequency[i] = 0;
                                mTeldenexState.SweepActive[i] = false;
                            }

                            mTeldenexState.DeviceType = attrib.ProductID;
                            mFoundDevice = true;

                            // The multi-channel group is flagged as having an expansion bus before
                            // any query runs. A later HRChannel reply can also set this flag on
                            // other devices.
                            if (mTeldenexState.DeviceType == PID5 || mTeldenexState.DeviceType == PID6 || mTeldenexState.DeviceType == PID7 || mTeldenexState.DeviceType == PID8 || mTeldenexState.DeviceType == PID9 || mTeldenexState.DeviceType == PID10)
                            {
                                mTeldenexState.HasExpansionBus = true;
                            }
                            else
                            {
                                mTeldenexState.HasExpansionBus = false;
                            }

                            // Resetting state and the profile cache first ensures the "read only
                            // what is missing" logic later starts from NO_DATA for every channel.
                            ClearState();
                            ClearProfileCache();
                            // A zero MAC means "no Ethernet" in GetIPSettings, so it is cleared
                            // here in case the MAC query times out and leaves it untouched.
                            mTeldenexState.RFDevParameters.MAC_Address = 0;
                            // The stream must exist before BeginAsyncRead, and the read loop must
                            // run before any query, because every query waits on mReadDone, which
                            // only the read callback sets.
                            mStream = new FileStream(mHandle, FileAccess.ReadWrite, REPORT_LENGTH, mHandle.IsAsync);
                            BeginAsyncRead();
                            // Short pause after starting the read loop, before the first command
                            // is written.
                            System.Threading.Thread.Sleep(200);

                            if (mTeldenexState.DeviceType == PID5 || mTeldenexState.DeviceType == PID6 || mTeldenexState.DeviceType == PID7 || mTeldenexState.DeviceType == PID8 || mTeldenexState.DeviceType == PID9 || mTeldenexState.DeviceType == PID10)
                            {
                                // Selects channel 0 on multi-channel units so that the model and
                                // version queries in ReadCalibration are answered for a known
                                // channel.
                                SetChannel(0);
                            }

                            ReadCalibration();

                            // Starts with the local channel count from ReadCalibration. For
                            // expansion-bus devices, the HRChannel reply to GetChannel below
                            // replaces it with expansion channels plus local ones.
                            mTeldenexState.TotalChannels = (uint)mTeldenexState.RFDevParameters.MaxChannel;

                            if (mTeldenexState.DeviceType == PID5 || mTeldenexState.DeviceType == PID6 || mTeldenexState.DeviceType == PID7 || mTeldenexState.DeviceType == PID8 || mTeldenexState.DeviceType == PID9 || mTeldenexState.DeviceType == PID10)
                            {
                                // Network and bank queries run only for the multi-channel group.
                                // GetIPSettings skips the remaining network reads when the MAC
                                // comes back zero.
                                GetIPSettings();
                                GetBankID();
                            }
                            if (mTeldenexState.HasExpansionBus)
                            {
                                GetChannel();
                                Debug.WriteLine("Expansion bus query found " + mTeldenexState.TotalChannels.ToString() + " channels");
                            }
                            // Runs last, because it needs TotalChannels and ProfileMaxLength set
                            // by the earlier steps to range-check the channel and clamp the
                            // profile length.
                            ReadUserSettings();
                            mEnableVnxEvents = true;
                            mTeldenexState.HaveDevice = true;
                            // Leaving the loop here skips mHandle.Close below, so the matched
                            // handle stays open and owned by mStream. Any further matching devices
                            // are never looked at.
                            break;
                        }
                    }
                    // Reached for interfaces that opened but whose attributes could not be read or
                    // did not match; their handle is released before the next index.
                    mHandle.Close();
                }
                else
                {
                    // The device-information set is freed before throwing, since the normal
                    // cleanup at the end is skipped.
                    HIDImports.SetupDiDestroyDeviceInfoList(hdi);
                    throw (new Exception("SetupDiGetDeviceInterfaceDetail failed on index " + index.ToString()));
                }
            }
            // Only the no-match path raises the event here. On a match, events come from the read
            // loop.
            if (!found)
            {
                mFoundDevice = false;
                mTeldenexState.HaveDevice = false;
                if (OnTeldenexChanged != null)
                    OnTeldenexChanged(this, new TeldenexChangedEventArgs(mTeldenexState));
            }

            // Releases the SetupAPI device list; the chosen device's handle is not tied to it and
            // stays open.
            HIDImports.SetupDiDestroyDeviceInfoList(hdi);
        }

        /// <summary>
        /// Safe to call when nothing is open, since both members are null-checked. A pending read
        /// then completes with ObjectDisposedException or OperationCanceledException, which
        /// OnReadData catches without further action.
        /// </summary>
        public void Disconnect()
        {
            // Cleared first so that any command issued concurrently becomes a no-op in WriteReport
            // instead of writing to a closing stream.
            mFoundDevice = false;
            if (mStream != null)
                mStream.Close();
            if (mHandle != null)
                mHandle.Close();
        }
        /// <summary>
        /// Each read gets its own fresh 9-byte array, passed as the async state. This keeps one
        /// report's bytes from being overwritten by the next read while ParseInput is still
        /// decoding it.
        /// </summary>
        private void BeginAsyncRead()
        {
            if (mStream.CanRead)
            {
                byte[] buff = new byte[REPORT_LENGTH];
                mStream.BeginRead(buff, 0, REPORT_LENGTH, new AsyncCallback(OnReadData), buff);
            }
        }

        /// <summary>
        /// Completion callback for every read, running on a thread-pool thread. It re-arms the next
        /// read, parses the report and raises the change event when ParseInput reports something
        /// worth showing.
        /// </summary>
        private void OnReadData(IAsyncResult ar)
        {
            byte[] buff;
            buff = (byte[])ar.AsyncState;
            try
            {
                // EndRead rethrows any read failure, which drives the catch blocks below. The
                // report bytes themselves are already in buff.
                mStream.EndRead(ar);
                // The next read is queued before parsing so no report is missed while this one is
                // decoded. If EndRead threw, no new read is queued and the loop ends.
                BeginAsyncRead();
                if (ParseInput(buff))
                {
                    // Requires both a subscriber and mEnableVnxEvents, so bulk query sequences
                    // that disable events produce no per-reply notifications.
                    if (OnTeldenexChanged != null && this.mEnableVnxEvents)
                        OnTeldenexChanged(this, new TeldenexChangedEventArgs(mTeldenexState));
                }
            }
            catch (System.OperationCanceledException)
            {
                // Cancellation and disposal come from Disconnect closing the stream. They only end
                // the read loop and do not mark the device as lost.
                Debug.WriteLine("OperationCanceledException");
            }
            catch (System.ObjectDisposedException)
            {
                Debug.WriteLine("ObjectDisposedException");
            }
            catch (System.IO.IOException e)
            {
                // An IOException from the read is treated as the device being unplugged: writes
                // are disabled, HaveDevice is cleared and subscribers are told, even if events are
                // currently disabled.
                mFoundDevice = false;
                mTeldenexState.HaveDevice = false;
                if (OnTeldenexChanged != null)
                    OnTeldenexChanged(this, new TeldenexChangedEventArgs(mTeldenexState));
                Debug.WriteLine("Hot Remove handler: " + e.Message);
            }
        }
        /// <summary>
        /// Maps a bank number and an 8-bit channel mask to a 0-based channel index. For example,
        /// bank 2 with mask 0x01 gives ((2-1)&lt;&lt;3)+0 = 8. ParseInput always passes bank 0, so
        /// the mask path or the current Channel decides there.
        /// </summary>
        private int MaskToChannel(int bank, int mask)
        {
            int channel;

            // Clamps TotalChannels to 64 as a side effect on every call, which means on every
            // incoming report.
            if (mTeldenexState.TotalChannels > MAXCHAN)
                mTeldenexState.TotalChannels = MAXCHAN;
            // Single-channel devices always resolve to channel 0, whatever the mask says.
            if (!mTeldenexState.MultiChannel)
            {
                return 0;
            }
            if (bank != 0)
            {
                channel = ((bank - 1) << 3) + StatusMaskToChannel(mask);
            }
            else
            {
                // With bank 0 and a selected channel above 7, an 8-bit mask cannot name it, so the
                // currently selected channel is used instead. For example, if Channel is 12, any
                // mask gives 12.
                if (mTeldenexState.Channel > 7)
                {
                    channel = (int)mTeldenexState.Channel;
                }
                else
                {
                    channel = StatusMaskToChannel(mask);
                }
            }
            return channel;
        }

        /// <summary>
        /// Returns the position of the lowest set bit in the low 8 bits of mask. For example, mask
        /// 0x0C gives 2. Returns 0 when no bit is set, or on single-channel devices.
        /// </summary>
        private int StatusMaskToChannel(int mask)
        {
            if (!mTeldenexState.MultiChannel)
            {
                return 0;
            }
            // Only eight bits are examined, so higher mask bits are ignored.
            for (int i = 0; i < 8; i++)
            {
                if ((mask & 1) != 0)
                    return i;
                mask >>= 1;
            }
            return 0;
        }
        /// <summary>
        /// Marks every per-channel value as NO_DATA and every sweep or profile flag as false, and
        /// zeroes the network fields. This makes ChannelChangeReadUserSettings fetch everything
        /// again.
        /// </summary>
        private void ClearState()
        {
            for (uint i = 0; i < MAXCHAN; i++)
            {
                mTeldenexState.PhaseAngle[i] = NO_DATA;
                mTeldenexState.Frequency[i] = NO_DATA;
                mTeldenexState.DwellTime[i] = NO_DATA;
                mTeldenexState.DwellTime2[i] = NO_DATA;
                mTeldenexState.IdleTime[i] = NO_DATA;
                mTeldenexState.HoldTime[i] = NO_DATA;
                mTeldenexState.SweepStart[i] = NO_DATA;
                mTeldenexState.SweepEnd[i] = NO_DATA;
                mTeldenexState.PhaseStep[i] = NO_DATA;
                mTeldenexState.PhaseStep2[i] = NO_DATA;
                mTeldenexState.ProfileLength[i] = NO_DATA;
                mTeldenexState.ProfileDwell[i] = NO_DATA;
                mTeldenexState.ProfileIdle[i] = NO_DATA;
                mTeldenexState.ProfileIndex[i] = NO_DATA;
                mTeldenexState.SweepDirection[i] = false;
                mTeldenexState.SweepRepeat[i] = false;
                mTeldenexState.SweepBidirectional[i] = false;
                mTeldenexState.ProfileActive[i] = false;
                mTeldenexState.SweepDirectionOut[i] = false;
                mTeldenexState.SweepRepeatOut[i] = false;
                mTeldenexState.SweepBidirectionalOut[i] = false;
                mTeldenexState.ProfileActiveOut[i] = false;
                mTeldenexState.SweepActive[i] = false;
                mTeldenexState.ParamsChanged[i] = false;
                mTeldenexState.IP_Address = 0;
                mTeldenexState.IP_Gateway = 0;
                mTeldenexState.IP_Subnetmask = 0;
                mTeldenexState.IP_Port = 0;
                mTeldenexState.UseDHCP = false;
            }
        }
        /// <summary>
        /// Empties the whole profile cache, so the next read of any channel's profile goes to
        /// hardware.
        /// </summary>
        private void ClearProfileCache()
        {
            for (uint i = 0; i < MAXCHAN; i++)
            {
                HaveProfile[i] = false;
                C_Profile_Length[i] = NO_DATA;
                for (uint j = 0; j < 1000; j++)
                {
                    C_Profile[i, j] = 0;
                }
            }
        }
        /// <summary>
        /// Clamps angle to the device's [MinPhaseAngle, MaxPhaseAngle] range, then rounds down to a
        /// multiple of MinPhaseStep. With step 20 and max 7200, 7215 becomes 7200 and 1234 becomes
        /// 1220. A step of zero or less returns the input unchanged, which also avoids dividing by
        /// zero.
        /// </summary>
        public uint ValidateAngle(uint angle)
        {
            if (mTeldenexState.RFDevParameters.MinPhaseStep <= 0)
            {
                return angle;
            }
            uint minPhaseStep = (uint)mTeldenexState.RFDevParameters.MinPhaseStep;
            if (angle < mTeldenexState.RFDevParameters.MinPhaseAngle)
            {
                angle = mTeldenexState.RFDevParameters.MinPhaseAngle;
            }
            if (angle > mTeldenexState.RFDevParameters.MaxPhaseAngle)
            {
                angle = mTeldenexState.RFDevParameters.MaxPhaseAngle;
            }
            // Integer division followed by multiplication truncates toward zero, so values are
            // always rounded down, never to the nearest step.
            angle /= minPhaseStep;
            return (minPhaseStep * angle);
        }
        /// <summary>
        /// Decodes one incoming report into mTeldenexState and returns whether subscribers should
        /// be notified. Multi-byte values are little-endian in bytes 3 to 6, and byte 8 carries
        /// either a channel mask or status bits. Query replies also set mReadDone to release the
        /// waiting query method.
        /// </summary>
        private bool ParseInput(byte[] buff)
        {
            int check, ri;
            int channel = 0;
            int bank = 0;
            bool result = true;
            bool we_had_sweep = false;
            uint old_data;
            // Byte 1 is the report type. Values outside the enum still cast and reach the default
            // branch.
            InputReport report = (InputReport)buff[1];

            // Default channel for the reply cases, computed from byte 8. HR8Status overrides it
            // with its own decoding, and the PSStatus case ignores it and always writes channel 0.
            channel = MaskToChannel(bank, buff[8]);

            switch (report)
            {
                // Status report for single-channel units; every field is written to index 0. It
                // returns true unconditionally, so each such report notifies subscribers.
                case InputReport.PSStatus:
                    // FrameNumber keeps the low 11 bits of the dword, a 0 to 2047 counter, which
                    // come from byte 3 and the low three bits of byte 4.
                    mTeldenexState.FrameNumber = ReportToDword(buff);
                    mTeldenexState.FrameNumber = mTeldenexState.FrameNumber & 0x7FF;
                    // The current phase angle is a 16-bit little-endian value in bytes 6 and 7.
                    ri = (buff[7] << 8) | buff[6];
                    mTeldenexState.PhaseAngle[0] = (uint)ri;
                    // Byte 8 status bits: 0x04 set means the sweep runs in reverse. The same bit
                    // layout is built for sending by StartSweep and StartProfile.
                    check = 4;
                    check &= buff[8];
                    if (check != 0)
                        mTeldenexState.SweepDirection[0] = false; //reverse
                    else
                        mTeldenexState.SweepDirection[0] = true; //forward
                    // 0x02 is the repeat bit, matching the value 2 that StartSweep sends for
                    // repeat mode.
                    check = 2;
                    check &= buff[8];
                    if (check != 0)
                        mTeldenexState.SweepRepeat[0] = true;
                    else
                        mTeldenexState.SweepRepeat[0] = false;
                    // 0x40 flags that the device's parameters changed.
                    check = 0x40;
                    check &= buff[8];
                    if (check != 0)
                        mTeldenexState.ParamsChanged[0] = true;
                    else
                        mTeldenexState.ParamsChanged[0] = false;
                    // Either of the two low bits, 0x01 once or 0x02 repeat, means a sweep is
                    // running.
                    check = 3;
                    check &= buff[8];
                    if (check != 0)
                        mTeldenexState.SweepActive[0] = true;
                    else
                        mTeldenexState.SweepActive[0] = false;
                    // 0x80 means a profile is running, matching the bit StartProfile adds.
                    check = 0x80;
                    check &= buff[8];
                    if (check != 0)
                        mTeldenexState.ProfileActive[0] = true;
                    else
                        mTeldenexState.ProfileActive[0] = false;
                    // 0x10 is the bidirectional-sweep bit.
                    check = 0x10;
                    check &= buff[8];
                    if (check != 0)
                        mTeldenexState.SweepBidirectional[0] = true;
                    else
                        mTeldenexState.SweepBidirectional[0] = false;
                    // Profile position from byte 5, capped at 49, the last index of the 50-element
                    // profile these units use.
                    mTeldenexState.ProfileIndex[0] = buff[5];
                    if (mTeldenexState.ProfileIndex[0] > 49)
                        mTeldenexState.ProfileIndex[0] = 49;
                    break;
                // Status report for multi-channel units. It decodes which channel it describes,
                // updates that channel and notifies only when something visible changed on the
                // currently selected channel.
                case InputReport.HR8Status:
                    // Starts false and is raised only when a sweep flag, the profile flag, the
                    // phase angle or the profile index actually changes.
                    result = false;		// don't update GUI on these
                    FrameNumber = ReportToDword(buff);
                    FrameNumber &= 0x000007FF;
                    // Byte 4 holds a channel bit in its high nibble. When bit 3 is set, the nibble
                    // is kept in place, giving channels 4 to 7; otherwise it is shifted down,
                    // giving 0 to 3. For example, 0x28 yields channel 5 and 0x20 yields channel 1.
                    check = buff[4];
                    if ((check & 8) != 0)
                    {
                        check &= 0xF0;
                    }
                    else
                    {
                        check >>= 4;
                    }
                    // The lowest set bit picks the channel. If none is set, the channel from
                    // MaskToChannel stays.
                    for (int i = 0; i < 8; i++)
                    {
                        if ((check & 1) == 1)
                        {
                            channel = i;
                            break;
                        }
                        check >>= 1;
                    }
                    // On expansion-bus devices, the low three bits of byte 2 give the bank, and
                    // each bank adds 8. For example, byte 2 = 2 with local channel 3 gives channel
                    // 19.
                    if (mTeldenexState.HasExpansionBus)
                    {
                        // the bank bits give the offset of the local channel
                        check = ((buff[2] & 7));
                        channel += (check << 3);
                    }

                    // Sweep activity is compared with its previous value so that a start or stop
                    // alone triggers an update.
                    check = buff[8] & 3;
                    we_had_sweep = mTeldenexState.SweepActive[channel];
                    if (check != 0)
                        mTeldenexState.SweepActive[channel] = true;
                    else
                        mTeldenexState.SweepActive[channel] = false;
                    if (we_had_sweep != mTeldenexState.SweepActive[channel]) result = true;

                    // The angle is passed through ValidateAngle before comparison, so out-of-range
                    // or off-step raw values are clamped and rounded the same way as values set
                    // locally.
                    old_data = mTeldenexState.PhaseAngle[channel];
                    ri = (buff[7] << 8) | buff[6];
                    mTeldenexState.PhaseAngle[channel] = ValidateAngle((uint)ri);
                    if (old_data != mTeldenexState.PhaseAngle[channel])
                        result = true;
                    check = 4;
                    check &= buff[8];
                    if (check != 0)
                        mTeldenexState.SweepDirection[channel] = false;
                    else
                        mTeldenexState.SweepDirection[channel] = true;
                    check = 2;
                    check &= buff[8];
                    if (check != 0)
                        mTeldenexState.SweepRepeat[channel] = true;
                    else
                        mTeldenexState.SweepRepeat[channel] = false;
                    check = 0x40;
                    check &= buff[8];
                    if (check != 0)
                        mTeldenexState.ParamsChanged[channel] = true;
                    else
                        mTeldenexState.ParamsChanged[channel] = false;
                    check = 3;
                    check &= buff[8];
                    we_had_sweep = mTeldenexState.SweepActive[channel];
                    if (check != 0)
                        mTeldenexState.SweepActive[channel] = true;
                    else
                        mTeldenexState.SweepActive[channel] = false;
                    if (we_had_sweep != mTeldenexState.SweepActive[channel]) result = true;

                    check = 0x80;
                    check &= buff[8];
                    we_had_sweep = mTeldenexState.ProfileActive[channel];
                    if (check != 0)
                        mTeldenexState.ProfileActive[channel] = true;
                    else
                        mTeldenexState.ProfileActive[channel] = false;
                    if (we_had_sweep != mTeldenexState.ProfileActive[channel])
                        result = true;

                    check = 0x10;
                    check &= buff[8];
                    if (check != 0)
                        mTeldenexState.SweepBidirectional[channel] = true;
                    else
                        mTeldenexState.SweepBidirectional[channel] = false;

                    // Profile index is 10 bits: bits 4 and 5 of byte 2 become bits 8 and 9, and
                    // byte 5 supplies the low byte. For example, byte 2 = 0x10 and byte 5 = 0x2C
                    // give 0x100 | 0x2C = 300.
                    old_data = mTeldenexState.ProfileIndex[channel];
                    check = (buff[2] << 4) & 0x300;
                    check |= buff[5];
                    mTeldenexState.ProfileIndex[channel] = (uint)check;
                    // Capped at ProfileMaxLength - 1 so it always indexes inside the configured
                    // profile length.
                    if (mTeldenexState.ProfileIndex[channel] >= mTeldenexState.ProfileMaxLength)
                        mTeldenexState.ProfileIndex[channel] = mTeldenexState.ProfileMaxLength - 1;
                    if (old_data != mTeldenexState.ProfileIndex[channel])
                        result = true;

                    // skip other channels now, we will all get updates anyway
                    if (channel != mTeldenexState.Channel) result = false;
                    break;

                // Reply to ReadVnxModel: the 32-bit serial number is stored both as decimal text
                // and as an int.
                case InputReport.SerNum:
                    long lt;
                    lt = ReportToDword(buff);
                    mTeldenexState.RFDevParameters.VnxSerialNumber = lt.ToString();
                    mTeldenexState.SerialNumber = (int)lt;
                    this.mReadDone.Set();
                    Debug.WriteLine("Serial Number: " + mTeldenexState.RFDevParameters.VnxSerialNumber);
                    break;

                case InputReport.SWVer:
                    string s;
                    // Byte 2 gives the string length and the UTF-8 text starts at byte 3, so at
                    // most six bytes of text fit in one report.
                    s = System.Text.Encoding.UTF8.GetString(buff, 3, buff[2]);
                    mTeldenexState.RFDevParameters.VnxSwversion = s;
                    this.mReadDone.Set();
                    Debug.WriteLine("SW Version: " + mTeldenexState.RFDevParameters.VnxSwversion);
                    break;

                // This and the similar cases below store a 32-bit reply for the channel from
                // MaskToChannel and release the pending query.
                case InputReport.AStart:
                    mTeldenexState.SweepStart[channel] = ReportToDword(buff);
                    this.mReadDone.Set();
                    Debug.WriteLine("Astart Query Report: " + report.ToString() + " Value: " + mTeldenexState.SweepStart[channel].ToString());
                    break;

                case InputReport.AStop:
                    mTeldenexState.SweepEnd[channel] = ReportToDword(buff);
                    this.mReadDone.Set();
                    Debug.WriteLine("Astop Query Report: " + report.ToString() + " Value: " + mTeldenexState.SweepEnd[channel].ToString());
                    break;

                case InputReport.AStep:
                    mTeldenexState.PhaseStep[channel] = ReportToDword(buff);
                    this.mReadDone.Set();
                    Debug.WriteLine("Astep Query Report: " + report.ToString() + " Value: " + mTeldenexState.PhaseStep[channel].ToString());
                    break;

                case InputReport.AStep2:
                    mTeldenexState.PhaseStep2[channel] = ReportToDword(buff);
                    this.mReadDone.Set();
                    Debug.WriteLine("Astep2 Query Report: " + report.ToString() + " Value: " + mTeldenexState.PhaseStep2[channel].ToString());
                    break;

                case InputReport.ADwell:
                    mTeldenexState.DwellTime[channel] = ReportToDword(buff);
                    this.mReadDone.Set();
                    Debug.WriteLine("Dwell Time Report: " + report.ToString() + " Value: " + mTeldenexState.DwellTime[channel].ToString());
                    break;

                case InputReport.ADwell2:
                    mTeldenexState.DwellTime2[channel] = ReportToDword(buff);
                    this.mReadDone.Set();
                    Debug.WriteLine("Dwell2 Time Report: " + report.ToString() + " Value: " + mTeldenexState.DwellTime2[channel].ToString());
                    break;

                case InputReport.AIdle:
                    mTeldenexState.IdleTime[channel] = ReportToDword(buff);
                    this.mReadDone.Set();
                    Debug.WriteLine("Aidle Query Report: " + report.ToString() + " Value: " + mTeldenexState.IdleTime[channel].ToString());
                    break;

                case InputReport.AHold:
                    mTeldenexState.HoldTime[channel] = ReportToDword(buff);
                    this.mReadDone.Set();
                    Debug.WriteLine("AHold Query Report: " + report.ToString() + " Value: " + mTeldenexState.HoldTime[channel].ToString());
                    break;

                // The profile length reply is clamped to 1000 on the multi-channel group and 50 on
                // the others, matching the ProfileMaxLength values that ReadCalibration assigns.
                case InputReport.AProfileNum:
                    mTeldenexState.ProfileLength[channel] = ReportToDword(buff);
                    if (mTeldenexState.DeviceType == PID5 || mTeldenexState.DeviceType == PID6 || mTeldenexState.DeviceType == PID7 || mTeldenexState.DeviceType == PID8 || mTeldenexState.DeviceType == PID9 || mTeldenexState.DeviceType == PID10)
                    {
                        if (mTeldenexState.ProfileLength[channel] > 1000)
                            mTeldenexState.ProfileLength[channel] = 1000;
                    }
                    else
                    {
                        if (mTeldenexState.ProfileLength[channel] > 50)
                            mTeldenexState.ProfileLength[channel] = 50;
                    }
                    this.mReadDone.Set();
                    Debug.WriteLine("Profile Length Query Report: " + report.ToString() + " Value: " + mTeldenexState.ProfileLength[channel].ToString());
                    break;

                // Profile element reply, stored in the single shared Profile array. The caller
                // knows which channel it requested, since the array is not per channel.
                case InputReport.AProfile:
                    if (mTeldenexState.DeviceType == PID5 || mTeldenexState.DeviceType == PID6 || mTeldenexState.DeviceType == PID7 || mTeldenexState.DeviceType == PID8 || mTeldenexState.DeviceType == PID9 || mTeldenexState.DeviceType == PID10)
                    {
                        // Multi-channel units return a 10-bit index in byte 5 plus the low two
                        // bits of byte 6. For example, byte 6 = 0x01 and byte 5 = 0xF4 give 500.
                        // Values above 999 are pinned to 999.
                        check = buff[6] & 3;
                        ri = (check << 8) | buff[5];
                        if (ri < 0 || ri > 999)
                            ri = 999;
                    }
                    else
                    {
                        // Other units return the index in byte 7, with values above 49 pinned to
                        // 49.
                        ri = buff[7];
                        if (ri > 49 || ri < 0)
                            ri = 49;
                    }
                    // The element value is the 16-bit little-endian word in bytes 3 and 4.
                    mTeldenexState.Profile[ri] = (ushort)ReportToWord(buff);
                    this.mReadDone.Set();
                    Debug.WriteLine("Profile Element Query Report: " + report.ToString() + " Value: " + mTeldenexState.Profile[ri].ToString());
                    break;

                case InputReport.AProfileDwell:
                    mTeldenexState.ProfileDwell[channel] = ReportToDword(buff);
                    this.mReadDone.Set();
                    Debug.WriteLine("AProfileDwell Query Report: " + report.ToString() + " Value: " + mTeldenexState.ProfileDwell[channel].ToString());
                    break;

                case InputReport.AProfileIdle:
                    mTeldenexState.ProfileIdle[channel] = ReportToDword(buff);
                    this.mReadDone.Set();
                    Debug.WriteLine("AProfileIdle Query Report: " + report.ToString() + " Value: " + mTeldenexState.ProfileIdle[channel].ToString());
                    break;

                case InputReport.Frequency:
                    mTeldenexState.Frequency[channel] = ReportToDword(buff);
                    this.mReadDone.Set();
                    Debug.WriteLine("Frequency Query Report: " + report.ToString() + " Value: " + mTeldenexState.Frequency[channel].ToString());
                    break;

                case InputReport.PSPhaseAngle:
                    mTeldenexState.PhaseAngle[channel] = ReportToDword(buff);
                    this.mReadDone.Set();
                    Debug.WriteLine("Phase Angle Query Report: " + report.ToString() + " Value: " + mTeldenexState.PhaseAngle[channel].ToString());
                    break;

                case InputReport.MinFreq:
                    mTeldenexState.RFDevParameters.MinimumFrequency = (int)ReportToDword(buff);
                    this.mReadDone.Set();
                    Debug.WriteLine("Min Frequency Query Report: " + report.ToString() + " Value: " + mTeldenexState.RFDevParameters.MinimumFrequency.ToString());
                    break;

                case InputReport.MaxFreq:
                    mTeldenexState.RFDevParameters.MaximumFrequency = (int)ReportToDword(buff);
                    this.mReadDone.Set();
                    Debug.WriteLine("Max Frequency Query Report: " + report.ToString() + " Value: " + mTeldenexState.RFDevParameters.MaximumFrequency.ToString());
                    break;

                case InputReport.MinPhaseAngle:
                    mTeldenexState.RFDevParameters.MinPhaseAngle = ReportToDword(buff);
                    this.mReadDone.Set();
                    Debug.WriteLine("Min Phase Angle Query Report: " + report.ToString() + " Value: " + mTeldenexState.RFDevParameters.MinPhaseAngle.ToString());
                    break;

                case InputReport.MaxPhaseAngle:
                    mTeldenexState.RFDevParameters.MaxPhaseAngle = ReportToDword(buff);
                    this.mReadDone.Set();
                    Debug.WriteLine("Max Phase Angle Query Report: " + report.ToString() + " Value: " + mTeldenexState.RFDevParameters.MaxPhaseAngle.ToString());
                    break;

                // Byte 3 is a one-based global channel, where 0 means channel 0. Any nonzero value
                // also marks the device as having an expansion bus. The result is capped at 63 to
                // fit the 64-entry arrays.
                case InputReport.HRChannel:
                    if (buff[3] > 0)
                    {
                        mTeldenexState.GlobalChannel = (uint)buff[3] - 1;
                        if (!mTeldenexState.HasExpansionBus)
                        {
                            mTeldenexState.HasExpansionBus = true;
                        }
                    }
                    else
                    {
                        mTeldenexState.GlobalChannel = 0;
                    }
                    if (mTeldenexState.GlobalChannel > 0x3F)
                    {
                        mTeldenexState.GlobalChannel = 0x3F;
                    }
                    // Byte 4 counts expansion channels, which are added to the local ones. For
                    // example, 16 expansion channels on an 8-channel unit give 24.
                    mTeldenexState.TotalChannels = (uint)(buff[4] + mTeldenexState.RFDevParameters.MaxChannel);
                    mTeldenexState.ActiveBank = buff[7];
                    this.mReadDone.Set();
                    Debug.WriteLine("HR Channel Report: " + report.ToString() + " Global Channel: " + mTeldenexState.GlobalChannel.ToString() + " Expansion Channels: " + buff[4].ToString());
                    break;

                // Only parameter 1, the bank ID, is decoded, but the wait is released for any
                // parameter reply.
                case InputReport.Params:
                    if (buff[3] == 1)
                    {
                        mTeldenexState.BankID = buff[4];
                        Debug.WriteLine("Get Parameter Query: " + buff[3].ToString() + " Bank ID Value: " + mTeldenexState.BankID.ToString());
                    }
                    this.mReadDone.Set();
                    break;

                case InputReport.IPAddr:
                    mTeldenexState.IP_Address = ReportToDword(buff);
                    this.mReadDone.Set();
                    Debug.WriteLine("IP Address Query Report: " + report.ToString() + " Value: " + mTeldenexState.IP_Address.ToString("X8"));
                    break;

                case InputReport.IPMask:
                    mTeldenexState.IP_Subnetmask = ReportToDword(buff);
                    this.mReadDone.Set();
                    Debug.WriteLine("IP Subnet Mask Query Report: " + report.ToString() + " Value: " + mTeldenexState.IP_Subnetmask.ToString("X8"));
                    break;

                case InputReport.IPGateway:
                    mTeldenexState.IP_Gateway = ReportToDword(buff);
                    this.mReadDone.Set();
                    Debug.WriteLine("IP Gateway Address Query Report: " + report.ToString() + " Value: " + mTeldenexState.IP_Gateway.ToString("X8"));
                    break;

                // The six bytes 3 to 8 are packed big-endian into a 48-bit value, so byte 3 ends
                // up as the most significant byte.
                case InputReport.IPMacAddress:
                    mTeldenexState.RFDevParameters.MAC_Address = buff[3];
                    mTeldenexState.RFDevParameters.MAC_Address <<= 8;
                    mTeldenexState.RFDevParameters.MAC_Address |= buff[4];
                    mTeldenexState.RFDevParameters.MAC_Address <<= 8;
                    mTeldenexState.RFDevParameters.MAC_Address |= buff[5];
                    mTeldenexState.RFDevParameters.MAC_Address <<= 8;
                    mTeldenexState.RFDevParameters.MAC_Address |= buff[6];
                    mTeldenexState.RFDevParameters.MAC_Address <<= 8;
                    mTeldenexState.RFDevParameters.MAC_Address |= buff[7];
                    mTeldenexState.RFDevParameters.MAC_Address <<= 8;
                    mTeldenexState.RFDevParameters.MAC_Address |= buff[8];
                    this.mReadDone.Set();
                    Debug.WriteLine("MAC Address Query Report: " + report.ToString() + " Value: " + mTeldenexState.RFDevParameters.MAC_Address.ToString("X12"));
                    break;

                // Any nonzero mode byte means DHCP; zero means a static address.
                case InputReport.IPMode:
                    check = buff[3];
                    if (check == 0)
                        mTeldenexState.UseDHCP = false;
                    else
                        mTeldenexState.UseDHCP = true;
                    this.mReadDone.Set();
                    Debug.WriteLine("DHCP Mode Report: " + report.ToString() + " Value: " + mTeldenexState.UseDHCP.ToString());
                    break;

                // A port value above 65535 cannot be a TCP port and is replaced with 80.
                case InputReport.IPPort:
                    mTeldenexState.IP_Port = ReportToDword(buff);
                    if (mTeldenexState.IP_Port > 65535)
                        mTeldenexState.IP_Port = 80;
                    this.mReadDone.Set();
                    Debug.WriteLine("Http Port Query Report: " + report.ToString() + " Value: " + mTeldenexState.IP_Port.ToString());
                    break;

                // Unknown report types neither set mReadDone nor notify subscribers, so a query
                // answered this way simply times out.
                default:
                    Debug.WriteLine("Unknown report type: " + report.ToString());
                    return false;
            }
            return result;
        }

        /// <summary>
        /// Loads fixed per-model limits by product ID, then asks the device for its serial number
        /// and, on multi-channel units, its firmware version. Events are suppressed for its
        /// duration.
        /// </summary>
        private void ReadCalibration()
        {
            // The defaults below suit single-channel units: step 1, range 0 to 360, one channel
            // and 50 profile entries. Only the multi-channel cases override them.
            this.mEnableVnxEvents = false;
            mTeldenexState.MultiChannel = false;
            mTeldenexState.BankID = 0;
            mTeldenexState.RFDevParameters.MinPhaseStep = 1;
            mTeldenexState.RFDevParameters.MinPhaseAngle = 0;
            mTeldenexState.RFDevParameters.MaxPhaseAngle = 360;
            mTeldenexState.RFDevParameters.MaxChannel = 1;
            mTeldenexState.RFDevParameters.UnitScale = 1;
            mTeldenexState.ProfileMaxLength = 50;
            mTeldenexState.ProfileMaxLengthSaved = 50;

            // Each product ID fixes the frequency range and a model string. The multi-channel
            // group also sets the scale, step, channel count and profile limits.
            switch (this.mTeldenexState.DeviceType)
            {
                case PID1:
                    mTeldenexState.RFDevParameters.MinimumFrequency = 0x9c40;// 40000;
                    mTeldenexState.RFDevParameters.MaximumFrequency = 0x13880;// 80000;
                    mTeldenexState.RFDevParameters.VnxModel = "LPS-802";
                    break;

                case PID2:
                    mTeldenexState.RFDevParameters.MinimumFrequency = 0x13880;// 80000;
                    mTeldenexState.RFDevParameters.MaximumFrequency = 0x1d4c0;// 120000;
                    mTeldenexState.RFDevParameters.VnxModel = "LPS-123";
                    break;

                case PID3:
                    mTeldenexState.RFDevParameters.MinimumFrequency = 0x4e20;// 20000;
                    mTeldenexState.RFDevParameters.MaximumFrequency = 0x9c40;// 40000;
                    mTeldenexState.RFDevParameters.VnxModel = "LPS-402";
                    break;

                case PID4:
                    mTeldenexState.RFDevParameters.MinimumFrequency = 0x2710;// 10000;
                    mTeldenexState.RFDevParameters.MaximumFrequency = 0x4e20;// 20000;
                    mTeldenexState.RFDevParameters.VnxModel = "LPS-202";
                    break;

                // Multi-channel models use a unit scale and minimum step of 20 and a 7200 maximum,
                // which is 360 × 20. They allow 1000 profile entries in memory, of which 25 are
                // counted as saved.
                case PID5:
                    mTeldenexState.RFDevParameters.MinimumFrequency = 0x9c40;// 40000;
                    mTeldenexState.RFDevParameters.MaximumFrequency = 0x13880;// 80000;
                    mTeldenexState.RFDevParameters.UnitScale = 20;
                    mTeldenexState.RFDevParameters.MinPhaseStep = 20;
                    mTeldenexState.RFDevParameters.MaxPhaseAngle = 0x1c20;// 7200;
                    mTeldenexState.MultiChannel = true;
                    mTeldenexState.RFDevParameters.MaxChannel = 4;
                    mTeldenexState.ProfileMaxLength = 1000;
                    mTeldenexState.ProfileMaxLengthSaved = 25;
                    mTeldenexState.RFDevParameters.VnxModel = "LPS-802-4";
                    break;

                case PID6:
                    mTeldenexState.RFDevParameters.MinimumFrequency = 0x9c40;// 40000;
                    mTeldenexState.RFDevParameters.MaximumFrequency = 0x13880;// 80000;
                    mTeldenexState.RFDevParameters.UnitScale = 20;
                    mTeldenexState.RFDevParameters.MinPhaseStep = 20;
                    mTeldenexState.RFDevParameters.MaxPhaseAngle = 0x1c20;// 7200;
                    mTeldenexState.MultiChannel = true;
                    mTeldenexState.RFDevParameters.MaxChannel = 8;
                    mTeldenexState.ProfileMaxLength = 1000;
                    mTeldenexState.ProfileMaxLengthSaved = 25;
                    mTeldenexState.RFDevParameters.VnxModel = "LPS-802-8";
                    break;

                case PID7:
                    mTeldenexState.RFDevParameters.MinimumFrequency = 0x4e20;// 20000;
                    mTeldenexState.RFDevParameters.MaximumFrequency = 0x9c40;// 40000;
                    mTeldenexState.RFDevParameters.UnitScale = 20;
                    mTeldenexState.RFDevParameters.MinPhaseStep = 20;
                    mTeldenexState.RFDevParameters.MaxPhaseAngle = 0x1c20;// 7200;
                    mTeldenexState.MultiChannel = true;
                    mTeldenexState.RFDevParameters.MaxChannel = 4;
                    mTeldenexState.ProfileMaxLength = 1000;
                    mTeldenexState.ProfileMaxLengthSaved = 25;
                    mTeldenexState.RFDevParameters.VnxModel = "LPS-402-4";
                    break;

                case PID8:
                    mTeldenexState.RFDevParameters.MinimumFrequency = 0x4e20;// 20000;
                    mTeldenexState.RFDevParameters.MaximumFrequency = 0x9c40;// 40000;
                    mTeldenexState.RFDevParameters.UnitScale = 20;
                    mTeldenexState.RFDevParameters.MinPhaseStep = 20;
                    mTeldenexState.RFDevParameters.MaxPhaseAngle = 0x1c20;// 7200;
                    mTeldenexState.MultiChannel = true;
                    mTeldenexState.RFDevParameters.MaxChannel = 8;
                    mTeldenexState.ProfileMaxLength = 1000;
                    mTeldenexState.ProfileMaxLengthSaved = 25;
                    mTeldenexState.RFDevParameters.VnxModel = "LPS-402-8";
                    break;

                case PID9:
                    mTeldenexState.RFDevParameters.MinimumFrequency = 0x2710;// 10000;
                    mTeldenexState.RFDevParameters.MaximumFrequency = 0x4e20;// 20000;
                    mTeldenexState.RFDevParameters.UnitScale = 20;
                    mTeldenexState.RFDevParameters.MinPhaseStep = 20;
                    mTeldenexState.RFDevParameters.MaxPhaseAngle = 0x1c20;// 7200;
                    mTeldenexState.MultiChannel = true;
                    mTeldenexState.RFDevParameters.MaxChannel = 4;
                    mTeldenexState.ProfileMaxLength = 1000;
                    mTeldenexState.ProfileMaxLengthSaved = 25;
                    mTeldenexState.RFDevParameters.VnxModel = "LPS-202-4";
                    break;

                case PID10:
                    mTeldenexState.RFDevParameters.MinimumFrequency = 0x2710;// 10000;
                    mTeldenexState.RFDevParameters.MaximumFrequency = 0x4e20;// 20000;
                    mTeldenexState.RFDevParameters.UnitScale = 20;
                    mTeldenexState.RFDevParameters.MinPhaseStep = 20;
                    mTeldenexState.RFDevParameters.MaxPhaseAngle = 0x1c20;// 7200;
                    mTeldenexState.MultiChannel = true;
                    mTeldenexState.RFDevParameters.MaxChannel = 8;
                    mTeldenexState.ProfileMaxLength = 1000;
                    mTeldenexState.ProfileMaxLengthSaved = 25;
                    mTeldenexState.RFDevParameters.VnxModel = "LPS-202-8";
                    break;

                // Unrecognised IDs keep the defaults with a zero frequency range. This cannot
                // happen after Connect, which accepts only listed IDs.
                default:
                    mTeldenexState.RFDevParameters.MinimumFrequency = 0;
                    mTeldenexState.RFDevParameters.MaximumFrequency = 0;
                    mTeldenexState.RFDevParameters.VnxModel = "Unknown";
                    break;
            }
            // Gives the device time after the channel selection in Connect before the first query.
            Thread.Sleep(100);
            //Switched to two calls due to interleaving with the channel set
            ReadVnxModel();
            ReadVnxModel();

            // The firmware version query is only sent to the multi-channel group.
            if (mTeldenexState.DeviceType == PID5 || mTeldenexState.DeviceType == PID6 || mTeldenexState.DeviceType == PID7 || mTeldenexState.DeviceType == PID8 || mTeldenexState.DeviceType == PID9 || mTeldenexState.DeviceType == PID10)
            {
                ReadVnxSWVersion();
            }

            // Events are re-enabled even though Connect continues with further queries afterwards.
            this.mEnableVnxEvents = true;
        }

        /// <summary>
        /// Reads every setting and the profile of the selected channel from hardware, using the
        /// profile cache when it already holds that channel. Events are off for the duration, so
        /// subscribers see no notifications until the next report after it finishes.
        /// </summary>
        private void ReadUserSettings()
        {
            uint i, channel;
            uint max_len = mTeldenexState.ProfileMaxLength;

            // A ProfileMaxLength above 1000 would overrun C_Profile, so it is clamped, and the
            // clamp is also written back to the state.
            if (max_len > 1000)
            {
                max_len = 1000;
                Debug.WriteLine("*** ERROR *** Bad ProfileMaxLength: " + mTeldenexState.ProfileMaxLength.ToString());
                mTeldenexState.ProfileMaxLength = 1000;
            }
            // An out-of-range selected channel falls back to channel 0 before being used as an
            // index.
            if (mTeldenexState.Channel >= mTeldenexState.TotalChannels)
                mTeldenexState.Channel = 0;

            channel = mTeldenexState.Channel;

            mEnableVnxEvents = false;
            // Each call sends a query and blocks for up to 2.5 seconds, so this sequence can take
            // up to about 25 seconds on a silent device.
            GetDwellTime();
            GetIdleTime();
            GetDwellTime2();
            GetHoldTime();
            GetStartRamp();
            GetEndRamp();
            GetPhaseStep();
            GetFrequency();

            // The length reply is clamped again to the local maximum before it bounds the profile
            // loops below.
            GetProfileLength();
            if (mTeldenexState.ProfileLength[channel] > max_len)
            {
                mTeldenexState.ProfileLength[channel] = max_len;
            }
            GetProfileDwellTime();
            GetProfileIdleTime();

            // With a cached profile, elements are copied from the cache and no profile queries are
            // sent.
            if (HaveProfile[channel])
            {
                for (i = 0; i < mTeldenexState.ProfileLength[channel]; i++)
                {
                    mTeldenexState.Profile[i] = C_Profile[channel, i];
                }
            }
            else
            {
                // Entries are zeroed in Profile and marked NO_DATA_SHORT in the cache before
                // fetching, so any element whose reply never arrives stays zero in Profile.
                for (i = 0; i < mTeldenexState.ProfileLength[channel]; i++)
                {
                    mTeldenexState.Profile[i] = 0;
                    C_Profile[channel, i] = NO_DATA_SHORT;
                }
                // Fetches one element per query; the replies land in mTeldenexState.Profile
                // through ParseInput.
                GetHWProfile();
                for (i = 0; i < mTeldenexState.ProfileLength[channel]; i++)
                {
                    C_Profile[channel, i] = mTeldenexState.Profile[i];
                }
                C_Profile_Length[channel] = mTeldenexState.ProfileLength[channel];
                // From here on, channel switches reuse this cache unless the hardware reports a
                // longer profile.
                HaveProfile[channel] = true;
            }
            mEnableVnxEvents = true;
        }

        /// <summary>
        /// Variant of ReadUserSettings for after a channel switch. It queries only the fields still
        /// holding NO_DATA and extends the cached profile only as far as the hardware length
        /// requires.
        /// </summary>
        public void ChannelChangeReadUserSettings()  // Don't read settings that we will be overwriting anyway
        {
            uint i, max_hw_len, channel;
            uint max_len = mTeldenexState.ProfileMaxLength;

            if (max_len > 1000)
            {
                max_len = 1000;
                Debug.WriteLine("*** ERROR *** Bad ProfileMaxLength: " + mTeldenexState.ProfileMaxLength.ToString());
                mTeldenexState.ProfileMaxLength = 1000;
            }
            // Unlike ReadUserSettings, an out-of-range channel is pulled down to the last valid
            // channel rather than to 0.
            if (mTeldenexState.Channel >= mTeldenexState.TotalChannels)
                mTeldenexState.Channel = mTeldenexState.TotalChannels - 1;

            channel = mTeldenexState.Channel;

            mEnableVnxEvents = false;

            // Each value is queried only if it still holds the NO_DATA sentinel from ClearState,
            // so values already read or set locally are kept.
            if (mTeldenexState.DwellTime[channel] == NO_DATA)
                GetDwellTime();
            if (mTeldenexState.IdleTime[channel] == NO_DATA)
                GetIdleTime();
            if (mTeldenexState.DwellTime2[channel] == NO_DATA)
                GetDwellTime2();
            if (mTeldenexState.HoldTime[channel] == NO_DATA)
                GetHoldTime();
            if (mTeldenexState.SweepStart[channel] == NO_DATA)
                GetStartRamp();
            if (mTeldenexState.SweepEnd[channel] == NO_DATA)
                GetEndRamp();
            if (mTeldenexState.PhaseStep[channel] == NO_DATA)
                GetPhaseStep();
            // The phase angle is queried only on multi-channel units. Single-channel units receive
            // it through their status reports.
            if (mTeldenexState.MultiChannel)
            {
                if (mTeldenexState.PhaseAngle[channel] == NO_DATA)
                    GetPhaseAngle();
            }
            if (mTeldenexState.Frequency[channel] == NO_DATA)
                GetFrequency();
            if (mTeldenexState.ProfileLength[channel] == NO_DATA)
                GetProfileLength();
            if (mTeldenexState.ProfileLength[channel] > max_len)
            {
                mTeldenexState.ProfileLength[channel] = max_len;
            }
            // Captured after clamping; this length decides which of the three profile cases below
            // applies.
            max_hw_len = mTeldenexState.ProfileLength[channel];
            if (mTeldenexState.ProfileDwell[channel] == NO_DATA)
                GetProfileDwellTime();
            if (mTeldenexState.ProfileIdle[channel] == NO_DATA)
                GetProfileIdleTime();

            // First case: the cache already holds at least as many elements as the hardware
            // length, so everything is copied and nothing is queried.
            if (HaveProfile[channel] && !(max_hw_len > C_Profile_Length[channel]))
            {
                for (i = 0; i < max_hw_len; i++)
                {
                    mTeldenexState.Profile[i] = C_Profile[channel, i];
                }
            }
            else if (HaveProfile[channel] && (max_hw_len > C_Profile_Length[channel]))
            {
                // Second case: the cache is shorter than the hardware profile. Cached elements are
                // copied and only the tail is fetched. For example, with a cache of 10 and a
                // length of 25, elements 0 to 9 are copied and 10 to 24 are queried.
                for (i = 0; i < C_Profile_Length[channel]; i++)
                {
                    mTeldenexState.Profile[i] = C_Profile[channel, i];
                }

                // Each fetched element goes into Profile through ParseInput and is then copied
                // into the cache.
                for (i = C_Profile_Length[channel]; i < max_hw_len; i++)
                {
                    GetProfileElement(i);
                    C_Profile[channel, i] = mTeldenexState.Profile[i];
                }

                // The cache length is raised to the hardware length so the next switch takes the
                // first case.
                C_Profile_Length[channel] = mTeldenexState.ProfileLength[channel];
            }
            else
            {
                // Third case: no cache for this channel, so the whole profile is read from
                // hardware and cached.
                for (i = 0; i < max_hw_len; i++)
                {
                    mTeldenexState.Profile[i] = 0;
                    C_Profile[mTeldenexState.Channel, i] = NO_DATA_SHORT;
                }
                GetHWProfile();
                for (i = 0; i < max_hw_len; i++)
                {
                    C_Profile[mTeldenexState.Channel, i] = mTeldenexState.Profile[i];
                }
                C_Profile_Length[channel] = mTeldenexState.ProfileLength[channel];
                HaveProfile[mTeldenexState.Channel] = true;
            }
            mEnableVnxEvents = true;
        }

        /// <summary>
        /// Same three-case cache logic as ChannelChangeReadUserSettings, for the profile only. It
        /// sends no settings queries and leaves the event flag as it is. When the cache already
        /// covers the length, Profile is left untouched.
        /// </summary>
        public void UpdateProfileFromHW()
        {
            uint i, max_hw_len, channel;
            uint max_len = mTeldenexState.ProfileMaxLength;

            if (max_len > 1000)
            {
                max_len = 1000;
                Debug.WriteLine("*** ERROR *** Bad ProfileMaxLength: " + mTeldenexState.ProfileMaxLength.ToString());
                mTeldenexState.ProfileMaxLength = 1000;
            }
            if (mTeldenexState.Channel >= mTeldenexState.TotalChannels)
                mTeldenexState.Channel = 0;

            channel = mTeldenexState.Channel;

            if (mTeldenexState.ProfileLength[channel] > max_len)
            {
                mTeldenexState.ProfileLength[channel] = max_len;
            }
            max_hw_len = mTeldenexState.ProfileLength[channel];

            // The cache is already long enough, so nothing is fetched or copied.
            if (HaveProfile[channel] && !(max_hw_len > C_Profile_Length[channel]))
            {
            }
            else if (HaveProfile[channel] && (max_hw_len > C_Profile_Length[channel]))
            {
                // Fetches only the elements beyond the cached length and appends them to the
                // cache.
                for (i = C_Profile_Length[channel]; i < max_hw_len; i++)
                {
                    GetProfileElement(i);
                    C_Profile[channel, i] = mTeldenexState.Profile[i];
                }

                C_Profile_Length[channel] = mTeldenexState.ProfileLength[channel];
            }
            else
            {
                // With no cache, the whole profile is refetched and cached.
                for (i = 0; i < max_hw_len; i++)
                {
                    mTeldenexState.Profile[i] = 0;
                    C_Profile[mTeldenexState.Channel, i] = NO_DATA_SHORT;
                }
                GetHWProfile();
                for (i = 0; i < max_hw_len; i++)
                {
                    C_Profile[mTeldenexState.Channel, i] = mTeldenexState.Profile[i];
                }
                C_Profile_Length[channel] = mTeldenexState.ProfileLength[channel];
                HaveProfile[mTeldenexState.Channel] = true;
            }
        }

        /// <summary>
        /// Fetches every element up to the selected channel's ProfileLength, one blocking query
        /// each. With 1000 elements and no replies, this can wait about 1000 × 2.5 seconds.
        /// </summary>
        public void GetHWProfile()
        {
            uint max_len = mTeldenexState.ProfileMaxLength;

            uint i, channel;

            channel = mTeldenexState.Channel;

            if (max_len > 1000)
            {
                max_len = 1000;
                Debug.WriteLine("*** ERROR *** Bad ProfileMaxLength: " + mTeldenexState.ProfileMaxLength.ToString());
                mTeldenexState.ProfileMaxLength = 1000;
            }
            if (mTeldenexState.ProfileLength[channel] > max_len)
                mTeldenexState.ProfileLength[channel] = max_len;

            // The element values arrive through ParseInput into mTeldenexState.Profile; this
            // method does not touch the cache.
            for (i = 0; i < mTeldenexState.ProfileLength[channel]; i++)
            {
                GetProfileElement(i);
            }
        }

        //
        // this gathers all IP related config for once at startup, since many reports will be needed
        //

        public void GetIPSettings()
        {
            ReadMacAddress();
            // A zero MAC, whether reported by the device or left over after a timeout, means the
            // unit has no Ethernet, and the other network queries are skipped.
            if (mTeldenexState.RFDevParameters.MAC_Address == 0)
            {
                mTeldenexState.HasEthernet = false;
                return;
            }
            ReadDHCPMode();
            ReadIPAddress();
            ReadIPMask();
            ReadIPGateway();
            ReadHttpPort();
            mTeldenexState.HasEthernet = true;
        }

        /// <summary>
        /// Query pattern used by all read methods: clear the buffer, set the command code without
        /// VNX_SET, write, then wait up to 2500 ms for the matching reply to set mReadDone. A
        /// timeout is only logged, and the old state value stays.
        /// </summary>
        public void ReadMacAddress()
        {
            ClearReport();
            mBuff[1] = VNX_MACADDR;
            WriteReport();
            Debug.WriteLine("Sending Mac Address Request");
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading Mac address from Teldenex HW ");
        }

        public void ReadIPAddress()
        {
            ClearReport();
            mBuff[1] = VNX_IPADDR;
            WriteReport();
            Debug.WriteLine("Sending IP Address Request");
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading IP address from Teldenex HW ");
        }

        public void ReadIPMask()
        {
            ClearReport();
            mBuff[1] = VNX_IPMASK;
            WriteReport();
            Debug.WriteLine("Sending IP Address Mask Request");
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading IP address mask from Teldenex HW ");
        }

        public void ReadIPGateway()
        {
            ClearReport();
            mBuff[1] = VNX_IPGW;
            WriteReport();
            Debug.WriteLine("Sending IP Gateway Address Request");
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading IP gateway address from Teldenex HW ");
        }

        public void ReadHttpPort()
        {
            ClearReport();
            mBuff[1] = VNX_IPPORT;
            WriteReport();
            Debug.WriteLine("Sending HTTP Port Address Request");
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading Http Port Information from Teldenex HW ");
        }

        public void ReadDHCPMode()
        {
            ClearReport();
            mBuff[1] = VNX_IPMODE;
            WriteReport();
            Debug.WriteLine("Sending DHCP/Static IP mode Request");
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading DHCP/Static IP mode from Teldenex HW ");
        }

        public void ReadVnxModel()
        {
            ClearReport();
            // Sends VNX_SETSERNUM as a query, without the set bit. The device answers with a
            // SerNum report, which stores the serial number.
            mBuff[1] = VNX_SETSERNUM;
            WriteReport();
            Debug.WriteLine("Sending SerNum Request");
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading serial number from Teldenex HW ");
        }

        /// <summary>
        /// Updates the local value first, then sends the frequency as a 4-byte little-endian
        /// payload. The local value changes even when no device is connected, since WriteReport
        /// then does nothing.
        /// </summary>
        public void SetFrequency(uint frequency)
        {
            uint channel = mTeldenexState.Channel;
            mTeldenexState.Frequency[channel] = frequency;
            ClearReport();
            mBuff[0] = 0;
            mBuff[1] = VNX_FREQUENCY | VNX_SET;
            mBuff[2] = 4;
            // Same byte layout as DwordToReport, written out inline.
            mBuff[3] = (byte)(frequency & 0xFF);
            mBuff[4] = (byte)((frequency & 0xFF00) >> 8);
            mBuff[5] = (byte)((frequency & 0xFF0000) >> 16);
            mBuff[6] = (byte)((frequency & 0xFF000000) >> 24);
            Debug.WriteLine("Setting Frequency: " + frequency.ToString());
            WriteReport();
        }

        /// <summary>
        /// Its HRChannel reply sets the global channel, the total channel count, the active bank
        /// and possibly the expansion-bus flag.
        /// </summary>
        public void GetChannel()
        {
            ClearReport();
            mBuff[1] = VNX_CHANNEL;
            WriteReport();
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading channel information from Teldenex HW ");
        }

        /// <summary>
        /// The reply arrives as a PSPhaseAngle report and is stored for the channel decoded from
        /// its mask byte.
        /// </summary>
        public void GetPhaseAngle()
        {
            ClearReport();
            mBuff[1] = VNX_PHASEANGLE;
            WriteReport();
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading Phase Angle Setting from Teldenex HW ");
        }

        public void GetFrequency()
        {
            ClearReport();
            mBuff[1] = VNX_FREQUENCY;
            WriteReport();
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading Frequency Setting from Teldenex HW ");
        }

        public void GetStartRamp()
        {
            ClearReport();
            mBuff[1] = VNX_ASTART;
            WriteReport();
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading Ramp Start value from Teldenex HW ");
        }

        public void GetEndRamp()
        {
            ClearReport();
            mBuff[1] = VNX_ASTOP;
            WriteReport();
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading Ramp End value from Teldenex HW ");
        }

        public void GetDwellTime()
        {
            ClearReport();
            mBuff[1] = VNX_ADWELL;
            WriteReport();
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading DwellTime from Teldenex HW ");
        }

        public void GetDwellTime2()
        {
            ClearReport();
            mBuff[1] = VNX_ADWELL2;
            WriteReport();
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading DwellTime2 from Teldenex HW ");
        }

        public void GetIdleTime()
        {
            ClearReport();
            mBuff[1] = VNX_AIDLE;
            WriteReport();
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading IdleTime from Teldenex HW ");
        }

        public void GetHoldTime()
        {
            ClearReport();
            mBuff[1] = VNX_AHOLD;
            WriteReport();
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading HoldTime from Teldenex HW ");
        }

        public void GetPhaseStep()
        {
            ClearReport();
            mBuff[1] = VNX_ASTEP;
            WriteReport();
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading Phase Step size from Teldenex HW ");
        }

        public void GetPhaseStep2()
        {
            ClearReport();
            mBuff[1] = VNX_ASTEP2;
            WriteReport();
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading Phase Step 2 size from Teldenex HW ");
        }

        /// <summary>
        /// Requests one profile element of the selected channel. The index is clamped to
        /// ProfileMaxLength - 1, and the reply lands in Profile[index].
        /// </summary>
        public void GetProfileElement(uint index)
        {
            uint m_bit = 0x0001;
            // ProfileMaxLength is read at call time, so the clamp follows whatever ReadCalibration
            // or a read method last stored.
            uint maxindex = mTeldenexState.ProfileMaxLength - 1;

            if (index > maxindex)
                index = maxindex;

            // One-hot mask for the channel within its bank of 8. For example, channel 10 gives 1
            // << 2 = 0x04.
            m_bit <<= (int)(mTeldenexState.Channel % 8);

            ClearReport();
            mBuff[1] = VNX_SETPROFILE;
            // Multi-channel units take a 10-bit index in bytes 5 and 6, a 1 in byte 7 and the
            // channel mask in byte 8. For example, index 700 sends byte 5 = 0xBC and byte 6 =
            // 0x02.
            if (mTeldenexState.DeviceType == PID5 || mTeldenexState.DeviceType == PID6 || mTeldenexState.DeviceType == PID7 || mTeldenexState.DeviceType == PID8 || mTeldenexState.DeviceType == PID9 || mTeldenexState.DeviceType == PID10)
            {
                mBuff[2] = 6;
                mBuff[5] = (byte)(index & 0xFF);
                mBuff[6] = (byte)((index >> 8) & 3);
                mBuff[7] = 1;
                mBuff[8] = (byte)m_bit;
            }
            else
            {
                // Other units take only an 8-bit index in byte 7.
                mBuff[2] = 2;
                mBuff[7] = (byte)(index & 0xFF);
            }
            Debug.WriteLine("Getting Profile Array Element " + index.ToString());
            WriteReport();
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading Profile Array Element from Teldenex HW ");
        }

        public void GetProfileDwellTime()
        {
            ClearReport();
            mBuff[1] = VNX_PROFILEDWELL;
            WriteReport();
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading ProfileDwellTime from Teldenex HW ");
        }

        public void GetProfileIdleTime()
        {
            ClearReport();
            mBuff[1] = VNX_PROFILEIDLE;
            WriteReport();
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading ProfileIdleTime from Teldenex HW ");
        }

        public void GetProfileLength()
        {
            ClearReport();
            mBuff[1] = VNX_PROFILECOUNT;
            WriteReport();
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading ProfileLength from Teldenex HW ");
        }

        public void GetMaxPwr()
        {
            ClearReport();
            mBuff[1] = VNX_CALPWR;
            WriteReport();
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading Max Power from Teldenex HW ");
        }

        public void GetMaxFreq()
        {
            ClearReport();
            mBuff[1] = VNX_MAXFREQUENCY;
            WriteReport();
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading Max Frequency from Teldenex HW ");
        }

        public void GetMinFreq()
        {
            ClearReport();
            mBuff[1] = VNX_MINFREQUENCY;
            WriteReport();
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading Min Frequency from Teldenex HW ");
        }

        public void GetMinPhaseAngle()
        {
            ClearReport();
            mBuff[1] = VNX_MINATTEN;
            WriteReport();
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading Min Phase Angle from Teldenex HW ");
        }

        public void GetMaxPhaseAngle()
        {
            ClearReport();
            mBuff[1] = VNX_MAXATTEN;
            WriteReport();
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading Max Phase Angle from Teldenex HW ");
        }

        public void ReadVnxSWVersion()
        {
            ClearReport();
            mBuff[1] = VNX_SWVERSION;
            WriteReport();
            Debug.WriteLine("Sending SW Version Request");
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading SW Version from Teldenex HW ");
        }

        /// <summary>
        /// Parameter query with one parameter, ID 1. The Params reply with byte 3 equal to 1 fills
        /// BankID.
        /// </summary>
        public void GetBankID()
        {
            ClearReport();
            mBuff[1] = VNX_PARAM;
            mBuff[2] = 1;// parameter count
            mBuff[3] = 1;// bank ID parameter
            Debug.WriteLine("Getting Bank ID");
            WriteReport();
            if (!this.mReadDone.WaitOne(2500, false))
                Debug.WriteLine("Timeout reading Bank ID from Teldenex HW ");
        }

        /// <summary>
        /// This and the following set methods store the value for the selected channel locally,
        /// then send it with the VNX_SET bit and a 4-byte little-endian payload. No reply is
        /// awaited.
        /// </summary>
        public void SetStartRamp(uint startramp)
        {
            uint channel = mTeldenexState.Channel;
            mTeldenexState.SweepStart[channel] = startramp;
            ClearReport();
            mBuff[1] = VNX_ASTART | VNX_SET;
            DwordToReport(startramp);
            WriteReport();
            Debug.WriteLine("Setting Sweep Start: " + startramp.ToString());
        }

        public void SetEndRamp(uint endramp)
        {
            uint channel = mTeldenexState.Channel;
            mTeldenexState.SweepEnd[channel] = endramp;
            ClearReport();
            mBuff[1] = VNX_ASTOP | VNX_SET;
            DwordToReport(endramp);
            WriteReport();
            Debug.WriteLine("Setting Sweep End Value: " + endramp.ToString());
        }

        public void SetPhaseStep(uint phasestep)
        {
            uint channel = mTeldenexState.Channel;
            mTeldenexState.PhaseStep[channel] = phasestep;
            ClearReport();
            mBuff[1] = VNX_ASTEP | VNX_SET;
            DwordToReport(phasestep);
            WriteReport();
            Debug.WriteLine("Setting Phase Angle Step: " + phasestep.ToString());
        }

        public void SetPhaseStep2(uint phasestep)
        {
            uint channel = mTeldenexState.Channel;
            mTeldenexState.PhaseStep2[channel] = phasestep;
            ClearReport();
            mBuff[1] = VNX_ASTEP2 | VNX_SET;
            DwordToReport(phasestep);
            WriteReport();
            Debug.WriteLine("Setting Phase Angle Step 2: " + phasestep.ToString());
        }

        public void SetDwellTime(uint dwelltime)
        {
            uint channel = mTeldenexState.Channel;
            mTeldenexState.DwellTime[channel] = dwelltime;
            ClearReport();
            mBuff[1] = VNX_ADWELL | VNX_SET;
            DwordToReport(dwelltime);
            WriteReport();
            Debug.WriteLine("Setting Dwell Time: " + dwelltime.ToString());
        }

        public void SetDwellTime2(uint dwelltime)
        {
            uint channel = mTeldenexState.Channel;
            mTeldenexState.DwellTime2[channel] = dwelltime;
            ClearReport();
            mBuff[1] = VNX_ADWELL2 | VNX_SET;
            DwordToReport(dwelltime);
            WriteReport();
            Debug.WriteLine("Setting Dwell Time 2: " + dwelltime.ToString());
        }

        public void SetIdleTime(uint idletime)
        {
            uint channel = mTeldenexState.Channel;
            mTeldenexState.IdleTime[channel] = idletime;
            ClearReport();
            mBuff[1] = VNX_AIDLE | VNX_SET;
            DwordToReport(idletime);
            WriteReport();
            Debug.WriteLine("Setting Idle Time: " + idletime.ToString());
        }

        public void SetHoldTime(uint holdtime)
        {
            uint channel = mTeldenexState.Channel;
            mTeldenexState.HoldTime[channel] = holdtime;
            ClearReport();
            mBuff[1] = VNX_AHOLD | VNX_SET;
            DwordToReport(holdtime);
            WriteReport();
            Debug.WriteLine("Setting Hold Time: " + holdtime.ToString());
        }

        /// <summary>
        /// The length is clamped to ProfileMaxLength before it is stored locally and sent.
        /// </summary>
        public void SetProfileLength(uint profilelength)
        {
            uint channel = mTeldenexState.Channel;
            uint maxlen = mTeldenexState.ProfileMaxLength;
            if (profilelength > maxlen)
                profilelength = maxlen;
            mTeldenexState.ProfileLength[channel] = profilelength;
            ClearReport();
            mBuff[1] = VNX_PROFILECOUNT | VNX_SET;
            mBuff[2] = 2;
            DwordToReport(profilelength);
            Debug.WriteLine("Setting Profile Length: " + profilelength.ToString());
            WriteReport();
        }

        /// <summary>
        /// Writes one profile element. It updates both Profile and the selected channel's cache
        /// entry, but not C_Profile_Length, so the cached length only grows through the read
        /// methods.
        /// </summary>
        public void SetProfileElement(uint index, ushort phaseangle)
        {
            uint m_bit = 0x0001;
            uint maxindex = mTeldenexState.ProfileMaxLength;

            // The index is clamped to the last valid slot so that it stays inside Profile and
            // C_Profile.
            if (index > maxindex - 1)
                index = maxindex - 1;

            m_bit <<= (int)(mTeldenexState.Channel % 8);

            ClearReport();
            // Multi-channel units use the same index layout as GetProfileElement, but byte 7 is 0
            // here where the query sends 1. The value goes in bytes 3 and 4.
            if (mTeldenexState.DeviceType == PID5 || mTeldenexState.DeviceType == PID6 || mTeldenexState.DeviceType == PID7 || mTeldenexState.DeviceType == PID8 || mTeldenexState.DeviceType == PID9 || mTeldenexState.DeviceType == PID10)
            {
                mBuff[1] = VNX_SETPROFILE | VNX_SET;
                mBuff[2] = 6;// 6 bytes to follow
                mBuff[3] = (byte)(phaseangle & 0xFF);
                mBuff[4] = (byte)((phaseangle >> 8) & 0xFF);
                mBuff[5] = (byte)(index & 0xFF);
                mBuff[6] = (byte)((index >> 8) & 3);
                mBuff[7] = 0;
                mBuff[8] = (byte)m_bit;
            }
            else
            {
                mBuff[1] = VNX_SETPROFILE | VNX_SET;
                mBuff[2] = 6;// 6 bytes to follow
                mBuff[3] = (byte)(phaseangle & 0xFF);
                mBuff[4] = (byte)((phaseangle >> 8) & 0xFF);
                mBuff[7] = (byte)(index & 0xFF);
            }

            // The local copies are updated even when the write is skipped because no device is
            // connected.
            mTeldenexState.Profile[index] = phaseangle;
            C_Profile[mTeldenexState.Channel, index] = phaseangle;
            Debug.WriteLine("Setting Profile Element " + index.ToString() + " to: " + phaseangle.ToString());
            WriteReport();
        }

        public void SetProfileDwellTime(uint dwelltime)
        {
            uint channel = mTeldenexState.Channel;
            mTeldenexState.ProfileDwell[channel] = dwelltime;
            ClearReport();
            mBuff[1] = VNX_PROFILEDWELL | VNX_SET;
            DwordToReport(dwelltime);
            WriteReport();
            Debug.WriteLine("Setting ProfileDwell Time: " + dwelltime.ToString());
        }

        public void SetProfileIdleTime(uint idletime)
        {
            uint channel = mTeldenexState.Channel;
            mTeldenexState.ProfileIdle[channel] = idletime;
            ClearReport();
            mBuff[1] = VNX_PROFILEIDLE | VNX_SET;
            DwordToReport(idletime);
            WriteReport();
            Debug.WriteLine("Setting ProfileIdle Time: " + idletime.ToString());
        }

        /// <summary>
        /// Sends a 16-bit angle in bytes 3 and 4. It stores the value as given, without passing it
        /// through ValidateAngle.
        /// </summary>
        public void SetPhaseAngle(ushort phaseangle)
        {
            uint channel = mTeldenexState.Channel;
            mTeldenexState.PhaseAngle[channel] = phaseangle;
            ClearReport();
            mBuff[1] = VNX_PHASEANGLE | VNX_SET;
            mBuff[2] = 2;// 2 bytes to follow
            mBuff[3] = (byte)(phaseangle & 0xFF);
            mBuff[4] = (byte)((phaseangle >> 8) & 0xFF);
            Debug.WriteLine("Setting PhaseAngle: " + phaseangle.ToString());
            WriteReport();
        }

        /// <summary>
        /// Selects the channel that later per-channel commands and local state refer to. Values of
        /// 64 or more fall back to channel 0. Both Channel and GlobalChannel are set to the 0-based
        /// value.
        /// </summary>
        public void SetChannel(uint channel)
        {
            uint m_bit = 0x0001;
            if (channel >= MAXCHAN)
                channel = 0;

            // Bit mask within a bank of 8; for example, channel 3 gives 0x08.
            m_bit <<= (int)(channel % 8);
            // Channels beyond the unit's own MaxChannel are addressed on the expansion bus by a
            // one-based global number in byte 3.
            if (mTeldenexState.HasExpansionBus && (channel > (mTeldenexState.RFDevParameters.MaxChannel - 1)))
            {
                mTeldenexState.Channel = channel;
                mTeldenexState.GlobalChannel = channel;
                // Converts to the one-based numbering that HRChannel replies also use, where 0
                // means none. For example, channel 12 is sent as 13.
                channel++;
                ClearReport();
                mBuff[1] = VNX_CHANNEL | VNX_SET;
                mBuff[2] = 6;
                mBuff[3] = (byte)channel;
                // The mask is only added while the one-based number is 8 or less, meaning channels
                // up to 7. Higher channels are addressed by byte 3 alone.
                if (channel < 9)
                {
                    mBuff[8] = (byte)m_bit;
                }
                Debug.WriteLine("Setting an extended channel using global channel number: " + channel.ToString() + " with ch_mask: " + m_bit.ToString());
            }
            else
            {
                // Local channels send byte 3 as 0 and select the channel only through the mask in
                // byte 8.
                mTeldenexState.Channel = channel;
                mTeldenexState.GlobalChannel = channel;
                ClearReport();
                mBuff[1] = VNX_CHANNEL | VNX_SET;
                mBuff[2] = 6;
                mBuff[8] = (byte)m_bit;
                Debug.WriteLine("Setting Channel to: " + channel.ToString() + " Using mask:" + m_bit.ToString());
            }
            WriteReport();
        }

        /// <summary>
        /// These three setters only store the chosen mode for the selected channel. Nothing is sent
        /// until StartSweep or StartProfile reads the flags.
        /// </summary>
        public void SetSweepDirection(bool up)
        {
            uint channel = mTeldenexState.Channel;
            mTeldenexState.SweepDirectionOut[channel] = up;
        }

        public void SetSweepMode(bool mode)
        {
            uint channel = mTeldenexState.Channel;
            mTeldenexState.SweepRepeatOut[channel] = mode;
        }

        public void SetBiDirMode(bool mode)
        {
            uint channel = mTeldenexState.Channel;
            mTeldenexState.SweepBidirectionalOut[channel] = mode;
        }

        /// <summary>
        /// Starts or stops a sweep on the device using the stored Out flags of the selected
        /// channel. The mode byte mirrors the status bits decoded in ParseInput.
        /// </summary>
        public void StartSweep(bool go, uint startframe)
        {
            uint channel = mTeldenexState.Channel;
            ClearReport();
            mBuff[1] = VNX_SWEEP | VNX_SET;
            mBuff[2] = 3;
            if (go)
            {
                // 2 means repeat and 1 means once. Reverse adds 0x04 and bidirectional adds 0x10,
                // so repeat, reverse and bidirectional gives 0x16.
                mBuff[3] = (byte)(mTeldenexState.SweepRepeatOut[channel] ? 2 : 1);
                if (!mTeldenexState.SweepDirectionOut[channel])
                    mBuff[3] |= 4;
                if (mTeldenexState.SweepBidirectionalOut[channel])
                    mBuff[3] |= 0x10;
            }
            else
            {
                // A mode byte of 0 stops the sweep.
                mBuff[3] = 0;
            }
            // A nonzero start frame is sent as 16 bits in bytes 4 and 5; only the low 16 bits of
            // startframe are used.
            if (startframe != 0)
            {
                mBuff[4] = (byte)(startframe & 0xFF);
                mBuff[5] = (byte)((startframe & 0xFF00) >> 8);
            }
            WriteReport();
        }

        /// <summary>
        /// Same command and layout as StartSweep, with the 0x80 bit added to run the profile; for
        /// example, once and forward gives 0x81.
        /// </summary>
        public void StartProfile(bool go, uint startframe)
        {
            uint channel = mTeldenexState.Channel;
            ClearReport();
            mBuff[1] = VNX_SWEEP | VNX_SET;
            mBuff[2] = 3;
            if (go)
            {
                mBuff[3] = 0x80; //sweep includes profile
                mBuff[3] |= (byte)(mTeldenexState.SweepRepeatOut[channel] ? 2 : 1);
                if (!mTeldenexState.SweepDirectionOut[channel])
                    mBuff[3] |= 4;
                if (mTeldenexState.SweepBidirectionalOut[channel])
                    mBuff[3] |= 0x10;
            }
            else
            {
                mBuff[3] = 0;
            }
            if (startframe != 0)
            {
                mBuff[4] = (byte)(startframe & 0xFF);
                mBuff[5] = (byte)((startframe & 0xFF00) >> 8);
            }
            WriteReport();
        }

        /// <summary>
        /// Sends the save command with a fixed three-byte payload. Nothing is awaited and no local
        /// state changes.
        /// </summary>
        public void SaveSettings()
        {
            ClearReport();
            mBuff[1] = VNX_SAVEPAR | VNX_SET;
            mBuff[2] = 3;
            mBuff[3] = 0x42;
            mBuff[4] = 0x55;
            mBuff[5] = 0x31;
            WriteReport();
            Debug.WriteLine("Sent A Save Settings command");
        }

        /// <summary>
        /// The local serial text is updated after the write, but the numeric SerialNumber field is
        /// not.
        /// </summary>
        public void SetSerialNumber(uint sernum)
        {
            ClearReport();
            mBuff[1] = VNX_SETSERNUM | VNX_SET;
            DwordToReport(sernum);
            WriteReport();
            mTeldenexState.RFDevParameters.VnxSerialNumber = sernum.ToString();
            Debug.WriteLine("Setting serial number: " + sernum.ToString());
        }

        /// <summary>
        /// Parameter write with ID 1 in byte 3 and the value in byte 4. Only the low 8 bits of
        /// bank_id are sent, while the full value is stored locally.
        /// </summary>
        public void SetBankID(uint bank_id)
        {
            ClearReport();
            mBuff[1] = VNX_PARAM | VNX_SET;
            mBuff[2] = 2;// two bytes to follow
            mBuff[3] = 1;// bank ID parameter
            mBuff[4] = (byte)bank_id;
            WriteReport();
            Debug.WriteLine("Setting Bank ID: " + bank_id.ToString());
            mTeldenexState.BankID = bank_id;
        }

        /// <summary>
        /// This and the following network setters send one value each. SaveIPSettings sends the
        /// separate VNX_NETRECFG command.
        /// </summary>
        public void SetIPAddress(uint Address)
        {
            mTeldenexState.IP_Address = Address;
            ClearReport();
            mBuff[1] = VNX_IPADDR | VNX_SET;
            DwordToReport(Address);
            WriteReport();
            Debug.WriteLine("Setting IP Address to: " + Address.ToString("X"));
        }
        public void SetIPMask(uint Address)
        {
            mTeldenexState.IP_Subnetmask = Address;
            ClearReport();
            mBuff[1] = VNX_IPMASK | VNX_SET;
            DwordToReport(Address);
            WriteReport();
            Debug.WriteLine("Setting IP Subnet Mask to: " + Address.ToString("X"));
        }

        public void SetIPGateway(uint Address)
        {
            mTeldenexState.IP_Gateway = Address;
            ClearReport();
            mBuff[1] = VNX_IPGW | VNX_SET;
            DwordToReport(Address);
            WriteReport();
            Debug.WriteLine("Setting IP Gateway Address to: " + Address.ToString("X"));
        }

        public void SetHttpPort(uint port)
        {
            mTeldenexState.IP_Port = port;
            ClearReport();
            mBuff[1] = VNX_IPPORT | VNX_SET;
            DwordToReport(port);
            WriteReport();
            Debug.WriteLine("Setting HTTP Port Configuration to: " + port.ToString("X"));
        }

        /// <summary>
        /// Byte 3 stays 0 from ClearReport when DHCP is disabled and is set to 1 when it is
        /// enabled.
        /// </summary>
        public void SetDHCPMode(bool enable)
        {
            mTeldenexState.UseDHCP = enable;
            ClearReport();
            mBuff[1] = VNX_IPMODE | VNX_SET;
            mBuff[2] = 1;
            if (enable)
            {
                mBuff[3] = 1;
            }
            WriteReport();
            Debug.WriteLine("Setting IP DHCP Mode to: " + enable.ToString());
        }

        /// <summary>
        /// Sends VNX_NETRECFG with a one-byte payload of 0 from ClearReport.
        /// </summary>
        public void SaveIPSettings()
        {
            ClearReport();
            mBuff[1] = VNX_NETRECFG | VNX_SET;
            mBuff[2] = 1;// single byte to follow
            WriteReport();
            Debug.WriteLine("Saving IP parameters: ");
        }
        /// <summary>
        /// Every command builder starts here, so that bytes left over from the previous command in
        /// the shared buffer are never sent.
        /// </summary>
        private void ClearReport()
        {
            Array.Clear(mBuff, 0, REPORT_LENGTH);
        }
        /// <summary>
        /// Writes a 4-byte count and the value little-endian into bytes 3 to 6. For example,
        /// 0x12345678 becomes 78 56 34 12.
        /// </summary>
        private void DwordToReport(uint data)
        {
            mBuff[2] = 4;
            mBuff[3] = (byte)(data & 0xFF);
            mBuff[4] = (byte)((data & 0xFF00) >> 8);
            mBuff[5] = (byte)((data & 0xFF0000) >> 16);
            mBuff[6] = (byte)((data & 0xFF000000) >> 24);
        }

        /// <summary>
        /// Inverse of DwordToReport: bytes 3 to 6 read little-endian, so 78 56 34 12 gives
        /// 0x12345678.
        /// </summary>
        private uint ReportToDword(byte[] buff)
        {
            uint w4 = buff[3];
            w4 &= 0xFF;
            uint w3 = buff[4];
            w3 &= 0xFF;
            w3 <<= 8;
            uint w2 = buff[5];
            w2 &= 0xFF;
            w2 <<= 16;
            uint w1 = buff[6];
            w1 &= 0xFF;
            w1 <<= 24;
            return (w1 | w2 | w3 | w4);
        }

        /// <summary>
        /// Reads the 16-bit little-endian value in bytes 3 and 4.
        /// </summary>
        private uint ReportToWord(byte[] buff)
        {
            uint w1 = buff[3];
            w1 &= 0xFF;
            uint w2 = buff[4];
            w2 &= 0xFF;
            w2 <<= 8;
            return (w1 | w2);
        }
        /// <summary>
        /// Writes the shared buffer synchronously as one full 9-byte report.
        /// </summary>
        private void WriteReport()
        {
            // Without a matched device, or after Disconnect or a removal, every command is
            // silently dropped; the callers' local state changes still happen.
            if (!mFoundDevice)
                return;
            mStream.Write(mBuff, 0, REPORT_LENGTH);
            // Yields for about a millisecond after each report, which spaces out back-to-back
            // commands.
            Thread.Sleep(1);
        }

        /// <summary>
        /// Returns the same live instance that the read callback updates and that change events
        /// carry, not a snapshot.
        /// </summary>
        public TeldenexState TeldenexState
        {
            get
            {
                return mTeldenexState;
            }
        }

        #region IDisposable members

        /// <summary>
        /// Standard dispose pattern: closing the device through Disconnect, then telling the
        /// garbage collector no finalization is needed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed path does work; with disposing false, nothing is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                Disconnect();
        }
        #endregion
    }
}
