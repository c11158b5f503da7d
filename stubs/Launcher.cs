// Stand-in start: runs FirmwareUpdate.exe's own entry point, Program.Main, in this process and
// from this folder, with the stand-in dongle as HidSharp's DeviceList.Local.
using System;

namespace FirmwareUpdate.StandIn
{
    static class Launcher
    {
        [STAThread]
        static void Main()
        {
            StandInDeviceList.Install(new StandInDongle());
            typeof(CBase).Assembly.EntryPoint.Invoke(null, null);
        }
    }
}
