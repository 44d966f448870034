/*
 * Works out the newest release version and fetches its installer. FetchManifest first probes the
 * fixed download address with HEAD and then a one-byte GET, reading a version from the
 * Content-Disposition header or the final redirected URL. If that finds nothing, it downloads the
 * whole installer to a temp file and reads its embedded version. It also scrapes the product page,
 * and the higher of the two results wins. Each probe swallows its own errors and returns an empty
 * string, and FetchManifest throws only when no source yields a version. IsNewer compares a
 * manifest version with the running version, and DownloadInstaller saves the installer to temp and
 * refuses one that is older than the manifest claims.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace BrisaTra {
    /// <summary>
    /// Plain result of FetchManifest; fields start as empty strings rather than null, so callers
    /// can test them with IsNullOrWhiteSpace.
    /// </summary>
    internal sealed class BeeUpdateManifest {
        public string Version = "";
        public string DownloadUrl = "";
        public string NotesUrl = "";
        public string Sha256 = "";
        public string Message = "";
    }

    internal static class BeeUpdateService {
        /// <summary>
        /// OR-ing adds TLS 1.2 to the protocols already enabled instead of replacing them; every
        /// network path calls this before its first request.
        /// </summary>
        private static void EnableTls12() {
            try {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            } catch {
                // Older .NET Framework builds already run with their configured protocol.
            }
        }

        private static string FindVersion(string value) {
            if (string.IsNullOrWhiteSpace(value)) return "";
            // Takes the first run of two to four dot-separated numbers, and the digit lookarounds
            // stop it starting or ending inside a longer digit run, so "Setup-v10.2.1.exe" gives
            // "10.2.1" rather than "0.2.1". A lone number with no dot never matches.
            Match versionMatch = Regex.Match(value, @"(?<![0-9])([0-9]+(?:\.[0-9]+){1,3})(?![0-9])");
            return versionMatch.Success ? versionMatch.Groups[1].Value.Trim() : "";
        }

        /// <summary>
        /// Reads a version without downloading the body. If the HEAD request fails or throws, the
        /// catch retries with a ranged GET; the finally closes whichever response is still open,
        /// even after the inner return.
        /// </summary>
        private static string TryVersionFromPermanentDownload() {
            HttpWebResponse response = null;
            try {
                EnableTls12();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://updates.example/private-downloads/7/DOWNLOAD_TOKEN");
                request.Method = "HEAD";
                request.AllowAutoRedirect = true;
                request.UserAgent = "BelleMex-Bee-Flight/" + ProductLinks.CurrentVersion;
                request.Timeout = 12000;
                request.ReadWriteTimeout = 12000;
                response = (HttpWebResponse)request.GetResponse();
                // Header text comes first, so when both the header and the redirected URL contain
                // a version, FindVersion returns the header's.
                string metadata = (response.Headers["Content-Disposition"] ?? "") + " " + (response.ResponseUri == null ? "" : response.ResponseUri.ToString());
                return FindVersion(metadata);
            } catch {
                try {
                    // Closes any response left from the failed HEAD attempt before the retry
                    // reuses the variable.
                    if (response != null) { response.Close(); response = null; }
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://updates.example/private-downloads/7/DOWNLOAD_TOKEN");
                    request.Method = "GET";
                    request.AllowAutoRedirect = true;
                    request.UserAgent = "BelleMex-Bee-Flight/" + ProductLinks.CurrentVersion;
                    // Asks for bytes 0 to 0 only, so a server that honours ranges sends a single
                    // byte while still returning headers and the redirect target.
                    request.AddRange(0, 0);
                    request.Timeout = 12000;
                    request.ReadWriteTimeout = 12000;
                    response = (HttpWebResponse)request.GetResponse();
                    string metadata = (response.Headers["Content-Disposition"] ?? "") + " " + (response.ResponseUri == null ? "" : response.ResponseUri.ToString());
                    return FindVersion(metadata);
                } catch {
                    return "";
                }
            } finally {
                if (response != null) { try { response.Close(); } catch { } }
            }
        }

        /// <summary>
        /// Last-resort probe that downloads the full installer, reads the version resource of the
        /// file, and deletes it in the finally whether or not this succeeds.
        /// </summary>
        private static string TryVersionFromDownloadedInstaller() {
            string path = null;
            try {
                EnableTls12();
                string folder = Path.Combine(Path.GetTempPath(), "BelleMex Development", "Bee Flight Updates");
                Directory.CreateDirectory(folder);
                path = Path.Combine(folder, "BeeFlight-version-probe.exe");
                // Removes a leftover probe from an earlier run; a failed delete is ignored, and
                // DownloadFile then overwrites the file or throws into the catch.
                if (File.Exists(path)) {
                    try { File.Delete(path); } catch { }
                }
                using (WebClient client = new WebClient()) {
                    client.Headers[HttpRequestHeader.UserAgent] = "BelleMex-Bee-Flight/" + ProductLinks.CurrentVersion;
                    client.DownloadFile("https://updates.example/private-downloads/7/DOWNLOAD_TOKEN", path);
                }
                FileInfo info = new FileInfo(path);
                // Anything under 1024 bytes is treated as not an installer, so a short error body
                // yields "" instead of a version.
                if (!info.Exists || info.Length < 1024) return "";
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(path);
                string value = !string.IsNullOrWhiteSpace(version.ProductVersion) ? version.ProductVersion : version.FileVersion;
                Version parsed;
                // ProductVersion is preferred and FileVersion used only when it is blank; a value
                // such as "1.2.3-beta" fails Version.TryParse and gives "".
                return Version.TryParse(value, out parsed) ? parsed.ToString() : "";
            } catch {
                return "";
            } finally {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) { try { File.Delete(path); } catch { } }
            }
        }

        /// <summary>
        /// Scrapes the page HTML for the word "Version" followed by spaces or non-breaking-space
        /// entities, case-insensitively; for example "Version&amp;nbsp;0.15.1" gives "0.15.1".
        /// </summary>
        private static string TryVersionFromProductPage() {
            try {
                EnableTls12();
                using (WebClient client = new WebClient()) {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.UserAgent] = "BelleMex-Bee-Flight/" + ProductLinks.CurrentVersion;
                    string html = client.DownloadString("https://updates.example/bee-flight-screensaver");
                    Match match = Regex.Match(html ?? "", @"Version\s*(?:&nbsp;|&#160;|\s)*([0-9]+(?:\.[0-9]+){1,3})", RegexOptions.IgnoreCase);
                    return match.Success ? match.Groups[1].Value.Trim() : "";
                }
            } catch {
                return "";
            }
        }

        /// <summary>
        /// An unparsable string becomes 0.0, so it sorts below any real version in FetchManifest's
        /// comparison.
        /// </summary>
        private static Version ParseOrZero(string value) {
            Version parsed;
            return Version.TryParse(value, out parsed) ? parsed : new Version(0, 0);
        }

        /// <summary>
        /// Missing parts count as zero, so "0.14.0" and "0.14.0.0" name the same release.
        /// </summary>
        private static Version Normalize(Version v) {
            // Version stores absent Build and Revision as -1, so without this 0.14.0 would compare
            // lower than 0.14.0.0.
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
        }

        public static BeeUpdateManifest FetchManifest() {
            // The full-installer download runs only when the cheaper header probe found nothing;
            // the product page is always queried.
            string directVersion = TryVersionFromPermanentDownload();
            if (string.IsNullOrWhiteSpace(directVersion)) directVersion = TryVersionFromDownloadedInstaller();
            string pageVersion = TryVersionFromProductPage();

            string version = "";
            string source = "";
            if (!string.IsNullOrWhiteSpace(directVersion)) {
                version = directVersion;
                source = "permanent download";
            }
            if (!string.IsNullOrWhiteSpace(pageVersion)) {
                // The page value replaces the direct one only when the direct one is empty or
                // strictly greater. For direct "0.14.2" and page "0.15", the page wins; on a tie
                // the direct source is kept.
                if (string.IsNullOrWhiteSpace(version) || ParseOrZero(pageVersion) > ParseOrZero(version)) {
                    version = pageVersion;
                    source = "Bee Flight website";
                }
            }
            if (string.IsNullOrWhiteSpace(version)) {
                throw new InvalidDataException("Bee Flight could not determine the release version from the permanent download or the product page.");
            }
            return new BeeUpdateManifest {
                Version = version,
                DownloadUrl = "https://updates.example/private-downloads/7/DOWNLOAD_TOKEN",
                NotesUrl = "https://updates.example/bee-flight-screensaver",
                Message = "Release source: " + source + "."
            };
        }

        public static bool IsNewer(string remoteVersion) {
            Version remote;
            Version current;
            if (!Version.TryParse(remoteVersion, out remote)) return false;
            if (!Version.TryParse(ProductLinks.CurrentVersion, out current)) return false;
            return Normalize(remote) > Normalize(current);
        }

        public static string DownloadInstaller(BeeUpdateManifest manifest) {
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.DownloadUrl)) {
                throw new InvalidDataException("The update download address is unavailable.");
            }
            EnableTls12();

            string folder = Path.Combine(Path.GetTempPath(), "BelleMex Development", "Bee Flight Updates");
            Directory.CreateDirectory(folder);
            // Slashes and backslashes in the version become '-', so the version stays a single
            // file-name component; a blank version falls back to "update".
            string safeVersion = string.IsNullOrWhiteSpace(manifest.Version) ? "update" : manifest.Version.Replace('/', '-').Replace('\\', '-');
            string path = Path.Combine(folder, "BelleMex-Bee-Flight-Setup-" + safeVersion + ".exe");
            if (File.Exists(path)) {
                try { File.Delete(path); } catch { }
            }

            using (WebClient client = new WebClient()) {
                client.Headers[HttpRequestHeader.UserAgent] = "BelleMex-Bee-Flight/" + ProductLinks.CurrentVersion;
                client.DownloadFile(manifest.DownloadUrl, path);
            }

            FileInfo info = new FileInfo(path);
            if (!info.Exists || info.Length < 1024) {
                throw new InvalidDataException("The downloaded update was not a valid installer file.");
            }

            // Validate the installer's embedded version before it is launched. Without this,
            // a stale permanent-download redirect can produce a second update loop.
            try {
                FileVersionInfo installerVersion = FileVersionInfo.GetVersionInfo(path);
                string payloadVersion = !string.IsNullOrWhiteSpace(installerVersion.ProductVersion) ? installerVersion.ProductVersion : installerVersion.FileVersion;
                Version expected;
                Version actual;
                // Rejects the file only when both versions parse and the embedded one is strictly
                // lower; a missing or unparsable embedded version lets the installer through.
                if (Version.TryParse(manifest.Version, out expected) && Version.TryParse(payloadVersion, out actual) && Normalize(actual) < Normalize(expected)) {
                    try { File.Delete(path); } catch { }
                    throw new InvalidDataException("The permanent download is serving version " + actual + " while the update check reports " + expected + ". Replace the file behind the permanent download first.");
                }
            } catch (InvalidDataException) {
                // Rethrows the version-mismatch error so the bare catch below swallows only
                // failures in reading the version resource.
                throw;
            } catch {
            }
            return path;
        }
    }
}
