/*
 * Checks ZipFileContainer end to end: writing a dictionary of id-to-text items into a zip file,
 * reading them back by a list of ids, the manifest text each instance reports, how bad input
 * fails, and that a manifest altered by hand to repeat an entity type is refused. xUnit builds a
 * new instance for each test, so the constructor gives every test its own temporary directory and
 * Dispose removes it with everything written there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Intuit.Application.ProSeries.ZipFileContainerAPI;
using Intuit.Application.ProSeries.ZipFileContainerAPI.HelperClasses;
using Xunit;

namespace ZipFileContainerTests
{
    public class ZipFileContainerTests : IDisposable
    {
        private readonly string _Directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string _Path;
        /// <summary>
        /// Key "0" is the main item, reported in the manifest as taxml; "2" and "3" appear as po/2
        /// and po/3.
        /// </summary>
        private readonly Dictionary<string, string> _Items = new Dictionary<string, string>
        {
            { "0", "<taxml>main</taxml>" }, { "2", "po two" }, { "3", "po three" }
        };

        public ZipFileContainerTests()
        {
            Directory.CreateDirectory(_Directory);
            _Path = Path.Combine(_Directory, "container.zip");
        }

        public void Dispose()
        {
            Directory.Delete(_Directory, true);
        }

        /// <summary>
        /// Each read uses a new ZipFileContainer, so any result comes from the file on disk and not
        /// from the instance that wrote it.
        /// </summary>
        private Dictionary<string, string> Read(params string[] ids)
        {
            return new ZipFileContainer().ReadZipFileContainer(_Path, ids.ToList());
        }

        [Fact]
        public void WrittenItemsReadBack()
        {
            Assert.True(new ZipFileContainer().WriteZipFileContainer(_Path, _Items));

            // Both sides are sorted by key, so the comparison does not depend on dictionary order.
            Assert.Equal(_Items.OrderBy(x => x.Key), Read("0", "2", "3").OrderBy(x => x.Key));
        }

        [Fact]
        public void ReadingOneReturnsEveryNumberedItem()
        {
            new ZipFileContainer().WriteZipFileContainer(_Path, _Items);

            // Asking for "1", which was never written, returns items "2" and "3" but not the main
            // item "0".
            var items = Read("1");

            Assert.Equal(new[] { "2", "3" }, items.Keys.OrderBy(x => x));
            Assert.Equal("po three", items["3"]);
        }

        [Fact]
        public void ReadingAnIdMatchesOnlyThatItem()
        {
            // "20" starts with "2", and "Notes" is not a number; the reads below must still give
            // each key its own text.
            new ZipFileContainer().WriteZipFileContainer(_Path, new Dictionary<string, string>
            {
                { "0", "tax" }, { "20", "po twenty" }, { "2", "po two" }, { "Notes", "notes" }
            });

            Assert.Equal("po two", Read("2")["2"]);
            Assert.Equal("notes", Read("Notes")["Notes"]);
        }

        [Fact]
        public void ManifestNamesEachItemAfterWriteAndRead()
        {
            var writer = new ZipFileContainer();
            writer.WriteZipFileContainer(_Path, _Items);
            // The reader is a separate instance that asks only for "2", yet its manifest must also
            // name taxml and po/3.
            var reader = new ZipFileContainer();
            reader.ReadZipFileContainer(_Path, new List<string> { "2" });

            foreach (string manifest in new[] { writer.GetManifestFileContent(), reader.GetManifestFileContent() })
            {
                Assert.Contains("<entityType>/tax/income/individual/taxreturn/taxml</entityType>", manifest);
                Assert.Contains("<entityType>/tax/income/individual/taxreturn/po/2</entityType>", manifest);
                Assert.Contains("<entityType>/tax/income/individual/taxreturn/po/3</entityType>", manifest);
            }
        }

        [Fact]
        public void ReadErrors()
        {
            // No container exists yet, so even the main item cannot be found.
            Assert.Throws<FileNotFoundException>(() => Read("0"));
            new ZipFileContainer().WriteZipFileContainer(_Path, new Dictionary<string, string> { { "2", "po two" } });

            Assert.Throws<ArgumentNullException>(() => new ZipFileContainer().ReadZipFileContainer(_Path, null));
            // After a write with only "2", both "0" and the non-numeric "abc" throw, but "9" in a
            // list that also has "2" is simply left out of the result.
            Assert.Throws<FileNotFoundException>(() => Read("0"));
            Assert.Throws<FileNotFoundException>(() => Read("abc"));
            Assert.Equal(new[] { "2" }, Read("2", "9").Keys);
        }

        [Fact]
        public void WriteErrors()
        {
            var container = new ZipFileContainer();

            // Empty or null input returns false instead of throwing, while a relative path throws.
            Assert.False(container.WriteZipFileContainer(_Path, new Dictionary<string, string>()));
            Assert.False(container.WriteZipFileContainer(_Path, null));
            Assert.Throws<ArgumentException>(() => container.WriteZipFileContainer("container.zip", _Items));
        }

        [Fact]
        public void ManifestWithDuplicateEntityTypeIsRefused()
        {
            new ZipFileContainer().WriteZipFileContainer(_Path, _Items);
            // The key and IV taken for "Manifest" are what decrypt the manifest here and encrypt
            // it again.
            new ManifestService().ExtractKeyAndIV("Manifest", out string key, out string iv);
            using (ZipArchive zip = ZipFile.Open(_Path, ZipArchiveMode.Update))
            {
                var entry = zip.GetEntry("manifest.xml");
                var encrypted = new MemoryStream();
                using (var stream = entry.Open())
                {
                    stream.CopyTo(encrypted);
                }
                encrypted.Position = 0;
                var manifest = XDocument.Load(ZipFileContainerUtils.DecryptText(encrypted, key, iv));
                var document = manifest.Descendants().First(x => x.Name.LocalName == "document");
                // A copy of the first document element is inserted right after it, so two entries
                // share one entity type.
                document.AddAfterSelf(new XElement(document));
                string tampered = Path.Combine(_Directory, "manifest.xml");
                ZipFileContainerUtils.EncryptTextToFile(ZipFileContainerUtils.StringToMemoryStream(manifest.ToString()), tampered, key, iv);
                // The old entry is deleted before the tampered file is added, so the archive holds
                // only one manifest.xml.
                entry.Delete();
                zip.CreateEntryFromFile(tampered, "manifest.xml");
            }

            Assert.Throws<InvalidDataException>(() => Read("2"));
        }
    }
}
