// Replacement of the client's CommonUtils library type FilesHelper: path and file-content helpers
// (the client's own library, not in this repository).
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace IxneVia.Client.CommonUtils.SharedFramework
{
    public static class FilesHelper
    {
        /// <summary>
        /// The absolute form of the path, with characters the file system cannot hold replaced by
        /// '_'.
        /// </summary>
        public static string ConvertToSafePath(string path)
        {
            var invalid = Path.GetInvalidPathChars();
            var safe = new string(path.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
            return Path.GetFullPath(safe);
        }

        /// <summary>The gzip-unpacked bytes; data that is not gzip throws.</summary>
        public static byte[] UnpackZip(byte[] data)
        {
            using (var input = new MemoryStream(data))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                gzip.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
