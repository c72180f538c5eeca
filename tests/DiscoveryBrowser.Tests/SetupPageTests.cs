using System;
using DeploymentTool;
using DeploymentTool.Connection;
using DeploymentTool.Utilities;
using Xunit;

namespace DiscoveryBrowser.Tests
{
    public class SetupPageTests
    {
        [Theory]
        [InlineData(false, "/index.html", 80, "192.0.2.10", "http://192.0.2.10:80/index.html")]
        [InlineData(true, "setup", 0, "192.0.2.10", "https://192.0.2.10/setup")]
        [InlineData(false, "/", 8080, "", "http://169.254.3.4:8080/")]  // no reported address: the LLA
        public void LocalSetupPageUsesTheReportedAddress(bool https, string page, int port, string ip, string expected)
        {
            Device d = Make.Device(ip: ip, lla: "169.254.3.4", https: https, setupPage: page, sigPort: port);
            d.IpAddress = "192.0.2.99";

            Assert.Equal(expected, new LocalConnection().CreateSetupPageUri(d));
        }

        [Theory]
        [InlineData(false, false, "/index.html", 80, "https://rec.example/proxy?address=http://192.0.2.10:80/index.html")]
        [InlineData(false, true, "setup", 0, "https://rec.example/proxy?address=https://192.0.2.10/setup")]
        [InlineData(true, true, "", 80, "https://rec.example/proxy?ProxySecurePort=443&ResolveHost=false&ProxyHTTPS=true&address=http://192.0.2.10:80/")]
        public void RecorderSetupPageGoesThroughItsProxy(bool proxyHas2Port, bool https, string page, int port, string expected)
        {
            Device d = Make.Device(ip: "192.0.2.10", https: https, proxyHas2Port: proxyHas2Port, setupPage: page, sigPort: port);

            Assert.Equal(expected, new RemoteConnection { IpAddress = "rec.example" }.CreateSetupPageUri(d));
        }

        [Theory]
        [InlineData("http://cam.example/setup", "https://cam.example/setup/Manifest.xml")]
        [InlineData("http://cam.example/setup/", "https://cam.example/setup/Manifest.xml")]
        public void ManifestIsFetchedOverHttpsBesideThePage(string page, string expected)
        {
            Assert.Equal(expected, new ConfigAppLoader { BaseUrl = page }.ManifestUri.ToString());
        }

        [Fact]
        public void ManifestUsesTheSecurePortOfThePage()
        {
            Uri manifest = new ConfigAppLoader { BaseUrl = "http://cam.example:80/app/?SecurePort=8443" }.ManifestUri;

            Assert.Equal("https", manifest.Scheme);
            Assert.Equal("cam.example", manifest.Host);
            Assert.Equal(8443, manifest.Port);
            Assert.Equal("/app/Manifest.xml", manifest.AbsolutePath);
            Assert.DoesNotContain("SecurePort", manifest.Query);
        }
    }
}
