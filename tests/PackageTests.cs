/*
 * Checks how PackageHelper maps the entries of a zip package to device files. Each test builds a
 * small archive in memory whose entries each hold "data of " followed by the entry name, then
 * reads the entries back by index. The second test switches off the check in the shared AppState,
 * so the class runs in the AppState collection.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using LorbeLio.Base;
using LorbeLio.Model;
using Xunit;

namespace LorbeLio.Tests
{
    /// <summary>
    /// Tests that read or set the shared AppState run one at a time.
    /// </summary>
    [CollectionDefinition("AppState")]
    public class AppStateCollection
    {
    }

    [Collection("AppState")]
    public class PackageTests
    {
        public static MemoryStream Zip(params string[] names)
        {
            var stream = new MemoryStream();
            // The true argument leaves the stream open when the archive is disposed, which is when
            // the archive's directory is written. Without it the stream would be closed before it
            // is returned.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (string name in names)
                {
                    using (var entry = zip.CreateEntry(name).Open())
                    {
                        byte[] data = Encoding.ASCII.GetBytes("data of " + name);
                        entry.Write(data, 0, data.Length);
                    }
                }
            }
            // Rewound so that PackageHelper reads the archive from its start rather than from the
            // end of what was written.
            stream.Position = 0;
            return stream;
        }

        private static string Read(Stream stream)
        {
            return new StreamReader(stream).ReadToEnd();
        }

        [Fact]
        public void EntriesReachTheirFiles()
        {
            var package = new PackageHelper(Zip("Firmware.bin", "ConfigurationData.bin"));

            Assert.Equal(2, package.NumberOfFilesInZip());
            // Entries come back in the order they were added: index 0 is Firmware.bin and index 1
            // is ConfigurationData.bin.
            var first = package.GetZipEntry(0);
            var second = package.GetZipEntry(1);
            Assert.Equal(Device.FileId.Firmware, first.Item1);
            Assert.Equal("data of Firmware.bin", Read(first.Item2));
            Assert.Equal(Device.FileId.ConfigurationData, second.Item1);
            Assert.Equal("data of ConfigurationData.bin", Read(second.Item2));
        }

        [Fact]
        public void AnEntryThatNamesNoFileIsRefusedUnlessTheCheckIsOff()
        {
            // With the check on, an entry whose name matches no file makes the constructor itself
            // throw. The throw does not wait until the entry is read.
            Assert.ThrowsAny<Exception>(() => new PackageHelper(Zip("Firmware.bin", "Readme.txt")));

            AppState.Instance.NoZipCheckSet = true;
            try
            {
                var package = new PackageHelper(Zip("Firmware.bin", "Readme.txt"));
                Assert.Equal(Device.FileId.Firmware, package.GetZipEntry(0).Item1);
                Assert.ThrowsAny<Exception>(() => package.GetZipEntry(1));
            }
            finally
            {
                // Reset in finally so that a failed assertion does not leave the check off for the
                // other tests in the collection.
                AppState.Instance.NoZipCheckSet = false;
            }
        }
    }
}
