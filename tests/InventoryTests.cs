/*
 * Runs dsVMWareInventoryManager against a VimServer, which is started once per test run from
 * inventory.xml in the test output folder on fixed ports and also accepts uploads. Each test first
 * calls CreateManager, which reloads the settings, swaps in one active and one inactive server,
 * empties the Data and Uploads folders and records status and error messages. The test then loads
 * the XML files that were written and compares values picked out by XPath. Tests run one at a time
 * because they share the server, its ports and these folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Vim25Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DSVMWareInventory.Tests
{
    /// <summary>
    /// the jobs of the program, run as Main runs them, against the stand-ins of stubs/ on this machine
    /// </summary>
    public class InventoryTests
    {
        private const int VIM_PORT = 18443;
        private const int UPLOAD_PORT = 18080;
        private static readonly string mBase = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string mUploads = Path.Combine(mBase, "Uploads");
        /// <summary>
        /// This static field starts the server on first use of the class, and it then serves every
        /// test, because its ports stay bound until the process ends.
        /// </summary>
        private static readonly VimServer.VimServer mServer = new VimServer.VimServer(VIM_PORT, Path.Combine(mBase, "inventory.xml"), UPLOAD_PORT, mUploads);

        private dsSettings mSettings;
        private List<string> mStatus = new List<string>();
        private List<string> mErrors = new List<string>();

        /// <summary>
        /// the manager as the program sets it up, with one active and one inactive server
        /// </summary>
        private dsVMWareInventoryManager CreateManager(string password, params string[] args)
        {
            mSettings = dsSettings.Load();
            // The list replaces whatever the settings file names, so the outcomes don't depend on
            // that file; the second entry is inactive.
            mSettings.Servers = new List<dsServerSettings> {
                new dsServerSettings { active = true, server = "localhost:" + VIM_PORT, username = "root", password = password, groupname = "VMWare" },
                new dsServerSettings { active = false, server = "localhost:1", username = "root", password = password } };
            // Both folders are emptied first, so that file counts see only this test's output.
            // Data exists because dsSettings.Load creates it, and the VimServer constructor
            // creates Uploads.
            foreach (string folder in new[] { Path.Combine(mSettings.Directory, "Data"), mUploads })
            {
                Array.ForEach(Directory.GetFiles(folder), File.Delete);
            }
            dsVMWareInventoryManager manager = new dsVMWareInventoryManager(new dsParameters(args), mSettings);
            // xUnit makes a new class instance for each test, so these lists start out empty every
            // time.
            manager.OnStatusMessage += (sender, sm) => mStatus.Add(sm.Message);
            manager.OnErrorMessage += (sender, em) => mErrors.Add(em.Message);
            return manager;
        }

        private static List<XmlDocument> LoadAll(string folder)
        {
            return Directory.GetFiles(folder).Select(file => { XmlDocument doc = new XmlDocument(); doc.Load(file); return doc; }).ToList();
        }

        private static List<string> Values(IEnumerable<XmlDocument> docs, string path)
        {
            // Matches from all documents are joined in file order; tests that read several files
            // sort the values, because Directory.GetFiles gives no fixed order.
            return docs.SelectMany(doc => doc.SelectNodes(path).Cast<XmlNode>()).Select(node => node.InnerText).ToList();
        }

        [Fact]
        public void SendInventoryData_SavesHostDocumentInData()
        {
            dsVMWareInventoryManager manager = CreateManager("vmware");
            // A separate copy of the inventory is loaded and passed to SendInventoryData directly,
            // so no SOAP call is made.
            List<ObjectContent> objects = VimServer.Inventory.Load(Path.Combine(mBase, "inventory.xml")).objects;
            Func<string, ObjectContent> find = id => objects.Find(o => o.obj.Value == id);

            manager.SendInventoryData(find("host-1"), new[] { find("ds-1") }, new[] { find("vm-1") }, mSettings.Servers[0]);

            List<XmlDocument> docs = LoadAll(Path.Combine(mSettings.Directory, "Data"));
            Assert.Single(docs);
            Assert.Equal(new[] { "INVENTORY" }, Values(docs, "/*/__INTERNAL__/DataType"));
            Assert.Equal(new[] { "esx01.example.com" }, Values(docs, "/*/__INTERNAL__/ComputerName"));
            Assert.Equal(new[] { "dsVMWareInventory.exe" }, Values(docs, "/*/__INTERNAL__/Modules/Module0/Name"));
            Assert.Equal(new[] { "Intel(R) Xeon(R) CPU E5-2620 0 @ 2.00GHz" }, Values(docs, "/*/System/Processors/Processor1/Name"));
            Assert.Equal(new[] { "2000" }, Values(docs, "/*/System/Processors/Processor1/Speed"));
            Assert.Equal(new[] { "Fixed" }, Values(docs, "/*/System/Drives/Drive0/DriveType"));
            Assert.Equal(new[] { "2" }, Values(docs, "/*/VirtualMachines/VirtualMachine0/PowerState"));
            Assert.Equal(new[] { "00:50:56:a6:01:01" }, Values(docs, "/*/VirtualMachines/VirtualMachine0/Adapters/Adapter0/MACAddress"));
        }

        [Fact]
        public void SendInventoryData_SavesHostWithoutConsoleNicsDatastoresOrVirtualMachines()
        {
            dsVMWareInventoryManager manager = CreateManager("vmware");
            ObjectContent host = VimServer.Inventory.Load(Path.Combine(mBase, "inventory.xml")).objects.Find(o => o.obj.Value == "host-2");
            // Dropping every property whose name starts with config.network.console leaves host-2
            // without console NICs. With null datastores and virtual machines, the output must
            // still list vmnic0 and vmk0 and contain no VirtualMachines entries.
            host.propSet = Array.FindAll(host.propSet, p => !p.name.StartsWith("config.network.console"));

            manager.SendInventoryData(host, null, null, mSettings.Servers[0]);

            List<XmlDocument> docs = LoadAll(Path.Combine(mSettings.Directory, "Data"));
            Assert.Equal(new[] { "vmnic0", "vmk0" }, Values(docs, "/*/Network/Adapters/*/Name"));
            Assert.Empty(Values(docs, "/*/VirtualMachines/*"));
        }

        [Fact]
        public void TimeUtils_CountsDaysSince18991230()
        {
            // 2000-01-01 is 36526 days after 1899-12-30, and 18:00 is 18/24 = 0.75 of a day, which
            // gives 36526.75.
            Assert.Equal(36526.75, TimeUtils.DateTimeToFloat(new DateTime(2000, 1, 1, 18, 0, 0)));
            Assert.Equal(0.75, TimeUtils.EncodeTime(18, 0, 0, 0));
        }

        [Fact]
        public void InventoryAllServers_WritesOneFilePerHostOfTheActiveServer()
        {
            CreateManager("vmware").InventoryAllServers();

            Assert.Empty(mErrors);
            // The expected order holds only one "Connecting ..." and ends with an empty message,
            // so the inactive server must add no status line.
            Assert.Equal(new[] { "Connecting ...", "Logging in ...", "Reading host system information ...", "Disconnecting ...", "" }, mStatus);
            List<XmlDocument> docs = LoadAll(Path.Combine(mSettings.Directory, "Data"));
            // The two hosts give one file each, and the values are sorted because the file order
            // is not fixed.
            Assert.Equal(new[] { "esx01.example.com", "esx02.example.com" }, Values(docs, "/*/__INTERNAL__/ComputerName").OrderBy(name => name));
            Assert.Equal(new[] { "Fixed", "Fixed", "Network", "Network" }, Values(docs, "/*/System/Drives/*/DriveType").OrderBy(type => type));
            Assert.Equal(new[] { "0", "1", "2", "2" }, Values(docs, "/*/VirtualMachines/*/PowerState").OrderBy(state => state));
        }

        [Theory]
        [InlineData("localhost", "wrong")]
        [InlineData("127.0.0.1", "vmware")] // the stand-in's certificate is made out to localhost
        public void InventoryAllServers_WrongPasswordOrCertificateReportsOneErrorAndWritesNothing(string host, string password)
        {
            dsVMWareInventoryManager manager = CreateManager(password);
            // Changing the server after construction works because the manager was given this same
            // settings object.
            mSettings.Servers[0].server = host + ":" + VIM_PORT;
            manager.InventoryAllServers();

            Assert.Single(mErrors);
            Assert.Empty(Directory.GetFiles(Path.Combine(mSettings.Directory, "Data")));
        }

        [Fact]
        public void DirectoryParameter_DeliversIntoThatFolder()
        {
            string folder = Path.Combine(mBase, "Delivered");
            Directory.CreateDirectory(folder);
            Array.ForEach(Directory.GetFiles(folder), File.Delete);

            CreateManager("vmware", "-d", folder).InventoryAllServers();

            Assert.Empty(mErrors);
            Assert.Equal(2, Directory.GetFiles(folder).Length);
            // With -d, both host files must land in the named folder and none in Data.
            Assert.Empty(Directory.GetFiles(Path.Combine(mSettings.Directory, "Data")));
        }

        [Fact]
        public void WebServiceParameter_UploadsEachFile()
        {
            CreateManager("vmware", "-w", "http://localhost:" + UPLOAD_PORT + "/").InventoryAllServers();

            Assert.Empty(mErrors);
            string[] uploaded = Directory.GetFiles(mUploads);
            Assert.Equal(2, uploaded.Length);
            foreach (string file in uploaded)
            {
                // The assertion expects a copy of each uploaded file under the same name in the
                // system temp folder, and VimServer's Base64-decoded upload must match it.
                Assert.Equal(File.ReadAllText(Path.Combine(Path.GetTempPath(), Path.GetFileName(file))), File.ReadAllText(file));
            }
            Assert.Empty(Directory.GetFiles(Path.Combine(mSettings.Directory, "Data")));
        }

        [Fact]
        public void WebServiceParameter_WhereNothingListensReportsErrors()
        {
            CreateManager("vmware", "-w", "http://localhost:1/").InventoryAllServers();

            // Nothing listens on port 1, so each of the two host files is expected to give its own
            // error.
            Assert.Equal(2, mErrors.Count);
        }
    }
}
