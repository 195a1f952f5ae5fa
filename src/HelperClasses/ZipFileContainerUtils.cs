/*
 * Static helpers shared by the container and manifest code: stream encryption and decryption
 * through CryptoUtil, GUID naming, zip building, mapping item ids to manifest entity types, and
 * UTF-8 conversion between strings and memory streams. The entity-type paths built here are stored
 * in the manifest on write and matched again on read to select documents. GUIDs name both the
 * temporary item files and their zip entries. Both crypto helpers wrap any failure in a plain
 * Exception that carries the original as its inner exception.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Intuit.Applications.ProSeries.Utils.Compression;
using Intuit.Applications.ProSeries.Utils.Encryption;
using Intuit.Application.ProSeries.ZipFileContainerAPI.Objects;
using System.Text;
using Attribute = Intuit.Application.ProSeries.ZipFileContainerAPI.Objects.Attribute;
using System.Collections.Concurrent;


namespace Intuit.Application.ProSeries.ZipFileContainerAPI.HelperClasses
{
    public static class ZipFileContainerUtils
    {
        #region Constants

        /// <summary>
        /// Item id "0" selects the single TaxML document and "1" selects every persistent-object
        /// document; any other id is treated as the name of one persistent-object document.
        /// </summary>
        public const string kTaxMLItemId = "0";
        public const string kAllPOsItemId = "1";
        public const string kManifestItemId = "Manifest";
        public const string kTaxMLResourceStringIdentifier = "IndividualTaxDocument";
        public const string kPOsResourceStringIdentifier = "PersistentObjectDocument";
        public const string kIndividualTaxDocument = "/tax/income/individual/taxreturn/taxml";
        /// <summary>
        /// The trailing slash matters: GetEntityTypeString appends an item id directly after it,
        /// and ExtractDocumentSet matches documents on this prefix.
        /// </summary>
        public const string kPersistentObjectDocument = "/tax/income/individual/taxreturn/po/";
        /// <summary>
        /// Every written document carries this key with the value "true", which tells the reader to
        /// GZip-decompress the item after decrypting it.
        /// </summary>
        public const string kCompressedKey = "compressed";
        public const string kTrueValue = "true";
        /// <summary>
        /// Passed to every CryptoUtil this class creates; ManifestService declares the same value.
        /// </summary>
        private const int kEncryptionCount = 100;

        #endregion


        // Encryption / Decryption methods
        public static MemoryStream DecryptText(MemoryStream encryptedMemStream, string key, string iv)
        {
            try
            {
                // A new CryptoUtil is built on each call, so no crypto object is shared between
                // calls.
                var cryptoUtil = new CryptoUtil(kEncryptionCount);
                return cryptoUtil.DecryptStream(encryptedMemStream, key, iv);
            }
            catch (Exception e)
            {
                throw new Exception("Failed to decrypt file", e);
            }
        }


        public static void EncryptTextToFile(MemoryStream rawMemStream, string filePath, string key, string iv)
        {
            try
            {
                var cryptoUtil = new CryptoUtil(kEncryptionCount);
                MemoryStream encryptedMemStream = cryptoUtil.EncryptStream(rawMemStream, key, iv);

                // FileMode.Create truncates any existing file at filePath, so its old bytes are
                // replaced rather than appended to.
                using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    // WriteTo copies the stream's whole buffer regardless of its current Position.
                    encryptedMemStream.WriteTo(fileStream);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Failed to encrypt file", e);
            }
        }

        // Miscellaneous utility methods

        // Generates a GUID name
        public static string GenerateGUID()
        {
            return Guid.NewGuid().ToString();
        }


        public static void GenerateArchivedFile(BlockingCollection<string> filesToBeArchived, string zipPath)
        {
            // Update mode opens an existing archive or creates a new one, and the changes are
            // written out when the archive is disposed.
            using (ZipArchive zipArchive = ZipFile.Open(zipPath, ZipArchiveMode.Update))
            {
                // Clean out old files if they are there
                for (int i = zipArchive.Entries.Count - 1; i >= 0; i--)
                {
                    // The loop walks backwards because Delete removes the entry from Entries,
                    // which would shift the later indexes in a forward loop.
                    var entry = zipArchive.Entries[i];
                    if (entry != null)
                    {
                        entry.Delete();
                    }
                }

                // Add new files
                foreach (string filePath in filesToBeArchived)
                {
                    // Only the file name is kept, so every entry sits at the archive root, where
                    // the reader looks entries up by Name.
                    string entryName = Path.GetFileName(filePath);
                    zipArchive.CreateEntryFromFile(filePath, entryName);
                }
            }
        }


        public static string GetEntityTypeString(string itemId)
        {
            try
            {
                // Example: "0" gives the taxml path, "1" gives the po prefix with its trailing
                // slash, and "42" gives that prefix followed by 42.
                switch (itemId)
                {
                    case kTaxMLItemId:
                        return kIndividualTaxDocument;
                    case kAllPOsItemId:
                        return kPersistentObjectDocument;
                    default:
                        return kPersistentObjectDocument + itemId;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        public static string MemoryStreamToString(MemoryStream ms)
        {
            // ToArray copies the whole buffer and ignores Position, so the stream's position is
            // left unchanged.
            return Encoding.UTF8.GetString(ms.ToArray());
        }


        public static MemoryStream StringToMemoryStream(string rawString)
        {
            // The returned stream wraps the UTF-8 bytes and starts at Position 0.
            return new MemoryStream(Encoding.UTF8.GetBytes(rawString));
        }
    }
}
