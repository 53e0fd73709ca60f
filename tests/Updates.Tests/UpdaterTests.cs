/*
 * Tests for ConverterUpdates: edition detection from registry values and install files, manifest
 * address choice, download address and release rules, version comparison, manifest fetching, and
 * opening a download. Releases builds a baseline plugin release that tests change one field at a
 * time. CheckTests routes manifest requests to a local HttpListener through a WebRequest prefix
 * registered once in a static constructor. The static port field links Serve to Loopback, so Serve
 * must set it before starting CheckAsync. OpenDownloadTests changes PATH and an environment
 * variable for the whole process before calling OpenDownload.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Ixneria.Updates.Tests
{
    static class Releases
    {
        public const string Downloads = "https://jalveren.com/downloads/";
        public const string Package = "JalveRen-Plugin-3.2.0-Revit2024-Setup.exe";
        public const string PluginUrl = Downloads + Package;

        /// <summary>
        /// Each call returns a new instance, so a test may change it without touching another; its
        /// values pass IsValidRelease for "plugin", as the first assertion of
        /// ReleaseMustPassEveryRule shows.
        /// </summary>
        public static ConverterRelease Plugin(string version = "3.2.0")
        {
            return new ConverterRelease {
                Version = version, DownloadUrl = PluginUrl, RevitVersions = new[] { 2024 },
                Sha256 = new string('a', 64), Size = 1000, Edition = "plugin"
            };
        }
    }

    public class EditionTests
    {
        static readonly string LocalAppData = Path.GetTempPath();
        static readonly string Installed = Path.Combine(LocalAppData, "Desktop");
        /// <summary>
        /// Keys join a registry path and a value name with '!', the same form Resolve's lookup
        /// delegate builds for its comparison.
        /// </summary>
        const string DesktopKey = @"Software\JalveRen\Desktop!InstallLocation";
        const string DisplayNameKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{7C9E6679-742F-4DE0-944B-2A5F5A0D3B01}_is1!DisplayName";

        static string Resolve(string key, string value, Func<string, bool> fileExists)
        {
            // The lookup delegate returns the value only for the one matching key and null for
            // every other path and name, so each case sees a single registry value.
            return ConverterUpdates.ResolveInstalledEdition((path, name) => path + "!" + name == key ? value : null, fileExists, LocalAppData);
        }

        static Func<string, bool> Both(string folder)
        {
            // Reports existence only for the two marker files inside folder, so a case can place
            // both files in a chosen folder.
            return file => file == Path.Combine(folder, ".desktop-generated") || file == Path.Combine(folder, "JalveRen.Desktop.exe");
        }

        [Theory]
        [InlineData(@"Software\JalveRen\Converter!Edition", "fULL", "full")]
        [InlineData(DisplayNameKey, "JalveRen 转换器与离线浏览器 3.1", "full")]
        [InlineData(DisplayNameKey, "JalveRen 完整本地浏览版", "full")]
        [InlineData(DisplayNameKey, "JalveRen 完整版", "full")]
        [InlineData(DisplayNameKey, "JalveRen Plugin", "plugin")]
        public void RegistrationDecidesTheEdition(string key, string value, string expected)
        {
            // No file is reported to exist, so only registration decides; "fULL" giving "full"
            // shows that the Edition value is matched without regard to case.
            Assert.Equal(expected, Resolve(key, value, file => false));
        }

        [Fact]
        public void DesktopFolderIsFullOnlyWhenRootedWithBothFiles()
        {
            Assert.Equal("full", Resolve(DesktopKey, Installed, Both(Installed)));
            // With no registry value, both files under LocalAppData\Programs\JalveRen Desktop
            // still give "full".
            Assert.Equal("full", Resolve(DesktopKey, null, Both(Path.Combine(LocalAppData, "Programs", "JalveRen Desktop"))));
            // Either marker file alone falls back to "plugin".
            Assert.Equal("plugin", Resolve(DesktopKey, Installed, file => file == Path.Combine(Installed, ".desktop-generated")));
            Assert.Equal("plugin", Resolve(DesktopKey, Installed, file => file == Path.Combine(Installed, "JalveRen.Desktop.exe")));
            // A relative InstallLocation gives "plugin" even though the predicate reports every
            // relative path as present.
            Assert.Equal("plugin", Resolve(DesktopKey, "Desktop", file => !Path.IsPathRooted(file)));
        }

        [Fact]
        public void ManifestUrlFollowsTheEdition()
        {
            Assert.Equal("https://jalveren.com/releases/converter-plugin.json", ConverterUpdates.GetManifestUrl("plugin"));
            Assert.Equal("https://jalveren.com/releases/converter-full.json", ConverterUpdates.GetManifestUrl("full"));
            // Unlike the registry value, the edition passed here is case-sensitive and an unknown
            // one throws.
            Assert.Throws<ArgumentException>(() => ConverterUpdates.GetManifestUrl("Full"));
        }
    }

    public class ReleaseTests
    {
        const string Downloads = Releases.Downloads;
        const string Plugin = Releases.Package;

        /// <summary>
        /// Only the exact https host on the default port with the downloads path is accepted;
        /// query, fragment, user info, percent escapes, backslashes and dot segments are rejected,
        /// as is a file name that does not match the edition, or "Plugin" with a capital letter.
        /// </summary>
        [Theory]
        [InlineData(Downloads + Plugin, "plugin", true)]
        [InlineData(Downloads + "JalveRen-Plugin-3.2.0-Revit2019-2026-Setup.exe", "plugin", true)]
        [InlineData(Downloads + "JalveRen-Full-3.2.0-Revit2019-2026-Offline-Setup.exe", "full", true)]
        [InlineData("http://jalveren.com/downloads/" + Plugin, "plugin", false)]
        [InlineData("https://jalveren.org/downloads/" + Plugin, "plugin", false)]
        [InlineData("https://jalveren.com:8443/downloads/" + Plugin, "plugin", false)]
        [InlineData(Downloads + Plugin + "?x=1", "plugin", false)]
        [InlineData(Downloads + Plugin + "#x", "plugin", false)]
        [InlineData("https://user@jalveren.com/downloads/" + Plugin, "plugin", false)]
        [InlineData(Downloads + "JalveRen-Plugin-3.2.0-Revit%32024-Setup.exe", "plugin", false)]
        [InlineData(@"https://jalveren.com/downloads\" + Plugin, "plugin", false)]
        [InlineData("https://jalveren.com/old/../downloads/" + Plugin, "plugin", false)]
        [InlineData(Downloads + "JalveRen-Full-3.2.0-Revit2024-Offline-Setup.exe", "full", false)]
        [InlineData(Downloads + Plugin, "Plugin", false)]
        public void OnlyPinnedDownloadAddressesAreTrusted(string address, string edition, bool expected)
        {
            Assert.Equal(expected, ConverterUpdates.IsTrustedDownload(address, edition));
        }

        /// <summary>
        /// Applies one change to the baseline and validates it against "plugin", so each false
        /// result points to a single rule.
        /// </summary>
        static bool Valid(Action<ConverterRelease> change)
        {
            ConverterRelease release = Releases.Plugin();
            change(release);
            return ConverterUpdates.IsValidRelease(release, "plugin");
        }

        [Fact]
        public void ReleaseMustPassEveryRule()
        {
            Assert.True(Valid(release => { }));
            Assert.False(Valid(release => release.Edition = "full"));
            Assert.False(Valid(release => release.Version = "2.9.0"));
            Assert.False(Valid(release => release.Size = 0));
            Assert.False(Valid(release => release.Size = 2147483649L));
            Assert.False(Valid(release => release.Sha256 = new string('g', 64)));
            Assert.False(Valid(release => release.RevitVersions = new int[0]));
            Assert.False(Valid(release => release.RevitVersions = new[] { 2017 }));
            Assert.False(Valid(release => release.RevitVersions = new[] { 2027 }));
        }

        [Fact]
        public void NewerOnlyForAHigherParsableVersion()
        {
            Assert.True(ConverterUpdates.IsNewer(Releases.Plugin("3.2.0"), "3.1.5", "plugin"));
            // An older release against CurrentVersion is not newer.
            Assert.False(ConverterUpdates.IsNewer(Releases.Plugin("3.0.0"), ConverterUpdates.CurrentVersion, "plugin"));
            // An installed version that cannot be parsed gives false rather than an error.
            Assert.False(ConverterUpdates.IsNewer(Releases.Plugin("3.2.0"), "three", "plugin"));
        }
    }

    public class CheckTests
    {
        /// <summary>
        /// SIZE is a placeholder that each test replaces; the hash is 64 lowercase hex characters.
        /// </summary>
        const string Manifest = "{\"version\":\"3.2.0\",\"downloadUrl\":\"" + Releases.PluginUrl +
            "\",\"revitVersions\":[2024],\"sha256\":\"" + "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef" +
            "\",\"size\":SIZE,\"edition\":\"plugin\"}";
        /// <summary>
        /// Written by Serve and read by Loopback.Create while CheckAsync builds its request.
        /// </summary>
        static int port;

        // The test's part of the network: the manifest address is served by a listener on this machine,
        // through the WebRequest API that the library itself calls.
#pragma warning disable SYSLIB0014
        sealed class Loopback : IWebRequestCreate
        {
            /// <summary>
            /// Keeps only the path of the requested URI and sends it as plain http to the loopback
            /// listener.
            /// </summary>
            public WebRequest Create(Uri uri) { return WebRequest.CreateHttp("http://127.0.0.1:" + port + uri.AbsolutePath); }
        }
#pragma warning restore SYSLIB0014

        /// <summary>
        /// Runs once before the class is first used, so every CheckAsync call in these tests goes
        /// to the loopback listener.
        /// </summary>
        static CheckTests() { WebRequest.RegisterPrefix("https://jalveren.com/releases/", new Loopback()); }

        static async Task<ConverterRelease> Serve(int status, string body)
        {
            // Port 0 asks the system for a free port; the listener is stopped right away so
            // HttpListener can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using (var listener = new HttpListener()) {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/releases/");
                listener.Start();
                // The check starts before waiting for a request; awaiting it first would wait
                // forever, since no response would be sent.
                Task<ConverterRelease> check = ConverterUpdates.CheckAsync("plugin");
                HttpListenerContext context = await listener.GetContextAsync();
                Assert.Equal("/releases/converter-plugin.json", context.Request.Url.AbsolutePath);
                context.Response.StatusCode = status;
                // The redirect points back to the same address, and the test expects CheckAsync to
                // give null for it.
                if (status == 302) context.Response.RedirectLocation = context.Request.Url.ToString();
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                // Closing sends the response, after which the check can finish.
                context.Response.Close();
                return await check;
            }
        }

        [Fact]
        public async Task ValidManifestIsRead()
        {
            ConverterRelease release = await Serve(200, Manifest.Replace("SIZE", "1000"));
            Assert.Equal("3.2.0", release.Version);
            Assert.Equal(Releases.PluginUrl, release.DownloadUrl);
            Assert.Equal(new[] { 2024 }, release.RevitVersions);
            Assert.Equal(1000, release.Size);
        }

        [Theory]
        [InlineData("oversized")]
        [InlineData("redirect")]
        [InlineData("malformed")]
        [InlineData("invalid")]
        public async Task BadResponsesGiveNull(string fault)
        {
            // Size 0 breaks the size rule; "malformed" keeps 40 characters, which cuts the JSON
            // inside the download URL string.
            string manifest = Manifest.Replace("SIZE", fault == "invalid" ? "0" : "1000");
            // The body grows by 65536 spaces, and the test expects that response to give null.
            if (fault == "oversized") manifest += new string(' ', 65536);
            if (fault == "malformed") manifest = manifest.Substring(0, 40);
            Assert.Null(await Serve(fault == "redirect" ? 302 : 200, manifest));
        }
    }

    public class OpenDownloadTests
    {
        [Fact]
        public void OnlyAValidReleaseReachesTheShell()
        {
            // A new GUID per run keeps an old log file from satisfying the wait below.
            string log = Path.Combine(Path.GetTempPath(), "xdg-open-" + Guid.NewGuid() + ".log");
            string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
            // The stubs folder goes first on PATH so its commands shadow any of the same name, and
            // XDG_OPEN_LOG gives the stub its log path.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("XDG_OPEN_LOG", log);
            ConverterRelease invalid = Releases.Plugin();
            invalid.DownloadUrl = "https://jalveren.org/downloads/" + Releases.Package;
            // The host differs from the accepted one, so this call must not reach the shell.
            ConverterUpdates.OpenDownload(invalid, "plugin");
            ConverterUpdates.OpenDownload(Releases.Plugin(), "plugin");
            // Polls up to 100 times at 100 ms for the log, then waits 200 ms more so a late line
            // from the rejected call would still appear.
            for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            // Exactly one line, the valid address, proves that only the valid release was opened.
            Assert.Equal(new[] { Releases.PluginUrl }, File.ReadAllLines(log));
            File.Delete(log);
        }
    }
}
