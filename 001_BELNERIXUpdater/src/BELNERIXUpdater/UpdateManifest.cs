/*
 * Reads an update description from an HTTPS URL, a local or UNC file, or a folder holding
 * belnerix-update.json. It deserializes the JSON with DataContractJsonSerializer and resolves the
 * package entry against the manifest's own location. Load chains DownloadString or a file read,
 * then Deserialize, then ResolvePackage, and stores the result in ResolvedPackageLocation. Load
 * does not call IsValid, so a loaded manifest may still lack a version, package or hash until
 * IsValid is checked.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace BELNERIXUpdater
{
    /// <summary>
    /// Describes the update the updater should install: version, package location,
    /// SHA-256 hash and optional notes, read from a JSON manifest.
    /// </summary>
    [DataContract]
    internal class UpdateManifest
    {
        [DataMember(Name = "version")]
        public string Version { get; set; }

        /// <summary>File name, absolute URL, or UNC path of the update package.</summary>
        [DataMember(Name = "package")]
        public string Package { get; set; }

        /// <summary>
        /// IsValid checks only that the trimmed value is 64 characters long, the length of a hex
        /// SHA-256 digest.
        /// </summary>
        [DataMember(Name = "sha256")]
        public string Sha256 { get; set; }

        /// <summary>
        /// Stays false when the key is absent from the JSON.
        /// </summary>
        [DataMember(Name = "mandatory")]
        public bool Mandatory { get; set; }

        [DataMember(Name = "notes")]
        public string Notes { get; set; }

        /// <summary>Where the package itself lives once the manifest has been resolved.</summary>
        public string ResolvedPackageLocation { get; private set; }

        /// <summary>
        /// Rules are checked in order, and reason names the first one that fails; on success reason
        /// is null. Version must parse as System.Version after trimming, e.g. '2.4.1' passes while
        /// '2' or 'v2.4' fails.
        /// </summary>
        public bool IsValid(out string reason)
        {
            Version parsed;
            // System.Version is written out in full because the Version property hides the type
            // name inside this class.
            if (string.IsNullOrWhiteSpace(Version) || !System.Version.TryParse(Version.Trim(), out parsed))
            {
                reason = "manifest has no parseable 'version'";
                return false;
            }

            if (string.IsNullOrWhiteSpace(Package))
            {
                reason = "manifest has no 'package'";
                return false;
            }

            if (string.IsNullOrWhiteSpace(Sha256) || Sha256.Trim().Length != 64)
            {
                reason = "manifest has no valid 64-character 'sha256'";
                return false;
            }

            reason = null;
            return true;
        }

        /// <summary>
        /// Reads the manifest from the configured source.
        ///
        /// Supported sources:
        ///   https://host/path/belnerix-update.json   - any HTTPS host
        ///   \\server\share\belnerix\                 - UNC folder
        ///   C:\BELNERIX Code\update-staging\         - local folder
        /// </summary>
        public static UpdateManifest Load(string source)
        {
            // Throws rather than returning null, so a missing configuration reaches the caller as
            // an exception.
            if (string.IsNullOrWhiteSpace(source))
            {
                throw new InvalidOperationException("No update manifest location is configured (UPDATEMANIFESTURL).");
            }

            source = source.Trim();
            string json;
            string baseLocation;

            // The scheme test comes first so URLs are never treated as file paths. Anything else
            // is tried as a folder and then as a file.
            if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Refuse plain HTTP outright: the manifest's sha256 and package URL
                // could be rewritten in transit.
                if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Refusing to read an update manifest over plain HTTP: " + source);
                }

                Uri manifestUri = new Uri(source);
                json = DownloadString(manifestUri);
                baseLocation = manifestUri.AbsoluteUri.Substring(
                    0, manifestUri.AbsoluteUri.LastIndexOf('/') + 1);
            }
            else
            {
                string path = source;
                if (Directory.Exists(path))
                {
                    // A folder source implies the fixed file name belnerix-update.json inside it.
                    path = Path.Combine(path, "belnerix-update.json");
                }

                // For a folder source, the path reported in the exception is the folder plus
                // belnerix-update.json.
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException("Update manifest not found", path);
                }

                json = File.ReadAllText(path, Encoding.UTF8);
                // GetFullPath makes a relative source absolute, and the trailing separator marks
                // the result as a directory, so Path.Combine in ResolvePackage appends the package
                // name inside it.
                baseLocation = Path.GetDirectoryName(Path.GetFullPath(path)) + Path.DirectorySeparatorChar;
            }

            // Errors from deserialization propagate out of Load. ResolvedPackageLocation is set
            // even when Package is missing, in which case it is null.
            UpdateManifest manifest = Deserialize(json);
            manifest.ResolvedPackageLocation = ResolvePackage(baseLocation, manifest.Package);
            return manifest;
        }

        private static string ResolvePackage(string baseLocation, string package)
        {
            if (string.IsNullOrWhiteSpace(package))
            {
                return null;
            }

            bool isAbsoluteUrl = package.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                                 package.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

            if (isAbsoluteUrl || package.StartsWith(@"\\", StringComparison.Ordinal) || Path.IsPathRooted(package))
            {
                return package;
            }

            // Only an https base can reach this line, because Load rejects http manifests. The
            // base already ends in '/', so plain concatenation yields a well-formed URL.
            if (baseLocation.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return baseLocation + package;
            }

            // Local and UNC bases use the OS path form.
            return Path.Combine(baseLocation, package);
        }

        private static UpdateManifest Deserialize(string json)
        {
            // The JSON string is re-encoded as UTF-8 bytes because DataContractJsonSerializer
            // reads from a stream.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var serializer = new DataContractJsonSerializer(typeof(UpdateManifest));
                UpdateManifest manifest = serializer.ReadObject(stream) as UpdateManifest;
                // A null or wrong-typed result becomes an InvalidOperationException, so Load never
                // returns a null manifest.
                if (manifest == null)
                {
                    throw new InvalidOperationException("Update manifest could not be parsed.");
                }

                return manifest;
            }
        }

        private static string DownloadString(Uri uri)
        {
            // SecurityProtocol is process-wide, so this setting also applies to every later
            // ServicePointManager connection in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;

            using (var client = new WebClient())
            {
                client.Headers.Add("User-Agent", "BELNERIXUpdater");
                // The no-cache headers ask caches along the way for a fresh copy, so a newly
                // published manifest is seen at once.
                client.Headers.Add("Cache-Control", "no-cache, no-store");
                client.Headers.Add("Pragma", "no-cache");
                return client.DownloadString(uri);
            }
        }
    }
}
