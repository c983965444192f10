using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using FenriRix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenriRix.Tests
{
    /// <summary>The stand-in's hand at the USB port, and connecting as a program does.</summary>
    public static class UsbPort
    {
        [DllImport("hid.dll", EntryPoint = "plug")]
        public static extern void Plug(int productId);

        [DllImport("hid.dll", EntryPoint = "unplug")]
        public static extern void Unplug();

        [DllImport("hid.dll", EntryPoint = "attach")]
        public static extern void Attach(int expansionChannels);

        public static Teldenex Open(int productId)
        {
            Plug(productId);
            return Connect();
        }

        public static Teldenex Connect()
        {
            Teldenex device = new Teldenex();
            device.Connect();
            Assert.True(device.TeldenexState.HaveDevice);
            return device;
        }

        public static Teldenex Reopen(Teldenex device)
        {
            device.Dispose();
            return Connect();
        }

        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 2000)
                Thread.Sleep(5);
            Assert.True(condition());
        }
    }
}
