using FenriRix;
using Xunit;

namespace FenriRix.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ChannelsKeepTheirOwnPhaseAngleAndFrequency()
        {
            Teldenex device = UsbPort.Open(0x1244);
            device.SetPhaseAngle(100);
            device.SetFrequency(50000);
            device.SetChannel(2);
            device.SetPhaseAngle(200);
            device.SetFrequency(60000);
            device.SetDwellTime(33);
            device = UsbPort.Reopen(device);
            TeldenexState state = device.TeldenexState;
            Assert.Equal(100u, state.PhaseAngle[0]);
            Assert.Equal(50000u, state.Frequency[0]);
            Assert.Equal(0u, state.DwellTime[0]);

            device.SetChannel(2);
            device.ChannelChangeReadUserSettings();
            Assert.Equal(200u, state.PhaseAngle[2]);
            Assert.Equal(60000u, state.Frequency[2]);
            Assert.Equal(33u, state.DwellTime[2]);
            device.GetChannel();
            Assert.Equal(2u, state.GlobalChannel);
            Assert.Equal(4u, state.TotalChannels);

            Assert.Equal(40u, device.ValidateAngle(45));
            Assert.Equal(7200u, device.ValidateAngle(9000));
            device.Dispose();

            UsbPort.Plug(0x1244);
            UsbPort.Attach(8);
            device = UsbPort.Connect();
            Assert.Equal(12u, device.TeldenexState.TotalChannels);
            device.SetChannel(9);
            device.SetFrequency(70000);
            device.SetDwellTime(44);
            device = UsbPort.Reopen(device);
            state = device.TeldenexState;
            device.SetChannel(9);
            device.ChannelChangeReadUserSettings();
            Assert.Equal(70000u, state.Frequency[9]);
            Assert.Equal(44u, state.DwellTime[9]);
            Assert.Equal(0xFFFFFFFFu, state.Frequency[1]);
            device.Dispose();
        }

        [Fact]
        public void SweepSettingsAndFlagsComeFromTheDevice()
        {
            Teldenex device = UsbPort.Open(0x1244);
            device.SetStartRamp(20);
            device.SetEndRamp(3600);
            device.SetPhaseStep(40);
            device.SetPhaseStep2(60);
            device.SetDwellTime(5);
            device.SetDwellTime2(6);
            device.SetIdleTime(7);
            device.SetHoldTime(8);
            device = UsbPort.Reopen(device);
            TeldenexState state = device.TeldenexState;
            device.GetPhaseStep2();
            Assert.Equal(new uint[] { 20, 3600, 40, 60, 5, 6, 7, 8 }, new[] { state.SweepStart[0], state.SweepEnd[0], state.PhaseStep[0],
                state.PhaseStep2[0], state.DwellTime[0], state.DwellTime2[0], state.IdleTime[0], state.HoldTime[0] });

            device.SetSweepDirection(false);
            device.SetSweepMode(true);
            device.SetBiDirMode(true);
            device.StartSweep(true, 0);
            UsbPort.WaitFor(() => state.SweepActive[0]);
            Assert.True(state.SweepRepeat[0]);
            Assert.False(state.SweepDirection[0]);
            Assert.True(state.SweepBidirectional[0]);
            device.StartSweep(false, 0);
            UsbPort.WaitFor(() => !state.SweepActive[0]);
            device.Dispose();
        }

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

        [Fact]
        public void NetworkSettingsComeBackAtNextConnect()
        {
            Teldenex device = UsbPort.Open(0x1244);
            device.SetIPAddress(0x7F000002);
            device.SetIPMask(0xFF000000);
            device.SetIPGateway(0x7F000001);
            device.SetHttpPort(8080);
            device.SetDHCPMode(false);
            device.SaveIPSettings();
            device = UsbPort.Reopen(device);
            TeldenexState state = device.TeldenexState;
            Assert.Equal(new uint[] { 0x7F000002, 0xFF000000, 0x7F000001, 8080 },
                new[] { state.IP_Address, state.IP_Subnetmask, state.IP_Gateway, state.IP_Port });
            Assert.False(state.UseDHCP);

            device.SetHttpPort(70000);
            device = UsbPort.Reopen(device);
            Assert.Equal(80u, device.TeldenexState.IP_Port);
            device.Dispose();
        }

        [Fact]
        public void DeviceSettingsSurviveUnplugOnlyWhenSaved()
        {
            Teldenex device = UsbPort.Open(0x1246);
            device.SetSerialNumber(4711);
            device.SetBankID(2);
            device = UsbPort.Reopen(device);
            Assert.Equal(4711, device.TeldenexState.SerialNumber);
            Assert.Equal(2u, device.TeldenexState.BankID);

            device.Dispose();
            device = UsbPort.Open(0x1246);
            Assert.Equal(0, device.TeldenexState.SerialNumber);
            Assert.Equal(0u, device.TeldenexState.BankID);

            device.SetSerialNumber(4712);
            device.SaveSettings();
            device.Dispose();
            UsbPort.Unplug();
            device = UsbPort.Open(0x1246);
            Assert.Equal(4712, device.TeldenexState.SerialNumber);
            device.Dispose();
        }
    }
}
