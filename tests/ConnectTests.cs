using System.Collections.Generic;
using FenriRix;
using Xunit;

namespace FenriRix.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void ConnectReadsMultiChannelDevice()
        {
            using (Teldenex device = UsbPort.Open(0x1244))
            {
                TeldenexState state = device.TeldenexState;
                Assert.Equal("LPS-802-4", state.RFDevParameters.VnxModel);
                Assert.Equal("0", state.RFDevParameters.VnxSerialNumber);
                Assert.Equal("1.04", state.RFDevParameters.VnxSwversion);
                Assert.Equal(4u, state.TotalChannels);
                Assert.Equal(0x020000001244ul, state.RFDevParameters.MAC_Address);
                Assert.True(state.HasEthernet);
                Assert.True(state.UseDHCP);
                Assert.Equal(80u, state.IP_Port);
            }
        }

        [Fact]
        public void ConnectReadsSingleChannelDeviceWithShortProfiles()
        {
            Teldenex device = UsbPort.Open(0x1240);
            TeldenexState state = device.TeldenexState;
            Assert.Equal("LPS-802", state.RFDevParameters.VnxModel);
            Assert.Equal(1u, state.TotalChannels);
            Assert.False(state.HasEthernet);
            Assert.Null(state.RFDevParameters.VnxSwversion);
            device.SetProfileLength(60);
            device.SetProfileElement(49, 345);
            device = UsbPort.Reopen(device);
            Assert.Equal(50u, device.TeldenexState.ProfileLength[0]);
            Assert.Equal(345, device.TeldenexState.Profile[49]);
            device.Dispose();
        }

        [Fact]
        public void ConnectWithoutDeviceReportsNoDevice()
        {
            UsbPort.Unplug();
            List<bool> haveDevice = new List<bool>();
            using (Teldenex device = new Teldenex())
            {
                device.OnTeldenexChanged += (sender, args) => haveDevice.Add(args.TeldenexState.HaveDevice);
                device.Connect();
            }
            Assert.Equal(new[] { false }, haveDevice);
        }

        [Fact]
        public void StatusReportsRaiseEventsUntilDeviceIsPulledOut()
        {
            Teldenex device = UsbPort.Open(0x1240);
            device.SetPhaseAngle(123);
            device = UsbPort.Reopen(device);
            List<string> events = new List<string>();
            device.OnTeldenexChanged += (sender, args) =>
            {
                TeldenexState s = args.TeldenexState;
                lock (events)
                    events.Add(s.HaveDevice + " " + s.PhaseAngle[0] + " " + s.SweepActive[0] + " " + s.SweepRepeat[0]);
            };
            device.SetSweepMode(true);
            device.StartSweep(true, 0);
            UsbPort.WaitFor(() => { lock (events) return events.Contains("True 123 True True"); });
            UsbPort.Unplug();
            UsbPort.WaitFor(() => { lock (events) return events[events.Count - 1].StartsWith("False"); });
            Assert.False(device.TeldenexState.HaveDevice);
            device.Dispose();
        }

        [Fact]
        public void NothingReachesTheDeviceAfterDispose()
        {
            Teldenex device = UsbPort.Open(0x1240);
            device.SetFrequency(50000);
            device.Dispose();
            device.SetFrequency(60000);
            device = UsbPort.Connect();
            Assert.Equal(50000u, device.TeldenexState.Frequency[0]);
            device.Dispose();
        }
    }
}
