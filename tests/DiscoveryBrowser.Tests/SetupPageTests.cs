/*
 * Checks setup-page URIs built by LocalConnection and RemoteConnection from a device's reported
 * address, scheme, port and page, and how ConfigAppLoader derives its manifest URI from the page
 * and reloads it. The loader tests run against a local HttpsServer whose Body can be changed
 * between loads. One test adds uninstall registry entries for the current user to show that
 * entries without an executable still leave the module to be downloaded, and removes them whatever
 * the outcome.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DeploymentTool;
using DeploymentTool.Connection;
using DeploymentTool.Utilities;
using Microsoft.Win32;
using Xunit;

namespace DiscoveryBrowser.Tests
{
    public class SetupPageTests
    {
        /// <summary>
        /// Port 0 is left out of the URI, a page without a leading slash gets one, and an empty
        /// reported IP gives way to the link-local address.
        /// </summary>
        [Theory]
        [InlineData(false, "/index.html", 80, "192.0.2.10", "http://192.0.2.10:80/index.html")]
        [InlineData(true, "setup", 0, "192.0.2.10", "https://192.0.2.10/setup")]
        [InlineData(false, "/", 8080, "", "http://169.254.3.4:8080/")]  // no reported address: the LLA
        public void LocalSetupPageUsesTheReportedAddress(bool https, string page, int port, string ip, string expected)
        {
            Device d = Make.Device(ip: ip, lla: "169.254.3.4", https: https, setupPage: page, sigPort: port);
            // The edited IpAddress is not used; every expected URI holds the reported address.
            d.IpAddress = "192.0.2.99";

            Assert.Equal(expected, new LocalConnection().CreateSetupPageUri(d));
        }

        /// <summary>
        /// The remote form wraps the local URI in the recorder's proxy query; with proxyHas2Port it
        /// adds the secure-port options and gives the address as http even for an https device.
        /// </summary>
        [Theory]
        [InlineData(false, false, "/index.html", 80, "https://rec.example/proxy?address=http://192.0.2.10:80/index.html")]
        [InlineData(false, true, "setup", 0, "https://rec.example/proxy?address=https://192.0.2.10/setup")]
        [InlineData(true, true, "", 80, "https://rec.example/proxy?ProxySecurePort=443&ResolveHost=false&ProxyHTTPS=true&address=http://192.0.2.10:80/")]
        public void RecorderSetupPageGoesThroughItsProxy(bool proxyHas2Port, bool https, string page, int port, string expected)
        {
            Device d = Make.Device(ip: "192.0.2.10", https: https, proxyHas2Port: proxyHas2Port, setupPage: page, sigPort: port);

            Assert.Equal(expected, new RemoteConnection { IpAddress = "rec.example" }.CreateSetupPageUri(d));
        }

        /// <summary>
        /// The page path is taken as a folder: Manifest.xml goes after it, the scheme becomes https
        /// and any query is kept.
        /// </summary>
        [Theory]
        [InlineData("http://cam.example/setup", "https://cam.example/setup/Manifest.xml")]
        [InlineData("http://cam.example/setup/", "https://cam.example/setup/Manifest.xml")]
        [InlineData("http://cam.example/setup?lang=en", "https://cam.example/setup/Manifest.xml?lang=en")]
        public void ManifestIsFetchedOverHttpsBesideThePage(string page, string expected)
        {
            Assert.Equal(expected, new ConfigAppLoader { BaseUrl = page }.ManifestUri.ToString());
        }

        [Fact]
        public void ManifestUsesTheSecurePortOfThePage()
        {
            // The SecurePort query value becomes the manifest's port and is dropped from its
            // query.
            Uri manifest = new ConfigAppLoader { BaseUrl = "http://cam.example:80/app/?SecurePort=8443" }.ManifestUri;

            Assert.Equal("https", manifest.Scheme);
            Assert.Equal("cam.example", manifest.Host);
            Assert.Equal(8443, manifest.Port);
            Assert.Equal("/app/Manifest.xml", manifest.AbsolutePath);
            Assert.DoesNotContain("SecurePort", manifest.Query);
        }

        /// <summary>
        /// One default module with a single file named after the module.
        /// </summary>
        private static string Manifest(string name)
        {
            return "<ConfigTools><module name=\"" + name + "\" version=\"1.2\" build=\"3\" default=\"true\"><files>"
                + "<file name=\"" + name + ".exe\" version=\"1\" url=\"" + name + ".exe\"/></files></module></ConfigTools>";
        }

        [Fact]
        public async Task EachLoadReadsTheManifestAnew()
        {
            using (HttpsServer server = new HttpsServer { Body = Manifest("First") })
            {
                // Under Mono this user has no uninstall key: nothing is installed, so the files are to be downloaded.
                ConfigAppLoader loader = new ConfigAppLoader { BaseUrl = server.Url };
                Assert.True(await loader.Load());
                Assert.True(loader.RequiresDownloaded);

                // A single module named Second after the reload shows the modules of the first
                // load are not kept.
                server.Body = Manifest("Second");
                Assert.True(await loader.Load());
                Assert.Equal("Second", Assert.Single(loader.Modules).InstallerName);
            }
        }

        [Fact]
        public async Task UninstallEntriesWithoutAnExecutableAreSkipped()
        {
            const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            // Whether the key already existed decides below whether the cleanup may delete it.
            bool existed = Registry.CurrentUser.OpenSubKey(uninstall) != null;
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(uninstall))
            {
                // Mono keeps registry names in lower case.
                key.CreateSubKey("testapp-deleted").SetValue("InstallLocation", Path.Combine(folder, "deleted"));
                key.CreateSubKey("testapp-empty").SetValue("InstallLocation", folder);
            }

            try
            {
                using (HttpsServer server = new HttpsServer { Body = Manifest("testapp") })
                {
                    ConfigAppLoader loader = new ConfigAppLoader { BaseUrl = server.Url };
                    Assert.True(await loader.Load());
                    Assert.True(loader.RequiresDownloaded);
                }
            }
            finally
            {
                // Runs even when an assertion fails, so the registry entries and the temp folder
                // are always removed.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(uninstall, true))
                {
                    key.DeleteSubKey("testapp-deleted");
                    key.DeleteSubKey("testapp-empty");
                }

                if (!existed)
                {
                    Registry.CurrentUser.DeleteSubKey(uninstall);
                }

                Directory.Delete(folder);
            }
        }
    }
}
