// Stand-in for the USB HID dongle, for runs without the device: a HidSharp device with its
// stream, answering the feature reports that C52810Dongle and C52840Dongle send, and a device
// list that holds it. Byte 1 of a reply is the status: 0x02 done in application mode, 0xA1 done
// in bootloader mode, 0x03 refused.
using System;
using System.Collections.Generic;
using System.IO;
using HidSharp;

namespace FirmwareUpdate.StandIn
{
    /// <summary>
    /// One MCU of the dongle, addressed by byte 3 of each report.
    /// </summary>
    public class DongleState
    {
        public bool Bootloader;
        public byte[] Version = { 1, 2, 3, 4 };
        public byte[] BootloaderVersion = { 0x0B, 0x01, 0x00, 0x02 };
        public Dictionary<int, byte> Flash = new Dictionary<int, byte>();
    }

    public class StandInDongle : HidDevice
    {
        public Dictionary<byte, DongleState> States = new Dictionary<byte, DongleState>();

        public DongleState State(byte id)
        {
            if (!States.ContainsKey(id))
            {
                States[id] = new DongleState();
            }
            return States[id];
        }

        public override string DevicePath { get { return "standin-dongle"; } }
        public override int VendorID { get { return 0x1024; } }
        public override int ProductID { get { return 0xB000; } }
        public override int ReleaseNumberBcd { get { return 0x0100; } }
        public override int GetMaxFeatureReportLength() { return 0x41; }
        public override int GetMaxInputReportLength() { return 0x41; }
        public override int GetMaxOutputReportLength() { return 0x41; }
        public override string GetFileSystemName() { return DevicePath; }
        public override string GetFriendlyName() { return "Stand-in dongle"; }

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
        {
            return new StandInStream(this);
        }

        /// <summary>
        /// Carries out one command report and returns the reply that the next GetFeature reads.
        /// </summary>
        public virtual byte[] Answer(byte[] cmd)
        {
            byte[] reply = new byte[0x41];
            DongleState state = State(cmd[3]);
            reply[1] = 0x03;
            if (cmd[5] == 0xB0 && !state.Bootloader)
            {
                return reply;
            }

            byte done = state.Bootloader ? (byte)0xA1 : (byte)0x02;
            int address = (cmd[8] << 24) | (cmd[9] << 16) | (cmd[10] << 8) | cmd[11];
            if (cmd[5] == 0 && cmd[4] == 0x01 && cmd[6] == 0x80)            // GetDeviceMode
            {
                reply[1] = done;
            }
            else if (cmd[5] == 0 && cmd[4] == 0x03 && cmd[6] == 0x81)       // GetFW
            {
                reply[1] = done;
                reply[4] = cmd[4];
                reply[6] = cmd[6];
                Array.Copy(state.Version, 0, reply, 7, 4);
            }
            else if (cmd[5] == 0 && cmd[4] == 0x01 && cmd[7] == 0xB0)       // SetBLDeviceMode
            {
                state.Bootloader = true;
                reply[1] = 0xA1;
            }
            else if (cmd[5] == 0 && cmd[7] == 0xC0 && cmd[8] == 0x02)       // ResetDevice
            {
                state.Bootloader = false;
                reply[1] = 0x02;
            }
            else if (cmd[5] == 0xB0 && cmd[4] == 0x06 && cmd[6] == 0x80)    // GetBLFW
            {
                reply[1] = done;
                Array.Copy(state.BootloaderVersion, 0, reply, 9, 4);
            }
            else if (cmd[5] == 0xB0 && cmd[4] == 0x08 && cmd[6] == 0x01)    // Erase
            {
                state.Flash.Clear();
                reply[1] = done;
            }
            else if (cmd[5] == 0xB0 && cmd[6] == 0x02)                      // Program
            {
                for (int i = 0; i < cmd[7]; i++)
                {
                    state.Flash[address + i] = (byte)(cmd[12 + i] ^ 0x55);
                }
                reply[1] = done;
            }
            else if (cmd[5] == 0xB0 && cmd[6] == 0x83)                      // VerifyByAddress
            {
                Array.Copy(cmd, reply, 12);
                for (int i = 0; i < cmd[7]; i++)
                {
                    byte value;
                    state.Flash.TryGetValue(address + i, out value);
                    reply[12 + i] = (byte)(value ^ 0x55);
                }
                reply[1] = done;
            }
            else if (cmd[5] == 0xB0 && cmd[6] == 0x04 && cmd[7] == 0x01)    // Exit
            {
                state.Bootloader = false;
                reply[1] = 0x02;
            }
            return reply;
        }
    }

    public class StandInStream : HidStream
    {
        private readonly StandInDongle dongle;
        private byte[] reply = new byte[0x41];

        public StandInStream(StandInDongle device) : base(device)
        {
            dongle = device;
        }

        public override void SetFeature(byte[] buffer, int offset, int count)
        {
            byte[] cmd = new byte[0x41];
            Array.Copy(buffer, offset, cmd, 0, Math.Min(count, cmd.Length));
            lock (dongle)
            {
                reply = dongle.Answer(cmd);
            }
        }

        public override void GetFeature(byte[] buffer, int offset, int count)
        {
            // Ignores the report ID in buffer[offset] and copies back whatever the last SetFeature
            // on this same stream produced (zeros before any). HidSharp's HidStream reads the
            // feature report from the device instead.
            Array.Copy(reply, 0, buffer, offset, Math.Min(count, reply.Length));
        }

        /// <summary>
        /// Both always throw here, whereas HidSharp's stream exchanges input and output reports
        /// with the device.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) { throw new IOException("No input reports."); }
        public override void Write(byte[] buffer, int offset, int count) { throw new IOException("No output reports."); }
        public override int ReadTimeout { get; set; }
        public override int WriteTimeout { get; set; }
    }

    /// <summary>
    /// A device list that holds the stand-in dongle, set as HidSharp's DeviceList.Local.
    /// </summary>
    public class StandInDeviceList : DeviceList
    {
        private readonly Device[] devices;

        public StandInDeviceList(params Device[] devices)
        {
            this.devices = devices;
        }

        public override IEnumerable<Device> GetAllDevices() { return devices; }
        public override bool AreDriversBeingInstalled { get { return false; } }

        /// <summary>
        /// DeviceList.Local has a private setter, so it is set by reflection.
        /// </summary>
        public static void Install(params Device[] devices)
        {
            typeof(DeviceList).GetProperty("Local").GetSetMethod(true).Invoke(null, new object[] { new StandInDeviceList(devices) });
        }
    }
}
