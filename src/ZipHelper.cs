using ICSharpCode.SharpZipLib.Zip;

namespace ZIP
{
    /// <summary>
    /// Extracts password-protected zip packages through SharpZipLib.
    /// </summary>
    public class ZipHelper
    {
        public ZipHelper()
        {
        }

        /// <summary>
        /// Extracts every entry of zipFile below targetDirectory, creating the folders it needs.
        /// </summary>
        public void UnZip(string zipFile, string targetDirectory, string password)
        {
            FastZip fastZip = new FastZip();
            fastZip.Password = password;
            fastZip.ExtractZip(zipFile, targetDirectory, null);
        }
    }
}
