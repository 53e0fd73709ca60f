/*
 * Works out which converter edition is installed, fetches the JSON release manifest for that
 * edition, and accepts the release only if it passes strict checks before it can be reported or
 * opened. The edition comes first from registry values under the current user, then from desktop
 * install folders, and falls back to the plugin edition. Each public overload without an edition
 * argument calls DetectInstalledEdition again, so the registry and file probes repeat on every
 * such call. The internal overloads take the registry reader and file check as delegates, so the
 * detection logic can run on substituted inputs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Ixneria.Updates
{
    /// <summary>
    /// The serializer fills these properties from the manifest's JSON member names, and
    /// IsValidRelease is the only place their values are checked.
    /// </summary>
    [DataContract]
    public sealed class ConverterRelease
    {
        [DataMember(Name = "version")] public string Version { get; set; }
        [DataMember(Name = "downloadUrl")] public string DownloadUrl { get; set; }
        [DataMember(Name = "revitVersions")] public int[] RevitVersions { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
        [DataMember(Name = "size")] public long Size { get; set; }
        [DataMember(Name = "edition")] public string Edition { get; set; }
    }

    public static class ConverterUpdates
    {
        public const string PluginEdition = "plugin";
        public const string FullEdition = "full";
        public const string PluginManifestUrl = "https://jalveren.com/releases/converter-plugin.json";
        public const string FullManifestUrl = "https://jalveren.com/releases/converter-full.json";
        private const string ConverterKey = @"Software\JalveRen\Converter";
        private const string UnifiedUninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{7C9E6679-742F-4DE0-944B-2A5F5A0D3B01}_is1";
        public static string CurrentVersion { get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3); } }
        /// <summary>
        /// Runs edition detection again each time it is read.
        /// </summary>
        public static string ManifestUrl { get { return GetManifestUrl(DetectInstalledEdition()); } }

        public static string GetManifestUrl(string edition)
        {
            // Any value other than the two edition constants throws. CheckAsync calls this before
            // starting its task, so a bad edition throws synchronously and never produces a
            // faulted task.
            return edition == PluginEdition ? PluginManifestUrl :
                edition == FullEdition ? FullManifestUrl :
                throw new ArgumentException("Unknown converter edition.", "edition");
        }

        private static string ReadRegistryValue(string path, string name)
        {
            try {
                // Off Windows NT, and on any exception, the result is null, so callers cannot tell
                // a missing value from an unreadable one.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return null;
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path)) return key == null ? null : key.GetValue(name) as string;
            }
            catch { return null; }
        }

        internal static bool HasFullEditionRegistration(Func<string, string, string> readValue)
        {
            // An explicit Edition value wins and is compared case-insensitively, so "FULL" also
            // counts. Otherwise a null DisplayName becomes empty so that IndexOf can run, and an
            // ordinal match on any of the three fragments means the full edition.
            if (string.Equals(readValue(ConverterKey, "Edition"), FullEdition, StringComparison.OrdinalIgnoreCase)) return true;
            string displayName = readValue(UnifiedUninstallKey, "DisplayName") ?? "";
            return displayName.IndexOf("转换器与离线浏览器", StringComparison.Ordinal) >= 0 ||
                displayName.IndexOf("完整本地浏览版", StringComparison.Ordinal) >= 0 ||
                displayName.IndexOf("完整版", StringComparison.Ordinal) >= 0;
        }

        public static bool HasFullEditionRegistration() { return HasFullEditionRegistration(ReadRegistryValue); }

        internal static string ResolveInstalledEdition(Func<string, string, string> readValue, Func<string, bool> fileExists, string localAppData)
        {
            if (HasFullEditionRegistration(readValue)) return FullEdition;
            string[] desktopInstallPaths = new[] {
                readValue(@"Software\JalveRen\Desktop", "InstallLocation"),
                readValue(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\JalveRen.Desktop", "InstallLocation"),
                Path.Combine(localAppData, "Programs", "JalveRen Desktop")
            };
            // A candidate counts only when it is rooted and both marker files exist in it. Blank
            // entries are skipped, and an exception for one path is swallowed so the remaining
            // candidates are still tried.
            foreach (string installPath in desktopInstallPaths) {
                if (string.IsNullOrWhiteSpace(installPath)) continue;
                try {
                    if (Path.IsPathRooted(installPath) &&
                        fileExists(Path.Combine(installPath, ".desktop-generated")) &&
                        fileExists(Path.Combine(installPath, "JalveRen.Desktop.exe"))) return FullEdition;
                } catch {}
            }
            // Any machine with no full-edition evidence resolves to the plugin edition.
            return PluginEdition;
        }

        public static string DetectInstalledEdition()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return ResolveInstalledEdition(ReadRegistryValue, File.Exists, localAppData);
        }

        public static bool IsTrustedDownload(string address) { return IsTrustedDownload(address, DetectInstalledEdition()); }
        public static bool IsTrustedDownload(string address, string edition)
        {
            // The plugin pattern accepts one year or a year range, for example
            // -3.1.0-Revit2024-Setup or -Revit2019-2025-Setup. The full pattern requires a range
            // plus Offline. An unknown edition leaves the pattern null and the address is
            // rejected.
            string packagePattern = edition == PluginEdition ? @"JalveRen-Plugin-\d+\.\d+\.\d+-Revit\d{4}(?:-\d{4})?-Setup" :
                edition == FullEdition ? @"JalveRen-Full-\d+\.\d+\.\d+-Revit\d{4}-\d{4}-Offline-Setup" : null;
            if (packagePattern == null) return false;
            Uri uri;
            if (!Uri.TryCreate(address, UriKind.Absolute, out uri)) return false;
            // The parsed URI must use https on the exact host and default port, with no user info,
            // query or fragment, and its path must match the anchored pattern ending in .exe. The
            // raw string is also checked for backslashes, percent signs and dot segments, because
            // URI parsing can normalize these away before AbsolutePath is compared.
            return uri.Scheme == "https" && uri.Host == "jalveren.com" && uri.IsDefaultPort &&
                string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment) &&
                Regex.IsMatch(uri.AbsolutePath, "^/downloads/" + packagePattern + "\\.exe$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) &&
                address.IndexOf('\\') < 0 && address.IndexOf('%') < 0 &&
                address.IndexOf("/../", StringComparison.Ordinal) < 0 && address.IndexOf("/./", StringComparison.Ordinal) < 0;
        }

        public static bool IsValidRelease(ConverterRelease release) { return IsValidRelease(release, DetectInstalledEdition()); }
        public static bool IsValidRelease(ConverterRelease release, string edition)
        {
            Version version;
            // The edition must match exactly (case-sensitive). The version must parse with major
            // 3, the size must lie in the range 1 to 2147483648, the hash must be exactly 64 hex
            // characters, and the list must hold 1 to 9 years.
            if (release == null || release.Edition != edition || !Version.TryParse(release.Version, out version) || version.Major != 3 ||
                !IsTrustedDownload(release.DownloadUrl, edition) || release.Size <= 0 || release.Size > 2147483648L ||
                string.IsNullOrEmpty(release.Sha256) || !Regex.IsMatch(release.Sha256, "^[A-Fa-f0-9]{64}$") ||
                release.RevitVersions == null || release.RevitVersions.Length == 0 || release.RevitVersions.Length > 9) return false;
            // Each year must fall within 2018 to 2026 inclusive, so a list such as [2023, 2027] is
            // rejected.
            foreach (int year in release.RevitVersions) if (year < 2018 || year > 2026) return false;
            return true;
        }

        public static bool IsNewer(ConverterRelease release, string current) { return IsNewer(release, current, DetectInstalledEdition()); }
        public static bool IsNewer(ConverterRelease release, string current, string edition)
        {
            Version target, currentVersion;
            // Uses System.Version ordering, so "3.2.0" is newer than "3.1.5". A version with an
            // omitted build, such as "3.1", ranks below "3.1.0". An unparsable current version
            // gives false.
            return IsValidRelease(release, edition) && Version.TryParse(release.Version, out target) &&
                Version.TryParse(current, out currentVersion) && target.Major == 3 && target > currentVersion;
        }

        public static Task<ConverterRelease> CheckAsync() { return CheckAsync(DetectInstalledEdition()); }
        public static Task<ConverterRelease> CheckAsync(string edition)
        {
            string manifestUrl = GetManifestUrl(edition);
            // The network work runs on the thread pool, and every failure returns null instead of
            // faulting the task.
            return Task.Run<ConverterRelease>(() => {
                try {
                    var http = WebRequest.Create(manifestUrl) as HttpWebRequest;
                    if (http == null) return null;
                    http.Timeout = 5000;
                    http.ReadWriteTimeout = 5000;
                    // Redirects are not followed, and the status check below turns any response
                    // other than 200 into null.
                    http.AllowAutoRedirect = false;
                    http.UserAgent = "JalveRen-Converter/" + CurrentVersion + " " + edition;
                    using (var response = (HttpWebResponse)http.GetResponse())
                    using (var input = response.GetResponseStream())
                    using (var memory = new MemoryStream()) {
                        // ContentLength is -1 when the server does not declare a length, so this
                        // check passes. The loop's cap then stops the read with null once the
                        // total would go past 65536 bytes.
                        if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 65536L) return null;
                        byte[] buffer = new byte[4096]; int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                            if (memory.Length + read > 65536L) return null;
                            memory.Write(buffer, 0, read);
                        }
                        // Rewinds the stream so the serializer reads from the first byte that was
                        // written.
                        memory.Position = 0;
                        var serializer = new DataContractJsonSerializer(typeof(ConverterRelease));
                        var parsed = serializer.ReadObject(memory) as ConverterRelease;
                        // The manifest is checked against the requested edition, so a valid
                        // release for the other edition still yields null.
                        return IsValidRelease(parsed, edition) ? parsed : null;
                    }
                } catch { return null; }
            });
        }

        public static void OpenDownload(ConverterRelease release) { OpenDownload(release, DetectInstalledEdition()); }
        public static void OpenDownload(ConverterRelease release, string edition)
        {
            // The release is validated again here, so only a URL that passes every check is handed
            // to the shell, and an invalid release is dropped silently. UseShellExecute lets the
            // URL open in its default handler.
            if (!IsValidRelease(release, edition)) return;
            Process.Start(new ProcessStartInfo(release.DownloadUrl) { UseShellExecute = true });
        }
    }
}
