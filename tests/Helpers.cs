using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FirmwareUpdate.StandIn;
using Xunit;

// The tests share the files beside the exe and HidSharp's device list.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FirmwareUpdate.Tests
{
    static class Helpers
    {
        public static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

        public static void WriteConfig(string type, string fwFile, string fwFile2)
        {
            File.WriteAllText(BaseDir + "Config.ini", string.Format(
                "[FWUpdater]\r\nType={0}\r\n[{0}]\r\nFWFile={1}\r\nFWFile2={2}\r\n", type, fwFile, fwFile2));
        }

        /// <summary>
        /// Writes an Intel HEX file of length bytes from address in 16-byte records, with a
        /// type 04 record for the upper address bits, and returns the data.
        /// </summary>
        public static byte[] WriteHex(string folder, string name, int address, int length)
        {
            byte[] data = Enumerable.Range(0, length).Select(i => (byte)(i * 7 + address)).ToArray();
            StringWriter hex = new StringWriter();
            hex.WriteLine(Record(0, 4, new byte[] { (byte)(address >> 24), (byte)(address >> 16) }));
            for (int i = 0; i < length; i += 16)
            {
                hex.WriteLine(Record((address + i) & 0xFFFF, 0, data.Skip(i).Take(16).ToArray()));
            }
            hex.WriteLine(":00000001FF");
            Directory.CreateDirectory(BaseDir + folder);
            File.WriteAllText(Path.Combine(BaseDir + folder, name), hex.ToString());
            return data;
        }

        private static string Record(int address, int type, byte[] data)
        {
            byte[] bytes = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
            int checksum = -bytes.Sum(b => b) & 0xFF;
            return ":" + BitConverter.ToString(bytes).Replace("-", "") + checksum.ToString("X2");
        }

        /// <summary>
        /// Opens the window with the given devices in HidSharp's device list.
        /// </summary>
        public static Form1 ShowForm(params StandInDongle[] dongles)
        {
            StandInDeviceList.Install(dongles);
            Form1 form = new Form1();
            form.Show();
            return form;
        }

        /// <summary>
        /// Clicks Update, waits until the button is on again and returns the log box's text.
        /// </summary>
        public static string ClickUpdate(Form1 form)
        {
            Control button = form.Controls["buttonUpdate"];
            ((Button)button).PerformClick();
            Stopwatch watch = Stopwatch.StartNew();
            while (!button.Enabled && watch.Elapsed.TotalSeconds < 120)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Application.DoEvents();
            return form.Controls["textBoxLog"].Text;
        }

        public static void AssertFlash(DongleState state, int address, byte[] data)
        {
            Assert.Equal(Enumerable.Range(0, data.Length).ToDictionary(i => address + i, i => data[i]), state.Flash);
            Assert.False(state.Bootloader);
        }
    }
}
