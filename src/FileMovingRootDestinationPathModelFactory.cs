/*
 * Builds root destination path models from the JSON files in the roots directory. The model id is
 * not read from the file; it is the uppercase hex MD5 of the file name. The id for a file
 * therefore stays the same across create, change and delete events, which lets a deletion be
 * matched without reading the removed file. File content is parsed and its path made absolute, and
 * bad JSON or bad paths become service-specific exceptions.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security;
using System.Text;
using NationalInstruments.Skyline.FileMoving.Errors;
using NationalInstruments.Skyline.FileMoving.FileIngestionObjects;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Digests;

namespace NationalInstruments.Skyline.FileMoving
{
    public static class FileMovingRootDestinationPathModelFactory
    {
        public static FileMovingRootDestinationPathModel CreateFromRootPathFile(string fileName, string content)
        {
            FileMovingRootDestinationPathConfiguration rootPath = new FileMovingRootDestinationPathConfiguration();
            string fullRootPath = null;

            // Null content, as passed for a deleted file, skips parsing. The model then gets the
            // file-name id, the display name of a default-constructed configuration and a null
            // path.
            if (content != null)
            {
                try
                {
                    rootPath = JsonConvert.DeserializeObject<FileMovingRootDestinationPathConfiguration>(content);
                    if (rootPath == null)
                    {
                        throw new RootDestinationPathsConfigurationException($"Json deserialization encountered an exception for file {fileName}");
                    }
                    if (string.IsNullOrEmpty(rootPath.Path))
                    {
                        throw new ArgumentException("Path should not be null or empty");
                    }
                    // Appending a separator makes the absolute path end with one, e.g. "C:\data"
                    // becomes "C:\data\"; relative paths resolve against the process's current
                    // directory.
                    fullRootPath = Path.GetFullPath(rootPath.Path + Path.DirectorySeparatorChar);
                }
                catch (Exception e) when (e is ArgumentException
                                          || e is SecurityException
                                          || e is PathTooLongException
                                          || e is NotSupportedException)
                {
                    // Covers the exceptions Path.GetFullPath raises for a malformed path, plus the
                    // ArgumentException thrown above for an empty one.
                    throw new InvalidRootPathJsonException("Root destination path json \"" + fileName + "\" contains the invalid path \"" + rootPath.Path + "\"", e);
                }
                catch (JsonReaderException e)
                {
                    throw new RootDestinationPathsConfigurationException($"Json deserialization encountered an exception for file {fileName}", e);
                }
            }

            return CreateFromRootPathDetails(fileName, rootPath.DisplayName, fullRootPath);
        }

        public static FileMovingRootDestinationPathModel CreateFromRootPathDetails(string fileName, string displayName, string path)
        {
            return new FileMovingRootDestinationPathModel(GetRootPathIdFromFileName(fileName), displayName, path);
        }

        /// <summary>
        /// The same file name always yields the same id: a 16-byte digest written as 32 hex
        /// characters.
        /// </summary>
        public static string GetRootPathIdFromFileName(string fileName)
        {
            return ComputeMD5Hash(fileName);
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private static string ComputeMD5Hash(string input)
        {
            // UTF-8 keeps non-ASCII characters distinct and gives ASCII names the same bytes as
            // before.
            byte[] byteInput = Encoding.UTF8.GetBytes(input);
            var md5 = new MD5Digest();
            md5.BlockUpdate(byteInput, 0, byteInput.Length);
            var digest = new byte[md5.GetDigestSize()];
            md5.DoFinal(digest, 0);
            var sb = new StringBuilder();
            foreach (var b in digest)
            {
                // "X2" gives two uppercase hex digits per byte, zero-padded, so every byte adds
                // exactly two characters.
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
