using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace GameStruct
{
    /// <summary>
    /// The fingerprint of the game data tables shared by client and server (16 lowercase hex
    /// digits). Server capabilities and league admissions carry the server's; a mismatch means the
    /// two sides run different data.
    /// </summary>
    public static class DataFingerprint
    {
        /// <summary>
        /// Whether a table under Data/ counts: the gameplay tables do; texts (text, text_*) and the
        /// client-only sound and font tables do not, nor nested or hidden files.
        /// </summary>
        public static bool ShouldIncludeStem(string stem)
        {
            if (string.IsNullOrEmpty(stem) || stem.IndexOf('/') >= 0 || stem.IndexOf('\\') >= 0 || stem[0] == '.')
                return false;
            string s = stem.ToLowerInvariant();
            if (s == "text" || s.StartsWith("text_", StringComparison.Ordinal))
                return false;
            return s != "sound" && s != "font";
        }

        /// <summary>
        /// SHA-256 over the tables in ordinal stem order, each as its UTF-8 stem, a 0 byte, its
        /// UTF-8 text (byte order mark dropped, line ends as "\n") and a 0 byte; the first 8 bytes
        /// of the hash in lowercase hex. The same tables in any order give the same value.
        /// </summary>
        public static string Compute(IEnumerable<KeyValuePair<string, string>> files)
        {
            var sorted = new List<KeyValuePair<string, string>>();
            if (files != null)
                sorted.AddRange(files);
            sorted.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));

            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                byte[] separator = { 0 };
                foreach (KeyValuePair<string, string> file in sorted)
                {
                    sha.AppendData(Encoding.UTF8.GetBytes(file.Key ?? ""));
                    sha.AppendData(separator);
                    sha.AppendData(Encoding.UTF8.GetBytes(Normalize(file.Value)));
                    sha.AppendData(separator);
                }
                byte[] hash = sha.GetHashAndReset();
                return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
            }
        }

        private static string Normalize(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            if (text[0] == '\uFEFF')
                text = text.Substring(1);
            return text.Replace("\r\n", "\n").Replace('\r', '\n');
        }
    }
}
