// Replacement of the client's CommonUtils library type Nsis7zHandler: extracts a 7z archive, as
// the client's installer packages are (the client's own library, not in this repository). The
// reading, unpacking and checking are SharpCompress's.
using System.IO;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;

namespace IxneVia.Client.CommonUtils
{
    public static class Nsis7zHandler
    {
        /// <summary>
        /// Extracts every entry of the archive, with its folders, into the folder (created when
        /// missing; existing files are overwritten). A missing or unreadable archive throws, and so
        /// does a damaged one (a file whose CRC does not match, or an entry that would land
        /// outside the folder).
        /// </summary>
        public static void Extract(string file, string folder)
        {
            var root = Path.GetFullPath(folder);
            Directory.CreateDirectory(root);
            using (var archive = SevenZipArchive.OpenArchive(file, null))
            {
                archive.WriteToDirectory(root, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
            }
        }
    }
}
