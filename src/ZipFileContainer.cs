/*
 * Packs string items into a zip container and reads them back. Writing compresses and encrypts
 * each item into a GUID-named temp file and records item id to file name in _NewManifestContent.
 * ManifestService then writes an encrypted manifest.xml, and the zip's entries are replaced with
 * those files. Reading finds manifest.xml, decrypts it through ManifestService, selects the
 * requested documents, then decrypts each matching entry, decompressing it when it is flagged,
 * into a string keyed by item id. _NewManifestContent lives on the instance and is cleared at the
 * start of each write.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Linq;
using System.Runtime.ExceptionServices;
using Intuit.Applications.ProSeries.Utils.Encryption;
using Intuit.Application.ProSeries.ZipFileContainerAPI.Interfaces;
using Intuit.Application.ProSeries.ZipFileContainerAPI.Objects;
using Intuit.Application.ProSeries.ZipFileContainerAPI.HelperClasses;
using Intuit.Applications.ProSeries.Utils.Compression;
using Intuit.Applications.ProSeries.Utils.Logging;


namespace Intuit.Application.ProSeries.ZipFileContainerAPI
{
    public class ZipFileContainer: IZipFileContainer
    {

        #region Constants
        private const string kManifestFileName = "manifest.xml";
        #endregion

        // Members (private)
        private ManifestService _ManifestService;
        /// <summary>
        /// Maps item id to GUID file name for the write in progress; WriteFileContent fills it and
        /// GenerateManifestFile reads it.
        /// </summary>
        private Dictionary<string, string> _NewManifestContent;
        private LogWrapper logger = new LogWrapper();

        public ZipFileContainer()
        {
            _ManifestService = new ManifestService();
            _NewManifestContent = new Dictionary<string, string>();
        }


        public Dictionary<string, string> ReadZipFileContainer(string fileToRead, List<string> itemIds)
        {
            if (!File.Exists(fileToRead))
            {
                throw new FileNotFoundException("File not found", fileToRead);
            }

            // This is checked after the file check, so a missing file is reported before a null
            // list.
            if (itemIds == null)
            {
                throw new ArgumentNullException();
            }

            var itemDatas = new Dictionary<string, string>();

            try
            {
                Manifest manifest;
                // load zipfile entries
                using (ZipArchive containerArchive = ZipFile.OpenRead(fileToRead))
                {
                    // Matches the first entry, in archive order, whose lower-cased name contains
                    // manifest.xml.
                    var manifestEntry = containerArchive.Entries.FirstOrDefault(x => x.Name.ToLower().Contains(kManifestFileName));
                    if (manifestEntry == null)
                    {
                        throw new FileNotFoundException("ZipContainer did not contain file: " + kManifestFileName);
                    }

                    // Create memory stream
                    using (var msManifest = new MemoryStream())
                    {
                        using (var manifestEntryStream = manifestEntry.Open())
                        {
                            manifestEntryStream.CopyTo(msManifest);
                        }
                        // The entry is copied into memory because the decryptor takes a
                        // MemoryStream, and it is rewound so that decryption starts at byte 0.
                        msManifest.Position = 0;

                        // Open manifest and pull out manifest file documents
                        manifest = _ManifestService.OpenContainer(msManifest);
                    }


                    // Extract document set and load from container archive
                    var filteredEntries = ExtractDocumentSet(manifest, itemIds);

                    // Get tax file
                    foreach (KeyValuePair<string, Document> itemData in filteredEntries)
                    {
                        // Keys are the requested ids, or for item "1" the last path segment of
                        // each persistent-object entity type.
                        string itemId = itemData.Key;
                        var entityKeyToFind = itemData.Value.EntityKey;

                        // Entry names are compared case-insensitively with the document's entity
                        // key, which WriteFileContent set to the GUID file name.
                        var containerEntry = containerArchive.Entries.FirstOrDefault(x => x.Name.ToLower().Equals(entityKeyToFind.ToLower()));
                        if (containerEntry == null)
                        {
                            throw new FileNotFoundException("ZipContainer did not contain file: " + entityKeyToFind);
                        }


                        using (var msDocument = new MemoryStream())
                        {

                            using (var containerEntryStream = containerEntry.Open())
                            {
                                containerEntryStream.CopyTo(msDocument);
                            }

                            msDocument.Position = 0;

                            string itemDataResult = GetFileContent(itemData.Value, msDocument);

                            // Add would throw on a repeated key, but the dictionary from
                            // ExtractDocumentSet already holds each key only once.
                            itemDatas.Add(itemId, itemDataResult);
                        }
                    }
                }
            }
            catch (AggregateException e)
            {
                logger.LogException(e);
                // Parallel.ForEach in ExtractDocumentSet wraps exceptions from its body in an
                // AggregateException. The first inner exception is rethrown here with its original
                // stack trace, so a missing TaxML still surfaces as a FileNotFoundException.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            catch (Exception e)
            {
                // Unhandled Exception
                logger.LogException(e);
                throw;
            }
            finally
            {
                // Clean up
                _ManifestService.CloseContainer();
            }

            return itemDatas;
        }


        public bool WriteZipFileContainer(string fileToWrite, Dictionary<string,string> itemDatas)
        {
            string tempDirectory = string.Empty;
            var fileList = new BlockingCollection<string>();

            try
            {
                // Null or empty input writes nothing and returns false, leaving any existing zip
                // untouched.
                if (itemDatas == null || itemDatas.Count == 0)
                {
                    return false;
                }

                // Clean out any old record of manifest content
                _NewManifestContent.Clear();

                // A path with no directory part is rejected: report.zip on its own fails, while
                // C:\out\report.zip passes.
                if (string.IsNullOrEmpty(Path.GetDirectoryName(fileToWrite)))
                {
                    throw new ArgumentException("Bad file path", fileToWrite);
                }

                // Create temp directory
                tempDirectory = Path.Combine(Path.GetTempPath(), ZipFileContainerUtils.GenerateGUID());
                // The new folder has a fresh GUID name under the temp path; the exists check only
                // matters if that name collides with an existing folder.
                if (Directory.Exists(tempDirectory))
                {
                    Directory.Delete(tempDirectory, true);
                }
                Directory.CreateDirectory(tempDirectory);


                foreach (KeyValuePair<string, string> itemData in itemDatas)
                {
                    // Each item becomes one compressed, encrypted file and one manifest entry.
                    string generatedFilePath = WriteFileContent(tempDirectory, itemData.Key, itemData.Value);
                    fileList.Add(generatedFilePath);
                }

                // Generate & add manifest file
                var manifestFilePath = Path.Combine(tempDirectory, kManifestFileName);
                _ManifestService.GenerateManifestFile(manifestFilePath, _NewManifestContent);
                // The manifest is added last, after every item has registered its file name.
                fileList.Add(manifestFilePath);

                // Generate archiver file out of temp directory contents
                ZipFileContainerUtils.GenerateArchivedFile(fileList, fileToWrite);
                return true;
            }
            catch (Exception e)
            {
                // Unhandled Error
                logger.LogException(e);
                throw;
            }
            finally
            {
                // Clean up temp directory
                if (Directory.Exists(tempDirectory))
                {
                    // This runs on both success and failure; when tempDirectory is still empty,
                    // Directory.Exists returns false and nothing is deleted.
                    Directory.Delete(tempDirectory, true);
                }
            }
        }
        /// <summary>
        /// Returns the manifest XML from the last read or write on this instance, or null if
        /// neither has run yet.
        /// </summary>
        public string GetManifestFileContent()
        {
            return _ManifestService.GetManifestStringContents();
        }

        #region Methods (private)

        private string GetFileContent(Document document, MemoryStream documentStream)
        {
            // Get Decrypted File
            MemoryStream rawTaxStream = ReadFileContent(documentStream);

            // Decompression depends on the attribute compressed=true; an entry without it is
            // returned as plain UTF-8 after decryption.
            if (document.Attributes.Any(x => x.Key.Equals(ZipFileContainerUtils.kCompressedKey) && x.Value.Equals(ZipFileContainerUtils.kTrueValue)))
            {
                using (var uncompressedStream = GZipCompression.Decompress(rawTaxStream))
                {
                    return ZipFileContainerUtils.MemoryStreamToString(uncompressedStream);
                }
            }
            else
            {
                using (rawTaxStream)
                {
                    return ZipFileContainerUtils.MemoryStreamToString(rawTaxStream);
                }
            }

        }


        private string ExtractPOFileName(Document doc)
        {
            // Example: the entity type /tax/income/individual/taxreturn/po/42 gives 42, which
            // becomes that document's key in the result.
            return doc.EntityType.Split('/').Last();
        }


        private IDictionary<string, Document> ExtractDocumentSet(Manifest manifest, List<string> itemIds)
        {
            var documentSet = new ConcurrentDictionary<string,Document>();
            
            // Ids are processed concurrently, so results go into a ConcurrentDictionary, and
            // TryAdd keeps the first document stored under each key.
            Parallel.ForEach(itemIds, itemId =>
            {
                if (itemId.Equals(ZipFileContainerUtils.kAllPOsItemId))
                {
                    // Item "1" takes every document whose entity type contains the
                    // persistent-object prefix, keyed by the file name part rather than by "1".
                    manifest.Documents.Where(p => p.EntityType.Contains(ZipFileContainerUtils.kPersistentObjectDocument))
                        .ToList()
                        .ForEach(p => documentSet.TryAdd(ExtractPOFileName(p), p));

                    return;
                }

                var entityTypeToFind = ZipFileContainerUtils.GetEntityTypeString(itemId);

                // Case-insensitive suffix match on the full entity-type path; the first matching
                // document wins.
                Document documentItem = manifest.Documents.FirstOrDefault(x => x.EntityType.ToLower().EndsWith(entityTypeToFind.ToLower()));

                if (documentItem != null)
                {
                    documentSet.TryAdd(itemId, documentItem);
                }
                else
                {
                    // A missing TaxML (0) or a non-numeric item throws;
                    // a missing numeric item is left out of the reply
                    if (itemId.Equals(ZipFileContainerUtils.kTaxMLItemId) || !double.TryParse(itemId, out double result))
                    {
                        throw new FileNotFoundException("Manifest does not contain the EntityType: " + entityTypeToFind);
                    }
                }
            });

            return documentSet;
        }


        private MemoryStream ReadFileContent(MemoryStream ms)
        {
            string key, iv;
            // Every document is decrypted with the same document key pair, whatever its item id.
            _ManifestService.ExtractKeyAndIVForDocuments(out key, out iv);
            return ZipFileContainerUtils.DecryptText(ms, key, iv);
        } 


        private string WriteFileContent(string containerDirectoryPath, string itemId, string data)
        {
            try
            {
                // The GUID is both the temp file name and, through GenerateArchivedFile, the zip
                // entry name that the manifest stores as the entity key.
                var newFileName = ZipFileContainerUtils.GenerateGUID();
                string encryptedFilePath = Path.Combine(containerDirectoryPath, newFileName);

                string key, iv;
                // The key pair is chosen by item id, so an item whose id is "Manifest" is
                // encrypted with the manifest pair.
                _ManifestService.ExtractKeyAndIV(itemId, out key, out iv);

                // The text is turned into UTF-8 bytes, then GZip-compressed, then encrypted;
                // GetFileContent undoes these steps in reverse order.
                using (var compressedStream = GZipCompression.Compress(ZipFileContainerUtils.StringToMemoryStream(data)))
                {
                    ZipFileContainerUtils.EncryptTextToFile(compressedStream, encryptedFilePath, key, iv);
                }

                // Replace or add the new manifest information
                if (!_NewManifestContent.ContainsKey(itemId))
                {
                    _NewManifestContent.Add(itemId, newFileName);
                }
                else
                {
                    _NewManifestContent[itemId] = newFileName;
                }

                return encryptedFilePath;
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion
    }
}
