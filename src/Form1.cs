/*
 * Reads the dongle type from Config.ini at load, finds the HID device that the chosen dongle class
 * accepts by VID/PID and feature report length, and shows its firmware version. Update disables
 * the button and runs a BackgroundWorker that flashes one or two images. Nordic flashes two
 * bootloader images to device IDs 0 and 1; the other type flashes one bootloader image and a
 * second through SnxHidLib ISP. After success it resets the device, finds it again and reads the
 * version, which RunWorkerCompleted shows. The worker sends log lines as progress user state and
 * percentages without it, and it rewrites targetDev as the device reappears.
 */
using HidSharp;
using INI.Control;
using log4net.Control;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace FirmwareUpdate
{
    /// <summary>
    /// Finds the dongle, shows its firmware version, and on Update flashes the images that
    /// Config.ini names on a background worker.
    /// </summary>
    public partial class Form1 : Form
    {
        /// <summary>
        /// Config.ini [FWUpdater] Type: "Nordic" picks C52840Dongle, anything else C52810Dongle.
        /// </summary>
        private string strType;
        /// <summary>
        /// Created at load with device ID 0. It finds the device, reads and resets it, and gives
        /// the Sonix VID/PID. Each flashed image gets its own object from CreateDongle instead.
        /// </summary>
        private CBase dongle;
        /// <summary>
        /// Set at load and on each click, and overwritten from the worker thread while it polls for
        /// the device in bootloader mode.
        /// </summary>
        private HidDevice targetDev;

        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            IniFile INIFILE = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "Config.ini");
            strType = INIFILE.ReadString("FWUpdater", "Type", "");
            // strType must be read first because it picks the class. Without Config.ini or the
            // key, strType is "" and the result is C52810Dongle.
            dongle = CreateDongle(0);

            // FindDevice filters through dongle, so dongle has to exist before this call.
            targetDev = FindDevice();
            string fw = "";
            // The && keeps GetFW from being called with a null device.
            if (targetDev != null && dongle.GetFW(targetDev, ref fw))
            {
                labelStatus.Text = "Device found";
                labelVersion.Text = "FW: " + fw;
            }
            else
            {
                labelStatus.Text = "No device found";
            }
        }

        /// <summary>
        /// A new object for each image, so that its nCacheSize count starts at the first block.
        /// </summary>
        private CBase CreateDongle(byte deviceID)
        {
            // The == match is ordinal and case-sensitive, so "nordic" selects C52810Dongle.
            if (strType == "Nordic")
            {
                C52840Dongle nordic = new C52840Dongle();
                nordic.deviceID = deviceID;
                nordic.scbLogFn = HidLog;
                return nordic;
            }

            // The deviceID argument is not used for this type.
            C52810Dongle sonix = new C52810Dongle();
            sonix.scbLogFn = HidLog;
            return sonix;
        }

        private void HidLog(byte[] buffer, string log)
        {
            // The buffer is appended as hyphen-separated hex pairs; for example, {0x01, 0xA1}
            // becomes "01-A1".
            LogHelper.WriteLog(log + BitConverter.ToString(buffer));
        }

        private HidDevice FindDevice()
        {
            // Gives the first device whose feature report length equals nMaxFeatureReport exactly,
            // or null. The worker thread also calls it.
            return DeviceList.Local.GetHidDevices().FirstOrDefault(dev => dongle.ExistVIDPID(dev) && dev.GetMaxFeatureReportLength() == dongle.nMaxFeatureReport);
        }

        private void AddLog(string message)
        {
            LogHelper.WriteLog(message);
            // Touches the text box, so it must run on the window's thread: Load, the click,
            // ProgressChanged and RunWorkerCompleted all do.
            textBoxLog.AppendText(message + Environment.NewLine);
        }

        /// <summary>
        /// From the worker: the message reaches the log box on the window's thread.
        /// </summary>
        private void Log(string message)
        {
            // The percentage is 0 and the message travels as user state; ProgressChanged tells the
            // two kinds apart by that state.
            backgroundWorker.ReportProgress(0, message);
        }

        private void buttonUpdate_Click(object sender, EventArgs e)
        {
            // Searches again instead of trusting the result from load, so a dongle plugged in
            // after start is found.
            targetDev = FindDevice();
            if (targetDev == null)
            {
                labelStatus.Text = "No device found";
                AddLog("No device found");
                return;
            }

            // The button stays off until RunWorkerCompleted. RunWorkerAsync throws
            // InvalidOperationException if the worker is still busy.
            buttonUpdate.Enabled = false;
            progressBar.Value = 0;
            backgroundWorker.RunWorkerAsync();
        }

        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // File names are read again here, so edits made after load apply, but the type stays
            // the strType read at load.
            IniFile INIFILE = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "Config.ini");
            bool ret;
            if (strType == "Nordic")
            {
                // The && stops after the first failing image. An empty FWFile2 returns true, so a
                // single image is enough.
                ret = UpdateImage("NRF528xx", INIFILE.ReadString("Nordic", "FWFile", ""), 0)
                    && UpdateImage("NRF528xx", INIFILE.ReadString("Nordic", "FWFile2", ""), 1);
            }
            else
            {
                // The second Sonix image goes through the vendor ISP instead of the bootloader
                // path.
                ret = UpdateImage("NRF52810+264J", INIFILE.ReadString("Sonix", "FWFile", ""), 0)
                    && UpdateSonixISP(INIFILE.ReadString("Sonix", "FWFile2", ""));
            }

            // The reason was already logged. e.Result stays null, so RunWorkerCompleted only turns
            // the button back on.
            if (!ret)
            {
                return;
            }

            // ResetDevice is called on the concrete classes, hence the casts.
            if (dongle is C52840Dongle)
            {
                ((C52840Dongle)dongle).ResetDevice(targetDev);
            }
            else
            {
                ((C52810Dongle)dongle).ResetDevice(targetDev);
            }

            // Looks the device up again after the reset instead of keeping the old handle.
            targetDev = FindDevice();
            string fw = "";
            if (targetDev == null || !dongle.GetFW(targetDev, ref fw))
            {
                Log("Read firmware version failed");
                return;
            }
            // RunWorkerCompleted shows this string as the new version.
            e.Result = fw;
            Log("Update success, firmware version " + fw);
        }

        /// <summary>
        /// Flashes one image through the bootloader: erase, program every block, verify every
        /// block, exit. An empty name is skipped.
        /// </summary>
        private bool UpdateImage(string folder, string fileName, byte deviceID)
        {
            // An empty name means the image is not configured, and it counts as success so the
            // chain in DoWork goes on.
            if (fileName == "")
            {
                return true;
            }

            // deviceID picks which MCU of a Nordic dongle the reports address.
            CBase imageDongle = CreateDongle(deviceID);
            HexHelper hexHelper = new HexHelper();
            // The file is read from the base directory, then folder, then fileName.
            if (!hexHelper.ReadHexFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder, fileName)))
            {
                Log("Firmware file not found: " + fileName);
                return false;
            }
            // Fills listProgramData. Per the tests, each packet carries up to 32 data bytes:
            // length in byte 7, big-endian address in bytes 8–11, and data from byte 12, XORed
            // with 0x55.
            hexHelper.GetAddress();

            Log("Update " + fileName + ": enter bootloader mode");
            // The device drops out and must be found again, hence the polling loop that follows.
            imageDongle.SetBLDeviceMode(targetDev);
            string mode = "";
            // Tries at most 20 times, 200 ms apart, about 4 s in all. It stops as soon as the mode
            // reads "A1".
            for (int i = 0; i < 20 && mode != "A1"; i++)
            {
                // A real dongle comes back as a new device in bootloader mode.
                Thread.Sleep(200);
                targetDev = FindDevice();
                mode = targetDev == null ? "" : imageDongle.GetDeviceMode(targetDev);
            }
            if (mode != "A1")
            {
                Log("Enter bootloader mode failed");
                return false;
            }

            string bootloaderFW = "";
            // The bootloader version is only logged.
            imageDongle.GetBLFW(targetDev, ref bootloaderFW);
            Log("Bootloader version " + bootloaderFW);

            // Byte 1 of each reply is the status; 0xA1 means the command finished in bootloader
            // mode.
            if (imageDongle.Erase(targetDev)[1] != 0xA1)
            {
                Log("Erase failed");
                return false;
            }
            Log("Erase done");

            int count = hexHelper.listProgramData.Count;
            for (int i = 0; i < count; i++)
            {
                if (imageDongle.Program(targetDev, hexHelper.listProgramData[i])[1] != 0xA1)
                {
                    Log("Program failed at block " + i);
                    return false;
                }
                // Programming fills the first half of the bar with integer division; with 2 blocks
                // it reports 25, then 50.
                backgroundWorker.ReportProgress((i + 1) * 50 / count);
            }
            Log("Program done");

            for (int i = 0; i < count; i++)
            {
                byte[] packet = hexHelper.listProgramData[i];
                // Bytes 8–11 hold the block's big-endian address, passed on as four ints.
                int[] address = { packet[8], packet[9], packet[10], packet[11] };
                byte[] bufferRead = imageDongle is C52840Dongle
                    ? ((C52840Dongle)imageDongle).VerifyByAddress(targetDev, address)
                    : ((C52810Dongle)imageDongle).VerifyByAddress(targetDev, address);
                // Compares only the packet[7] data bytes from index 12 on; an 8-byte block checks
                // indices 12 through 19. Both sides are compared in their XORed form.
                for (int j = 12; j < 12 + packet[7]; j++)
                {
                    if (bufferRead[j] != packet[j])
                    {
                        Log("Verify failed at block " + i);
                        return false;
                    }
                }
                // Verifying fills the second half; with 2 blocks it reports 75, then 100.
                backgroundWorker.ReportProgress(50 + (i + 1) * 50 / count);
            }
            Log("Verify done");

            // Exit brings the device out of bootloader mode before the next image or the reset.
            imageDongle.Exit(targetDev);
            return true;
        }

        /// <summary>
        /// Flashes the second Sonix image through SnxHidLib.DLL's ISP. An empty name is skipped.
        /// </summary>
        private bool UpdateSonixISP(string fileName)
        {
            if (fileName == "")
            {
                return true;
            }

            // The VID/PID come from dongle and are cast to ushort. At least one device is
            // required, and index 0 selects the first.
            if (SnxHidLibCS.SnxISP_GetDevNum((ushort)dongle.nVID, (ushort)dongle.nPID) < 1)
            {
                Log("No Sonix device found");
                return false;
            }
            SnxHidLibCS.SnxISP_SetDevIndex(0);

            // The library takes an ANSI path in unmanaged memory, which is freed right after the
            // load whether or not the load worked.
            IntPtr strFileName = Marshal.StringToHGlobalAnsi(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NRF52810+264J", fileName));
            bool loaded = SnxHidLibCS.SnxISP_LoadHexFileData(strFileName);
            Marshal.FreeHGlobal(strFileName);
            if (!loaded)
            {
                Log("Load " + fileName + " failed, error code " + SnxHidLibCS.SnxISP_GetLastErrorCode());
                return false;
            }

            Log("Update " + fileName + ": ISP");
            SnxHidLibCS.SnxISP_StartISP();
            // Polls without sleeping and reports each position straight to the bar, so positions
            // must stay within the bar's 0–100 range.
            while (!SnxHidLibCS.SnxISP_IsWorkFinished())
            {
                backgroundWorker.ReportProgress(SnxHidLibCS.SnxISP_GetISPProcessPos());
            }

            // Success is judged only by an error code of 0 after the work finishes.
            int errorCode = SnxHidLibCS.SnxISP_GetLastErrorCode();
            if (errorCode != 0)
            {
                Log("ISP failed, error code " + errorCode);
                return false;
            }
            Log("ISP done");
            return true;
        }

        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState != null)
            {
                // Only Log sends user state, and it is always a string.
                AddLog((string)e.UserState);
            }
            else
            {
                // ProgressBar.Value throws outside Minimum..Maximum, which defaults to 0..100.
                progressBar.Value = e.ProgressPercentage;
            }
        }

        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Checked first because reading e.Result throws when DoWork ended with an exception.
            if (e.Error != null)
            {
                AddLog("Update failed: " + e.Error.Message);
            }
            else if (e.Result != null)
            {
                labelVersion.Text = "FW: " + e.Result;
            }
            // Turned back on in every outcome, which is also what ClickUpdate in the tests waits
            // for.
            buttonUpdate.Enabled = true;
        }
    }
}
