using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using LorbeLio.Model;

namespace LorbeLio.Base
{
    /// <summary>
    /// Reads an upgrade package: a zip whose entries are named after the device file they go to,
    /// e.g. Firmware.bin. Unless the zip check is switched off, a package with an entry that names
    /// no device file is refused before any entry is given.
    /// </summary>
    public class PackageHelper
    {
        private readonly ZipArchive _zip;

        public PackageHelper(Stream stream)
        {
            _zip = new ZipArchive(stream, ZipArchiveMode.Read);
            if (!AppState.Instance.NoZipCheckSet && _zip.Entries.Any(entry => ToFileId(entry) == null))
            {
                throw new Exception("The package holds a file that is no device file");
            }
        }

        public int NumberOfFilesInZip()
        {
            return _zip.Entries.Count;
        }

        public Tuple<Device.FileId, Stream> GetZipEntry(int i)
        {
            ZipArchiveEntry entry = _zip.Entries[i];
            Device.FileId? id = ToFileId(entry);
            if (id == null)
            {
                throw new Exception(entry.FullName + " is no device file");
            }

            return Tuple.Create(id.Value, entry.Open());
        }

        private static Device.FileId? ToFileId(ZipArchiveEntry entry)
        {
            string name = Path.GetFileNameWithoutExtension(entry.Name);
            return Enum.GetValues<Device.FileId>().Cast<Device.FileId?>().FirstOrDefault(id => id.ToString() == name);
        }
    }
}
