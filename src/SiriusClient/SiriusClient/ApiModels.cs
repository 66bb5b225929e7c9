/*
 * JSON shapes for the update check. SiriusClient serializes an UpdateRequest, which lists the
 * installed packages, as the POST body. It deserializes the reply into an UpdateResponse, whose
 * Manifest nests packages, their available versions and download details. Request types have no
 * JsonProperty attributes, so their lowercase snake_case property names are the wire names.
 * Response types map the server's keys onto PascalCase properties.
 */
using Newtonsoft.Json;

namespace Sirius
{
    public class InstalledPackage
    {
        public string name { get; set; }
        public string semver { get; set; }
        public string channel { get; set; }
    }

    /// <summary>
    /// Serialized as it stands by CheckForUpdates; with Newtonsoft's default settings a null
    /// installed_packages is written as JSON null.
    /// </summary>
    public class UpdateRequest
    {
        public string product { get; set; }
        public string build { get; set; }
        public string semver { get; set; }
        public string os_version { get; set; }
        public string installation_token { get; set; }
        public InstalledPackage[] installed_packages { get; set; }
    }

    /// <summary>
    /// Where a package file can be fetched, with the size, name and media type of the file behind
    /// that URL.
    /// </summary>
    public class FileHash
    {
        [JsonProperty(PropertyName = "url")]
        public string Url { get; set; }

        [JsonProperty(PropertyName = "file_size")]
        public ulong FileSize { get; set; }

        [JsonProperty(PropertyName = "original_filename")]
        public string OriginalFilename { get; set; }

        [JsonProperty(PropertyName = "content_type")]
        public string ContentType { get; set; }
    }

    /// <summary>
    /// One offered version of a package; Md5 and Sha256 are only carried as strings, and nothing in
    /// this code compares them with downloaded data.
    /// </summary>
    public class AvailablePackage
    {
        [JsonProperty(PropertyName = "semver")]
        public string Semver { get; set; }

        [JsonProperty(PropertyName = "channel")]
        public string Channel { get; set; }

        [JsonProperty(PropertyName = "incremental")]
        public bool Incremental { get; set; }

        [JsonProperty(PropertyName = "file_hash")]
        public FileHash FileHash { get; set; }

        [JsonProperty(PropertyName = "md5")]
        public string Md5 { get; set; }

        [JsonProperty(PropertyName = "sha256")]
        public string Sha256 { get; set; }
    }

    public class Package
    {
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "available_packages")]
        public AvailablePackage[] AvailablePackages { get; set; }
    }

    public class Manifest
    {
        [JsonProperty(PropertyName = "product")]
        public string Product { get; set; }

        [JsonProperty(PropertyName = "build")]
        public string Build { get; set; }

        [JsonProperty(PropertyName = "semver")]
        public string Semver { get; set; }

        [JsonProperty(PropertyName = "packages")]
        public Package[] Packages { get; set; }
    }

    public class UpdateResponse
    {
        /// <summary>
        /// These two keys start with a capital letter, unlike the snake_case keys elsewhere in the
        /// response.
        /// </summary>
        [JsonProperty(PropertyName = "Status")]
        public string Status { get; set; }

        [JsonProperty(PropertyName = "Manifest")]
        public Manifest Manifest { get; set; }
    }
}
