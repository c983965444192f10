using System;
using System.Threading;
using FenriRix;

namespace FenriRix.Example
{
    /// <summary>
    /// What a calling program does: connect, read the device, set phase angles and a sweep.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            using (Teldenex device = new Teldenex())
            {
                device.OnTeldenexChanged += (sender, args) =>
                {
                    TeldenexState changed = args.TeldenexState;
                    Console.WriteLine("Changed: HaveDevice " + changed.HaveDevice + ", channel " + changed.Channel +
                        " phase angle " + changed.PhaseAngle[changed.Channel]);
                };
                device.Connect();
                TeldenexState state = device.TeldenexState;
                if (!state.HaveDevice)
                {
                    Console.WriteLine("No phase shifter found.");
                    return;
                }
                Console.WriteLine("Model " + state.RFDevParameters.VnxModel + ", serial number " + state.RFDevParameters.VnxSerialNumber +
                    ", firmware " + state.RFDevParameters.VnxSwversion + ", " + state.TotalChannels + " channel(s)");
                if (state.HasEthernet)
                    Console.WriteLine("Network: DHCP " + state.UseDHCP + ", address " + state.IP_Address.ToString("X8") +
                        ", mask " + state.IP_Subnetmask.ToString("X8") + ", gateway " + state.IP_Gateway.ToString("X8") + ", port " + state.IP_Port);

                device.SetChannel(0);
                device.SetPhaseAngle((ushort)device.ValidateAngle(900));
                if (state.TotalChannels > 1)
                {
                    device.SetChannel(1);
                    device.SetPhaseAngle((ushort)device.ValidateAngle(1800));
                }

                device.SetStartRamp(0);
                device.SetEndRamp(device.ValidateAngle(3600));
                device.SetPhaseStep(device.ValidateAngle(100));
                device.SetDwellTime(10);
                device.SetSweepDirection(true);
                device.SetSweepMode(true);
                Console.WriteLine("Starting a repeating sweep on channel " + state.Channel);
                device.StartSweep(true, 0);
                Thread.Sleep(200);
                Console.WriteLine("Stopping the sweep");
                device.StartSweep(false, 0);
                Thread.Sleep(200);
                device.Disconnect();
            }
        }
    }
}
