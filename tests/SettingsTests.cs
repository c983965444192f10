using FenriRix;
using Xunit;

namespace FenriRix.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ProfileIsKeptByTheDeviceAndGrowsFromHardware()
        {
            Teldenex device = UsbPort.Open(0x1244);
            device.SetProfileLength(4);
            for (uint i = 0; i < 4; i++)
                device.SetProfileElement(i, (ushort)(100 * (i + 1)));
            device.SetProfileDwellTime(11);
            device.SetProfileIdleTime(12);
            device.SetProfileLength(2);
            device = UsbPort.Reopen(device);
            TeldenexState state = device.TeldenexState;
            Assert.Equal(2u, state.ProfileLength[0]);
            Assert.Equal(new ushort[] { 100, 200, 0 }, state.Profile[0..3]);
            Assert.Equal(11u, state.ProfileDwell[0]);
            Assert.Equal(12u, state.ProfileIdle[0]);

            device.SetProfileLength(4);
            device.UpdateProfileFromHW();
            Assert.Equal(new ushort[] { 100, 200, 300, 400 }, state.Profile[0..4]);
            device.StartProfile(true, 0);
            UsbPort.WaitFor(() => state.ProfileActive[0]);
            device.Dispose();
        }

        [Fact]
        public void QueriesBringTheDeviceValues()
        {
            Teldenex device = UsbPort.Open(0x1244);
            TeldenexState state = device.TeldenexState;
            device.SetChannel(1);
            device.SetPhaseAngle(300);
            state.RFDevParameters.MinimumFrequency = 0;
            state.RFDevParameters.MaximumFrequency = 0;
            state.RFDevParameters.MinPhaseAngle = 1;
            state.RFDevParameters.MaxPhaseAngle = 0;
            device.GetMinFreq();
            device.GetMaxFreq();
            device.GetMinPhaseAngle();
            device.GetMaxPhaseAngle();
            Assert.Equal(40000, state.RFDevParameters.MinimumFrequency);
            Assert.Equal(80000, state.RFDevParameters.MaximumFrequency);
            Assert.Equal(0u, state.RFDevParameters.MinPhaseAngle);
            Assert.Equal(7200u, state.RFDevParameters.MaxPhaseAngle);

            state.PhaseAngle[1] = 0xFFFFFFFF;
            device.ChannelChangeReadUserSettings();
            Assert.Equal(300u, state.PhaseAngle[1]);
            device.Dispose();
        }
    }
}
