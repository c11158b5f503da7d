/*
 * Defines the default operations a device class overrides for an update: identity check, version
 * reads, mode switch, erase, program, verify and exit. The defaults do no I/O and return true,
 * fixed strings, empty versions or null buffers.
 */
using HidSharp;
using System.Runtime;

namespace FirmwareUpdate
{
    public class CBase
    {
        public int nMaxFeatureReport = 0x41;
        /// <summary>
        /// C52840Dongle writes this into byte 3 of every command and uses 0 versus non-zero to
        /// choose its configuration keys.
        /// </summary>
        public byte deviceID = 0;

        public int nVID = 0x1024;
        public int nPID = 0xB000;

        public CBase()
        {
        }

        public virtual bool ExistVIDPID(HidDevice targetDev)
        {
            return true;
        }

        public virtual bool GetBLFW(HidDevice targetDev, ref string bootloaderFW)
        {
            bootloaderFW = "";

            return true;
        }


        public virtual bool GetFW(HidDevice targetDev, ref string fw)
        {
            fw = "";

            return true;
        }


        public virtual string GetDeviceMode(HidDevice targetDev)
        {
            return "DeviceMode";
        }


        public virtual string SetBLDeviceMode(HidDevice targetDev)
        {
            return "DeviceBLMode";
        }


        public virtual byte[] Erase(HidDevice targetDev)
        {
            return null;
        }


        public virtual byte[] Program(HidDevice targetDev,byte []dataParams)
        {
            return null;
        }


        public virtual byte[] Verify(HidDevice targetDev,byte [] dataParams)
        {
            return null;
        }

        public virtual byte[] Exit(HidDevice targetDev)
        {
            return null;
        }
    }
}
