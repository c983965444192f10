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
    }
}
