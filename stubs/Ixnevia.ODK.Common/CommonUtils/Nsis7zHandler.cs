// Replacement of the client's CommonUtils library type Nsis7zHandler: extracts a 7z archive, as
// the client's installer packages are (the client's own library, not in this repository). The
// reading and unpacking are SharpCompress's; each file is checked against the CRC the archive
// records for it.
using System.IO;
using SharpCompress.Archives.SevenZip;

namespace IxneVia.Client.CommonUtils
{
    public static class Nsis7zHandler
    {
        private static readonly uint[] s_CrcTable = BuildCrcTable();

        /// <summary>
        /// Extracts every entry of the archive, with its folders, into the folder (created when
        /// missing; existing files are overwritten). A missing or unreadable archive throws, and so
        /// does a damaged one (InvalidDataException when a file's CRC does not match, and the
        /// file is removed, or when an entry would land outside the folder).
        /// </summary>
        public static void Extract(string file, string folder)
        {
            var root = Path.GetFullPath(folder);
            Directory.CreateDirectory(root);
            using (var archive = SevenZipArchive.Open(file))
            using (var reader = archive.ExtractAllEntries())
            {
                while (reader.MoveToNextEntry())
                {
                    var entry = reader.Entry;
                    var name = entry.Key.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                    var target = Path.GetFullPath(Path.Combine(root, name));
                    if (!target.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
                    {
                        throw new InvalidDataException("Entry outside of the destination folder: " + entry.Key);
                    }
                    if (entry.IsDirectory)
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    uint crc;
                    using (var input = reader.OpenEntryStream())
                    using (var output = File.Create(target))
                    {
                        crc = CopyWithCrc(input, output);
                    }
                    // the archive records 0 when it has no CRC for the entry
                    if (entry.Crc != 0 && crc != (uint)entry.Crc)
                    {
                        File.Delete(target);
                        throw new InvalidDataException("CRC mismatch, the archive is damaged: " + entry.Key);
                    }
                }
            }
        }

        private static uint CopyWithCrc(Stream input, Stream output)
        {
            var crc = 0xFFFFFFFFu;
            var buffer = new byte[81920];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (var i = 0; i < read; i++)
                {
                    crc = s_CrcTable[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
                }
                output.Write(buffer, 0, read);
            }
            return ~crc;
        }

        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                var c = n;
                for (var k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }
    }
}
