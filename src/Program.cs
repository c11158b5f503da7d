/*
 * Allows only one running copy per product name, unpacks a bundled XVI.zip found next to the
 * executable, then runs Form1 on the UI thread. UnZip extracts the archive into a temporary XVI
 * folder and reads the Config.ini inside it to learn which firmware file names to sort. It moves
 * those files into the NRF528xx and NRF52810+264J folders, moves Config.ini, log4net.config and
 * SnxHidLib.DLL into the base folder, deletes XVI, and finally calls HideFiles to set attributes.
 * Every path is built by appending to AppDomain.CurrentDomain.BaseDirectory, which ends in a
 * separator, so plain concatenation gives a valid path.
 */
using INI.Control;
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using ZIP;

namespace FirmwareUpdate
{
    /// <summary>
    /// Allows only one running copy, which unpacks the bundled package if it is present and shows the form.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Both calls must run before any window is created, because
            // SetCompatibleTextRenderingDefault throws InvalidOperationException once a form
            // exists; that is why they come before the mutex and the unpack.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The mutex is created with initial ownership under the product name, and
            // isNewInstance is false when another process already holds a mutex of that name. The
            // using block keeps the mutex referenced until Application.Run returns, so it stays
            // held for the whole session.
            using (Mutex mutex = new Mutex(true, Application.ProductName, out bool isNewInstance))
            {
                if (isNewInstance)
                {
                    // Only the first copy unpacks, so a second launch leaves the running copy's
                    // firmware folders alone.
                    if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "XVI.zip"))
                    {
                        // Unpacking finishes before Form1 is constructed, so the firmware folders
                        // and the moved base files already exist at that point.
                        UnZip();
                    }

                    Application.Run(new Form1());
                }
                else
                {
                    // A second launch shows this notice and exits without touching any files.
                    MessageBox.Show("Instance already running", "FirmwareUpdater");
                }
            }
        }

        /// <summary>
        /// Must run after UnZip has built both firmware folders, because DirectoryInfo.Attributes
        /// and GetFiles throw if a folder is missing. The two folders and log4net.config become
        /// Hidden and System, while SnxHidLib.DLL, Config.ini and the files inside the folders are
        /// set to Normal.
        /// </summary>
        private static void HideFiles()
        {
            // Hide folders
            var folderInfo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + "NRF528xx/");
            folderInfo.Attributes = System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System;
            var folderInfo2 = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + "NRF52810+264J/");
            folderInfo2.Attributes = System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System;

            File.SetAttributes(AppDomain.CurrentDomain.BaseDirectory + "log4net.config", System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System);
            // Normal replaces every other attribute, which clears any ReadOnly or Hidden flag the
            // file carried out of the archive.
            File.SetAttributes(AppDomain.CurrentDomain.BaseDirectory + "SnxHidLib.DLL", System.IO.FileAttributes.Normal);
            File.SetAttributes(AppDomain.CurrentDomain.BaseDirectory + "Config.ini", System.IO.FileAttributes.Normal);

            // GetFiles lists only the top level, so files in any subfolder keep their attributes.
            foreach (var file in folderInfo.GetFiles()) // Unhide files in folder
            {
                File.SetAttributes(file.FullName, System.IO.FileAttributes.Normal);
            }

            foreach (var file in folderInfo2.GetFiles()) // Unhide files in folder
            {
                File.SetAttributes(file.FullName, System.IO.FileAttributes.Normal);
            }
        }

        /// <summary>
        /// Uses System combined with Normal in place of Hidden, so the Hidden flag is cleared from
        /// the folders, log4net.config and the firmware files; SnxHidLib.DLL and Config.ini stay
        /// Normal.
        /// </summary>
        private static void ShowFiles()
        {
            var folderInfo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + "NRF528xx/");
            folderInfo.Attributes = System.IO.FileAttributes.System | System.IO.FileAttributes.Normal;

            var folderInfo2 = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + "NRF52810+264J/");
            folderInfo2.Attributes = System.IO.FileAttributes.System | System.IO.FileAttributes.Normal;

            File.SetAttributes(AppDomain.CurrentDomain.BaseDirectory + "log4net.config", System.IO.FileAttributes.System | System.IO.FileAttributes.Normal);
            File.SetAttributes(AppDomain.CurrentDomain.BaseDirectory + "SnxHidLib.DLL", System.IO.FileAttributes.Normal);
            File.SetAttributes(AppDomain.CurrentDomain.BaseDirectory + "Config.ini", System.IO.FileAttributes.Normal);

            foreach (var file in folderInfo.GetFiles()) // Unhide files in folder
            {
                File.SetAttributes(file.FullName, System.IO.FileAttributes.System | System.IO.FileAttributes.Normal);
            }

            foreach (var file in folderInfo2.GetFiles()) // Unhide files in folder
            {
                File.SetAttributes(file.FullName, System.IO.FileAttributes.System | System.IO.FileAttributes.Normal);
            }
        }

        /// <summary>
        /// The order of steps matters: Config.ini is read from XVI before it is moved out, and XVI
        /// is deleted last, taking any files that were not moved with it.
        /// </summary>
        private static void UnZip()
        {
            var _ZipHelper = new ZipHelper();

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The archive is opened with a fixed password passed to ZipHelper and is extracted
            // into the XVI subfolder.
            _ZipHelper.UnZip(baseDir + "XVI.zip", baseDir + "XVI//", "ZIP_PASSWORD_PLACEHOLDER");

            var folderInfo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + "XVI/");
            // Hidden and System keep the temporary folder out of the normal Explorer view while it
            // exists.
            folderInfo.Attributes = System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System;


            // Delete NRF528xx folder if it exists and recreate it.
            if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "NRF528xx"))
            {
                // The recursive delete discards firmware from an earlier run, so after each start
                // the folder holds only what this package names.
                Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "NRF528xx", true);        // Remove folder and any contents
            }

            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "NRF528xx"))
            {
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "NRF528xx");      // Create empty folder
                var folderInfo2 = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + "NRF528xx/");
                folderInfo2.Attributes = System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System;
            }

            // Move NRF528xx fw files to NRF528xx folder.
            IniFile _IniFile = new IniFile(baseDir + "XVI\\Config.ini");
            // A missing key yields the empty default. The built path then names the XVI folder
            // itself, File.Exists returns false for a directory, and that move is skipped.
            string nordicFile = _IniFile.ReadString("Nordic", "FWFile", "");
            string nordicFile2 = _IniFile.ReadString("Nordic", "FWFile2", "");
            string sonixFile = _IniFile.ReadString("Sonix", "FWFile", "");
            string sonixFile2 = _IniFile.ReadString("Sonix", "FWFile2", "");

            // File.Move throws when the target already exists, which is why the second check is
            // needed. For example, FWFile=app.hex moves XVI\app.hex to NRF528xx\app.hex.
            if (File.Exists(baseDir + "XVI\\" + nordicFile) && !File.Exists(baseDir + "NRF528xx\\" + nordicFile))
            {
                File.Move(baseDir + "XVI\\" + nordicFile, AppDomain.CurrentDomain.BaseDirectory + "NRF528xx\\" + nordicFile);
            }

            if (File.Exists(baseDir + "XVI\\" + nordicFile2) && !File.Exists(baseDir + "NRF528xx\\" + nordicFile2))
            {
                File.Move(baseDir + "XVI\\" + nordicFile2, AppDomain.CurrentDomain.BaseDirectory + "NRF528xx\\" + nordicFile2);
            }

            // Delete NRF52810+264J folder if it exists and recreate it.
            if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "NRF52810+264J"))
            {
                Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "NRF52810+264J", true);        // Remove folder and any contents
            }

            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "NRF52810+264J"))
            {
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "NRF52810+264J");      // Create empty folder
                var folderInfo2 = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + "NRF52810+264J/");
                folderInfo2.Attributes = System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System;
            }

            // The Sonix entries go to NRF52810+264J and are checked in the same way as the Nordic
            // ones.
            if (File.Exists(baseDir + "XVI\\" + sonixFile) && !File.Exists(baseDir + "NRF52810+264J\\" + sonixFile))
            {
                File.Move(baseDir + "XVI\\" + sonixFile, AppDomain.CurrentDomain.BaseDirectory + "NRF52810+264J\\" + sonixFile);
            }

            if (File.Exists(baseDir + "XVI\\" + sonixFile2) && !File.Exists(baseDir + "NRF52810+264J\\" + sonixFile2))
            {
                File.Move(baseDir + "XVI\\" + sonixFile2, AppDomain.CurrentDomain.BaseDirectory + "NRF52810+264J\\" + sonixFile2);
            }

            // Move other files to main folder.
            if (!File.Exists(baseDir + "Config.ini"))
            {
                // An existing Config.ini in the base folder is kept and not overwritten, and the
                // packaged copy is then deleted along with XVI. If the package lacks the file and
                // no base copy exists, File.Move throws FileNotFoundException.
                File.Move(baseDir + "XVI\\Config.ini", AppDomain.CurrentDomain.BaseDirectory + "Config.ini");
            }

            if (!File.Exists(baseDir + "log4net.config"))
            {
                File.Move(baseDir + "XVI\\log4net.config", AppDomain.CurrentDomain.BaseDirectory + "log4net.config");
            }

            if (!File.Exists(baseDir + "SnxHidLib.DLL"))
            {
                File.Move(baseDir + "XVI\\SnxHidLib.DLL", AppDomain.CurrentDomain.BaseDirectory + "SnxHidLib.DLL");
            }

            // Removing XVI folder
            if (Directory.Exists(baseDir + "XVI"))
            {
                // The recursive delete removes XVI together with every file that was not moved,
                // including the ones skipped because a copy already existed.
                Directory.Delete(baseDir + "XVI\\", true);      // removing exisiting folder
            }

            // Called last, so both firmware folders and the three base files exist when their
            // attributes are set.
            HideFiles();
        }

        /// <summary>
        /// Reports whether the current Windows identity is in the built-in Administrators role.
        /// With UAC enabled, a process that is not elevated returns false even for an administrator
        /// account.
        /// </summary>
        public static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
