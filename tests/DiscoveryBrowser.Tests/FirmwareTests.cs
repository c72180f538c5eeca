/*
 * Builds firmware upgrade packages as temporary zip files and checks how
 * Utils.AnalyzeFirmwarePackage and Utils.GetUpgFileAndDetailsFromZip read them: the version, the
 * extracted image, and the CCM, IDCP or family-list compatibility data in upgrade.xml. Each
 * package holds an upgrade.xml made by Xml and the four-byte Image under an entry name the test
 * chooses, so a test varies only the XML or the entry path. Make.Log runs before any package is
 * read. The last two tests read files through FwUpgradeUtils.GetChunks and expect the chunks to
 * rebuild the file in order, or no chunks and a message when the file is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DeploymentTool;
using DeploymentTool.Utilities;
using Ionic.Zip;
using Xunit;

namespace DiscoveryBrowser.Tests
{
    public class FirmwareTests
    {
        /// <summary>
        /// Four known bytes, so a test can compare the extracted file with what was packed.
        /// </summary>
        private static readonly byte[] Image = { 1, 2, 3, 4 };

        /// <summary>
        /// Vendor "Vendor" with two devices, model/submodel pairs (5, 2) and (9, 0); the tests
        /// treat these exact pairs as compatible and any other combination as not.
        /// </summary>
        private const string Ccm =
            "<CCM><vendorName>Vendor</vendorName><manufacturerId>7</manufacturerId><compatibilityList>" +
            "<device><modelName>M1</modelName><modelId>5</modelId><submodelId>2</submodelId></device>" +
            "<device><modelName>M9</modelName><modelId>9</modelId><submodelId>0</submodelId></device>" +
            "</compatibilityList></CCM>";

        /// <summary>
        /// One family of manufacturer "Vendor" with model ids 42 ("Any") and 1 ("Legacy-1"); the
        /// theory below expects id 42 to match whatever the name, while id 1 must also match by
        /// name.
        /// </summary>
        private const string FamilyList =
            "<familyList><family><manufacturerName>Vendor</manufacturerName><manufacturerId>7</manufacturerId>" +
            "<familyName>F</familyName><familyId>3</familyId><modelList>" +
            "<model><modelId>42</modelId><modelName>Any</modelName></model>" +
            "<model><modelId>1</modelId><modelName>Legacy-1</modelName></model>" +
            "</modelList></family></familyList>";

        /// <summary>
        /// Puts filename and version ahead of the body; passing "" as version leaves the version
        /// element out, and filename lets a test name a file outside the folder.
        /// </summary>
        private static string Xml(string body, string filename = "fw.bin", string version = "<version>2.1.0</version>")
        {
            return $"<upgrade><filename>{filename}</filename>{version}{body}</upgrade>";
        }

        private static string Package(string upgradeXml, string imageEntry = "fw.bin")
        {
            // A GUID file name keeps tests that run at the same time from sharing a package path.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            using (var zip = new ZipFile())
            {
                // The image entry name is set apart from the filename in upgrade.xml, so the
                // refusal tests can make the two disagree.
                zip.AddEntry("upgrade.xml", upgradeXml);
                zip.AddEntry(imageEntry, Image);
                zip.Save(path);
            }
            return path;
        }

        private static Task<Utils.UpgradeFileDescriptor> Analyze(string upgradeXml)
        {
            Make.Log();
            return Utils.AnalyzeFirmwarePackage(Package(upgradeXml));
        }

        [Fact]
        public async Task PackageIsUnpackedAndDescribed()
        {
            // With the defaults, upgrade.xml names fw.bin and the image entry is fw.bin, so the
            // package is consistent.
            var descriptor = await Analyze(Xml(Ccm));

            Assert.Equal("2.1.0", descriptor.Version);
            Assert.True(descriptor.IsZipFileFormat);
            Assert.Equal(Image, File.ReadAllBytes(descriptor.UpgradeFileName));
            Assert.True(descriptor.Ccm.IsCompatible(Make.Device(vendor: "Vendor", modelId: 5, subModelId: 2)));
            // Only a CCM node is given, so the IDCP and family-list parts are expected to stay
            // null.
            Assert.Null(descriptor.Idcp);
            Assert.Null(descriptor.FamilyList);
        }

        /// <summary>
        /// The first case matches the second listed device, showing that the check goes past the
        /// first entry.
        /// </summary>
        [Theory]
        [InlineData("Vendor", 9, 0, true)]
        [InlineData("vendor", 5, 2, false)]  // vendor must match exactly
        [InlineData("Vendor", 5, 3, false)]  // model and submodel must match as a pair
        public async Task CcmListIsCompatibleByVendorModelAndSubmodel(string vendor, int model, int subModel, bool expected)
        {
            var descriptor = await Analyze(Xml(Ccm));

            Assert.Equal(expected, descriptor.Ccm.IsCompatible(Make.Device(vendor: vendor, modelId: model, subModelId: subModel)));
        }

        [Fact]
        public async Task CompatibilityNodeIsReadLikeTheCcmNode()
        {
            // "CCM>" occurs in both "<CCM>" and "</CCM>", so one Replace renames the opening and
            // the closing tag to compatibility.
            var descriptor = await Analyze(Xml(Ccm.Replace("CCM>", "compatibility>")));

            Assert.NotNull(descriptor);
            Assert.Equal("Vendor", descriptor.Ccm.VendorName);
            Assert.True(descriptor.Ccm.IsCompatible(Make.Device(vendor: "Vendor", modelId: 5, subModelId: 2)));
            // Model 6 is in no device entry, so the same vendor and submodel are not enough.
            Assert.False(descriptor.Ccm.IsCompatible(Make.Device(vendor: "Vendor", modelId: 6, subModelId: 2)));
        }

        /// <summary>
        /// "1A" reads as 26 and "ff" as 255, so lowercase hex digits are accepted too.
        /// </summary>
        [Theory]
        [InlineData("1A", "ff", 26, 255)]
        [InlineData("zz", "3", 0, 3)]  // unreadable hex becomes 0
        public async Task IdcpModelAndTypeAreHex(string model, string type, int expectedModel, int expectedType)
        {
            var descriptor = await Analyze(Xml($"<IDCP><model>{model}</model><type>{type}</type></IDCP>"));

            Assert.Equal(expectedModel, descriptor.Idcp.Model);
            Assert.Equal(expectedType, descriptor.Idcp.Type);
            // An IDCP-only package leaves the CCM part null.
            Assert.Null(descriptor.Ccm);
        }

        /// <summary>
        /// The "Other" case fails on the manufacturer even though model 42 matches by id alone.
        /// </summary>
        [Theory]
        [InlineData("Vendor", 42, "M1", true)]       // id alone
        [InlineData("Vendor", 1, "Legacy-1", true)]  // id 1 needs the name too
        [InlineData("Vendor", 1, "M1", false)]
        [InlineData("Vendor", 43, "Any", false)]
        [InlineData("Other", 42, "Any", false)]
        public async Task FamilyListIsCompatibleByManufacturerAndModel(string vendor, int modelId, string modelName, bool expected)
        {
            var descriptor = await Analyze(Xml(FamilyList));

            Assert.Equal(expected, descriptor.FamilyList.IsCompatible(Make.Device(vendor: vendor, modelId: modelId, model: modelName)));
        }

        /// <summary>
        /// Each fault differs from a good package in one thing only; the default case is not a zip
        /// at all, just the raw image bytes in a temp file.
        /// </summary>
        [Theory]
        [InlineData("entry outside the folder")]
        [InlineData("file name outside the folder")]
        [InlineData("no version")]
        [InlineData("not a zip")]
        public void BadPackageIsRefused(string fault)
        {
            Make.Log();
            string path;
            switch (fault)
            {
                // The image entry climbs out of the folder while upgrade.xml still names fw.bin.
                case "entry outside the folder": path = Package(Xml(Ccm), "../fw.bin"); break;
                // Here upgrade.xml names a file outside the folder while the entry itself is a
                // plain fw.bin.
                case "file name outside the folder": path = Package(Xml(Ccm, "../fw.bin")); break;
                case "no version": path = Package(Xml(Ccm, version: "")); break;
                default: path = Path.GetTempFileName(); File.WriteAllBytes(path, Image); break;
            }

            // Every refusal is expected to return false with an empty file name and a null
            // descriptor.
            bool ok = Utils.GetUpgFileAndDetailsFromZip(path, out string file, out var descriptor);

            Assert.False(ok);
            Assert.Equal("", file);
            Assert.Null(descriptor);
        }

        /// <summary>
        /// With 1000-byte chunks, 2500 bytes give 1000, 1000 and 500, so 3; 2000 bytes give exactly
        /// 2 with no empty tail; an empty file gives none.
        /// </summary>
        [Theory]
        [InlineData(2500, 3)]
        [InlineData(2000, 2)]
        [InlineData(0, 0)]
        public void ChunksCoverTheFileInOrder(int size, int expectedChunks)
        {
            // i * 7 wraps when cast to byte, so the bytes vary and a chunk read twice or out of
            // order would change the content.
            byte[] content = Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray();
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, content);

            var read = new List<byte>();
            // The reported count is compared with the chunks actually enumerated, so the out value
            // and the sequence must agree.
            var chunks = FwUpgradeUtils.GetChunks(path, 1000, out long fileSize, out int count, out string error);
            int seen = 0;
            foreach (byte[] chunk in chunks)
            {
                seen++;
                read.AddRange(chunk);
            }

            Assert.Equal(size, fileSize);
            Assert.Equal(expectedChunks, count);
            Assert.Equal(expectedChunks, seen);
            Assert.Equal(content, read);
            Assert.Equal(string.Empty, error);
        }

        [Fact]
        public void MissingFileGivesNoChunksAndAMessage()
        {
            Make.Log();
            // A fresh GUID file name in the temp folder ensures the file does not exist.
            var chunks = FwUpgradeUtils.GetChunks(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin"), 1000, out long fileSize, out int count, out string error);

            Assert.Empty(chunks);
            Assert.Equal(0, fileSize);
            Assert.Equal(0, count);
            Assert.False(string.IsNullOrEmpty(error));
        }
    }
}
