/*
 * Holds the JSON model for an exported file and a temp path, and wraps SharpZipLib's FastZip in a
 * singleton that zips a whole directory or extracts an archive into one.
 */
using System.Collections.Generic;
using System.IO;
using Business.JsonData;
using ICSharpCode.SharpZipLib.Zip;

namespace Business.Export
{
    /// <summary>
    /// .mindnet 文件中的 json：导出的文件、它的全部子文件（maps）与这些文件的全部节点（nodes）
    /// </summary>
    public class MMMapExportModel : ServerMapModel
    {
        /// <summary>
        /// Both lists start empty, so a file with no sub-files or no nodes serializes as [] rather
        /// than null.
        /// </summary>
        public List<ServerMapModel> maps { get; set; } = new List<ServerMapModel>();
        public List<ServerNodeModel> nodes { get; set; } = new List<ServerNodeModel>();
    }

    /// <summary>
    /// 存放zip文件路径
    /// </summary>
    public class ZipPath
    {
        /// <summary>
        /// zip文件地址
        /// </summary>
        public static string filePath;

        /// <summary>
        /// Recomputed on every access under the WinForms user app data path. The directory is not
        /// created here.
        /// </summary>
        public static string tempFilePath
        {
            get { return System.Windows.Forms.Application.UserAppDataPath + "\\temp"; }
        }
    }

    /// <summary>
    /// zip 压缩与解压
    /// </summary>
    public class ZipHelper
    {
        private static readonly ZipHelper instance = new ZipHelper();

        public static ZipHelper GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// 把目录中的全部文件压缩为 zipFile，文件在压缩包中的路径相对于该目录
        /// </summary>
        public void ZipFileFromDirectory(string directory, string zipFile, int compressionLevel)
        {
            // The integer is cast straight to Deflater.CompressionLevel. Setting
            // CreateEmptyDirectories keeps empty folders in the archive.
            var zip = new FastZip { CompressionLevel = (ICSharpCode.SharpZipLib.Zip.Compression.Deflater.CompressionLevel)compressionLevel, CreateEmptyDirectories = true };
            // Passing true recurses into subdirectories, and a null filter includes every file.
            zip.CreateZip(zipFile, directory, true, null);
        }

        /// <summary>
        /// 解压到目录，返回解出的文件
        /// </summary>
        public List<string> UnZip(string zipFile, string directory)
        {
            new FastZip { CreateEmptyDirectories = true }.ExtractZip(zipFile, directory, null);
            // Lists every file under directory after extraction, including any that were already
            // there.
            return new List<string>(Directory.GetFiles(directory, "*", SearchOption.AllDirectories));
        }
    }
}
