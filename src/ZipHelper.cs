/*
 * Extracts a zip archive into a target directory using SharpZipLib's FastZip, with no file filter.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace update_ap
{
    /// <summary>
    /// 解压更新包
    /// </summary>
    public class ZipHelper
    {
        public void UnZip(string zipFile, string targetDir)
        {
            new FastZip().ExtractZip(zipFile, targetDir, null);
        }
    }
}
