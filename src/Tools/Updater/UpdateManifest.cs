/*
 * Reads the update description JSON into a checked object and supplies the hex and file-hash
 * helpers the downloader uses to compare an installer against it. Parse deserializes the bytes,
 * then applies its rules in a fixed order, and the first broken rule becomes the reported problem.
 * Only an object that passes every rule is returned, with its hash lowercased and any non-https
 * notes link cleared. Hex and Sha256Of produce lowercase digests, so ordinal comparison against
 * the stored hash holds.
 */
namespace CyreNia.Updates
{
    /// <summary>
    /// Описание обновления из <c>version.json</c>: продукт, версия, installer и заметки.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public sealed class UpdateManifest
    {
        [System.Runtime.Serialization.DataMember(Name = "product")]
        public string Product { get; set; }

        /// <summary>
        /// Raw text as written in the JSON; comparisons use the derived Version property instead.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "version")]
        public string VersionText { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "released")]
        public string Released { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "installer")]
        public UpdateInstaller Installer { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "notes")]
        public string Notes { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "summary")]
        public string Summary { get; set; }

        /// <summary>Версия в числовой форме для сравнения; нужны все четыре части.
        /// Нечитаемая — null, чтобы порча manifest'а не выдавала себя за новейший
        /// выпуск.</summary>
        public System.Version Version
        {
            get
            {
                System.Version v;
                if (!System.Version.TryParse(VersionText ?? "", out v) || v.Revision < 0)
                    return null;
                return v;
            }
        }

        /// <summary>Размер installer'а для показа.</summary>
        public string SizeText
        {
            get
            {
                // For example, a Size of 5767168 bytes gives 5.5, shown as "5.5 MB", or "5,5 MB"
                // in cultures whose decimal separator is a comma.
                return Installer == null ? ""
                    : (Installer.Size / (1024.0 * 1024.0)).ToString("0.0",
                        System.Globalization.CultureInfo.CurrentCulture) + " MB";
            }
        }

        /// <summary>Читает <c>version.json</c>. Плохое описание — null и причина в
        /// <paramref name="problem"/> вместо исключения.</summary>
        public static UpdateManifest Parse(byte[] json, out string problem)
        {
            problem = null;
            UpdateManifest m;
            try
            {
                // A null argument becomes an empty stream, because MemoryStream would otherwise
                // throw ArgumentNullException outside the filtered catch.
                using (var stream = new System.IO.MemoryStream(json ?? new byte[0]))
                {
                    var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(
                        typeof(UpdateManifest));
                    m = (UpdateManifest)serializer.ReadObject(stream);
                }
            }
            // То, что сериализатор бросает на испорченном файле.
            catch (System.Exception e) when (e is System.Runtime.Serialization.SerializationException
                || e is System.InvalidCastException || e is System.ArgumentException)
            {
                problem = "the update information couldn't be read (" + e.Message + ")";
                return null;
            }

            // The else-if chain reports only the first failing rule, and the order matters: later
            // checks dereference m and m.Installer, which the earlier checks have confirmed are
            // not null.
            if (m == null)
                problem = "the update information is empty";
            else if (!string.Equals(m.Product, "Contours", System.StringComparison.Ordinal))
                problem = "the update information isn't for Contours";
            else if (m.Version == null)
                problem = "the update information has no version";
            else if (m.Installer == null || !IsHttps(m.Installer.Url))
                problem = "the update information names no https installer";
            else if (m.Installer.Size <= 0)
                problem = "the update information gives no installer size";
            else if (!IsSha256(m.Installer.Sha256))
                problem = "the update information gives no SHA-256 for the installer";
            if (problem != null) return null;

            // IsSha256 has already confirmed the hash is non-null and 64 hex digits, so
            // lowercasing here is safe and matches the x2 output of Hex.
            m.Installer.Sha256 = m.Installer.Sha256.ToLowerInvariant();
            // Ссылка на заметки — только https, иначе её нет.
            if (!IsHttps(m.Notes))
                m.Notes = null;
            return m;
        }

        public static bool IsHttps(string url)
        {
            System.Uri uri;
            // Relative addresses and any scheme other than https return false, and so does null,
            // through the "" fallback.
            return System.Uri.TryCreate(url ?? "", System.UriKind.Absolute, out uri)
                && uri.Scheme == System.Uri.UriSchemeHttps;
        }

        public static bool IsSha256(string hex)
        {
            // A SHA-256 digest is 32 bytes, which is 64 hex characters. Upper- and lower-case
            // digits are both accepted here; Parse normalises them afterwards.
            if (hex == null || hex.Length != 64) return false;
            foreach (var c in hex)
                if (!System.Uri.IsHexDigit(c)) return false;
            return true;
        }

        /// <summary>Нижний регистр hex — в нём сравниваются хэши: <see cref="Parse"/>
        /// приводит SHA-256 из описания к нему же.</summary>
        public static string Hex(byte[] hash)
        {
            // Each byte becomes two lowercase digits, so 0x0A is written as "0a" and a 32-byte
            // hash gives 64 characters.
            var sb = new System.Text.StringBuilder(hash.Length * 2);
            foreach (var b in hash) sb.Append(b.ToString("x2",
                System.Globalization.CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public static string Sha256Of(string path)
        {
            // Streams the whole file through the hash. IO errors propagate to the caller; Matches
            // turns them into false.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var stream = System.IO.File.OpenRead(path))
                return Hex(sha.ComputeHash(stream));
        }
    }

    /// <summary>Installer в описании: адрес, точный размер и SHA-256.</summary>
    [System.Runtime.Serialization.DataContract]
    public sealed class UpdateInstaller
    {
        [System.Runtime.Serialization.DataMember(Name = "url")]
        public string Url { get; set; }

        /// <summary>
        /// Must equal the exact byte count of the download. If the field is absent it stays 0,
        /// which Parse rejects.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "size")]
        public long Size { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "sha256")]
        public string Sha256 { get; set; }
    }
}
