/*
 * Drives Program's startup by reflection. One test has UnZip unpack a password-protected XVI.zip
 * beside the exe, and the other runs the entry point while the test holds the mutex a running copy
 * would hold.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace FirmwareUpdate.Tests
{
    public class StartupTests
    {
        [Fact]
        public void UnZipSortsImagesAndMovesSupportFilesBesideTheExe()
        {
            string dir = Helpers.BaseDir;
            Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>
            {
                { "Config.ini", Encoding.ASCII.GetBytes("[Nordic]\r\nFWFile=n1.hex\r\nFWFile2=n2.hex\r\n[Sonix]\r\nFWFile=s1.hex\r\nFWFile2=s2.hex\r\n") },
                { "log4net.config", File.ReadAllBytes(dir + "log4net.config") },
                { "SnxHidLib.DLL", File.ReadAllBytes(dir + "SnxHidLib.DLL") },
                { "n1.hex", Encoding.ASCII.GetBytes("n1") },
                { "n2.hex", Encoding.ASCII.GetBytes("n2") },
                { "s1.hex", Encoding.ASCII.GetBytes("s1") },
                { "s2.hex", Encoding.ASCII.GetBytes("s2") },
            };
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(dir + "XVI.zip")))
            {
                zip.Password = "ZIP_PASSWORD_PLACEHOLDER";
                foreach (KeyValuePair<string, byte[]> entry in entries)
                {
                    zip.PutNextEntry(new ZipEntry(entry.Key));
                    zip.Write(entry.Value, 0, entry.Value.Length);
                }
            }
            // Deleted so that the asserts prove these files came out of the zip.
            File.Delete(dir + "Config.ini");
            File.Delete(dir + "log4net.config");
            File.Delete(dir + "SnxHidLib.DLL");

            // UnZip is private, static and takes no arguments, so it is called by reflection.
            typeof(CBase).Assembly.GetType("FirmwareUpdate.Program").GetMethod("UnZip", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            File.Delete(dir + "XVI.zip");

            // Nordic images land in NRF528xx and Sonix images in NRF52810+264J, the folders
            // UpdateImage and UpdateSonixISP read from.
            Assert.Equal(entries["n1.hex"], File.ReadAllBytes(dir + "NRF528xx/n1.hex"));
            Assert.Equal(entries["n2.hex"], File.ReadAllBytes(dir + "NRF528xx/n2.hex"));
            Assert.Equal(entries["s1.hex"], File.ReadAllBytes(dir + "NRF52810+264J/s1.hex"));
            Assert.Equal(entries["s2.hex"], File.ReadAllBytes(dir + "NRF52810+264J/s2.hex"));
            Assert.Equal(entries["Config.ini"], File.ReadAllBytes(dir + "Config.ini"));
            Assert.Equal(entries["log4net.config"], File.ReadAllBytes(dir + "log4net.config"));
            Assert.Equal(entries["SnxHidLib.DLL"], File.ReadAllBytes(dir + "SnxHidLib.DLL"));
            // The extraction must leave no XVI folder behind.
            Assert.False(Directory.Exists(dir + "XVI"));
        }

        [Fact]
        public void ASecondCopyLeavesTheRunningCopysFirmwareFoldersAlone()
        {
            string dir = Helpers.BaseDir;
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(dir + "XVI.zip")))
            {
                zip.Password = "ZIP_PASSWORD_PLACEHOLDER";
                zip.PutNextEntry(new ZipEntry("Config.ini"));
            }
            // A file standing for firmware a running copy is using; the second start must not
            // touch it.
            Directory.CreateDirectory(dir + "NRF528xx");
            File.WriteAllText(dir + "NRF528xx/inuse.hex", "in use");
            // Closes the "Instance already running" box.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            // Closes the newest open form on each tick. A Windows Forms timer ticks only while a
            // message loop runs, such as the one behind the message box.
            timer.Tick += (sender, e) => Application.OpenForms[Application.OpenForms.Count - 1].Close();
            timer.Start();

            // The mutex is taken at creation under Application.ProductName, the name the entry
            // point is expected to check.
            using (new Mutex(true, Application.ProductName))
            {
                typeof(CBase).Assembly.EntryPoint.Invoke(null, null);
            }
            timer.Dispose();
            File.Delete(dir + "XVI.zip");

            // The folder's contents must survive the second start.
            Assert.True(File.Exists(dir + "NRF528xx/inuse.hex"));
        }
    }
}
