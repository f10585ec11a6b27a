/*
 * Connects to VMware vSphere servers through the SDK web service and reads host, datastore and
 * virtual machine properties with the property collector. It turns each host's data into an XML
 * inventory file and then copies that file to a directory or uploads it to a web service.
 * InventoryAllServers calls InventoryServer for each active server. InventoryServer logs in, uses
 * InventoryHost to list the hosts, and for each host fetches its datastores and guests with
 * InventoryDatastore and InventoryGuests. It passes all three results to SendInventoryData, which
 * writes the XML with CreateXMLHeader, saves it in the temp folder and delivers it. Progress and
 * errors go out only through the OnStatusMessage and OnErrorMessage events, and mDirectory is
 * shared state that SendInventoryData can rewrite for later hosts.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Net.Security;
using System.Diagnostics;
using System.Globalization;
using System.Web.Services.Protocols;

namespace DSVMWareInventory
{
    /// <summary>
    /// Each instance is bound to one parameters/settings pair at construction. InventoryServer can
    /// be called many times on it, but once SendInventoryData has filled mDirectory from the
    /// settings fallback, that value stays for all later hosts and servers.
    /// </summary>
    class dsVMWareInventoryManager
    {
        # region Constants

        // specifies the used file extensions
        private const string DS_FILE_EXT_INVENTORY = ".dsinv";

        // specifies the XML file types
        private const string DS_XML_TYPE_INVENTORY = "INVENTORY";

        #endregion

        #region Variables

        /// <summary>
        /// Supplies the server list for InventoryAllServers, the fallback data directory, and the
        /// executable path whose name and file version go into the XML header.
        /// </summary>
        private dsSettings mSettings = null;
        /// <summary>
        /// Read again in SendInventoryData: the settings directory is used as fallback only when
        /// both its Directory and WebService are empty.
        /// </summary>
        private dsParameters mParameters = null;
        /// <summary>
        /// Delivery folder. A non-empty value takes precedence over mWebService. It starts as
        /// parameters.Directory and may be replaced by the settings-based Data folder.
        /// </summary>
        private string mDirectory = "";
        /// <summary>
        /// Upload URL, used only while mDirectory is empty.
        /// </summary>
        private string mWebService = "";

        #endregion

        // event handler

        #region Events

        public delegate void StatusMessageHandler(object sender, StatusMessge sm);
        /// <summary>
        /// Both handler types receive this manager as sender. The message objects are built from a
        /// single string in SetStatus and Log.
        /// </summary>
        public delegate void ErrorMessageHandler(object sender, ErrorMessage sm);

        /// <summary>
        /// Raised through SetStatus with progress text, and with an empty string when a server pass
        /// ends. It is null with no subscribers, which SetStatus checks.
        /// </summary>
        public event StatusMessageHandler OnStatusMessage;
        /// <summary>
        /// Raised through Log with exception or delivery messages. Errors during a server pass are
        /// reported here instead of being thrown to the caller of InventoryServer.
        /// </summary>
        public event ErrorMessageHandler OnErrorMessage;

        #endregion

        #region Constructor

        public dsVMWareInventoryManager(dsParameters parameters, dsSettings settings)
        {
            mParameters = parameters;
            mSettings = settings;
            // Directory and web service are taken once, here. SendInventoryData still reads
            // mParameters directly for its fallback test.
            mDirectory = parameters.Directory;
            mWebService = parameters.WebService;
        }

        #endregion

        #region Public methods

        // accepts a certificate only where its chain and host name check out
        public static bool ValidateCertificateCallback(Object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            // Any policy error (an untrusted chain, a name mismatch or a missing certificate)
            // returns false. The handshake then fails, the SOAP call throws, and InventoryServer
            // logs the message.
            return errors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Inventory of all the active servers in the list
        /// </summary>
        public void InventoryAllServers()
        {
            // Inactive servers are skipped. Because InventoryServer catches its own exceptions,
            // one failing server does not stop the loop for the rest.
            List<dsServerSettings> servers = mSettings.Servers;
            foreach (dsServerSettings Server in servers)
            {
                if (!Server.active)
                {
                    continue;
                }
                InventoryServer(Server);
            }
        }

        /// <summary>
        /// Inventory for a specific server
        /// </summary>
        /// <param name="Server">the server to inventory</param>
        public void InventoryServer(dsServerSettings Server)
        {
            // Any exception from connecting, login, retrieval or delivery ends this server's pass
            // in the catch below. Hosts after the failing one are not sent, and Logout is not
            // reached on that path.
            try
            {
                Vim25Api.VimService VIMService = null;
                Vim25Api.ServiceContent servicecontent;
                string url;

                // create the web service url
                url = "https://" + Server.server + "/sdk/vimService";

                // create the web service instance
                VIMService = new Vim25Api.VimService();
                VIMService.Url = url;
                // The cookie container keeps the session cookie that Login receives. The property
                // calls and Logout that follow then run in the logged-in session.
                VIMService.CookieContainer = new CookieContainer();

                // get the service references
                SetStatus("Connecting ...");

                // check the server's certificate
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidateCertificateCallback);

                 // The validation callback set just above is process-wide for ServicePointManager,
                 // so it must be in place before RetrieveServiceContent, the first HTTPS request.
                 // The fixed "ServiceInstance" type and value address the root object of the API.
                 Vim25Api.ManagedObjectReference serviceInstanceMor = new Vim25Api.ManagedObjectReference();
                serviceInstanceMor.type = "ServiceInstance";
                serviceInstanceMor.Value = "ServiceInstance";
                 // ServiceContent holds the sessionManager, viewManager, propertyCollector and
                 // rootFolder references that all later calls in this class depend on.
                 servicecontent = VIMService.RetrieveServiceContent( serviceInstanceMor);
                
                // Login is skipped when no session manager is reported, and retrieval then goes
                // ahead without logging in.
                if (servicecontent.sessionManager != null)
                {
                    SetStatus("Logging in ...");
                    VIMService.Login(servicecontent.sessionManager, Server.username,Server.password, null);
                }

                SetStatus("Reading host system information ...");
                // One ObjectContent per HostSystem found. The obj of each entry is the host
                // reference that seeds the datastore and VM queries below.
                Vim25Api.ObjectContent[] ociArr = InventoryHost(VIMService, servicecontent, Server);
                for (int index = 0; index < ociArr.Length; index++)
                {
                    Vim25Api.ObjectContent[] dsOCIArr = InventoryDatastore(VIMService, servicecontent, ociArr[index].obj);
                    Vim25Api.ObjectContent[] vmOCIArr = InventoryGuests(VIMService, servicecontent, ociArr[index].obj);
                    // One XML file is produced per host, so a server listing three hosts yields
                    // three files, each delivered before the next host is read.
                    SendInventoryData(ociArr[index], dsOCIArr, vmOCIArr, Server);
                }

                SetStatus("Disconnecting ...");
                if (VIMService != null)
                {
                    // Logout uses the same sessionManager reference that Login used, before the
                    // proxy is disposed.
                    VIMService.Logout(servicecontent.sessionManager);
                    VIMService.Dispose();
                    VIMService = null;
                    servicecontent = null;
                }

            }
            catch (Exception e)
            {
                // Only the message text is reported. The exception type and stack trace are not
                // passed on.
                Log(e.Message);
            }
            finally
            {
                // Clears the status display whether the pass succeeded or failed.
                SetStatus("");
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Finds every HostSystem below the root folder through a container view and returns the
        /// listed properties for each host in one RetrieveProperties call.
        /// </summary>
        private Vim25Api.ObjectContent[] InventoryHost(Vim25Api.VimService methods, Vim25Api.ServiceContent sContent, dsServerSettings Server)
        {
            Vim25Api.ManagedObjectReference viewManager = sContent.viewManager;
            Vim25Api.ManagedObjectReference pCollector = sContent.propertyCollector;


            string[] viewType = { "HostSystem" };
           // recursive is true, so hosts nested in datacenters, folders or clusters below
           // rootFolder are included, not only its direct children.
           Vim25Api.ManagedObjectReference containerView = 
                methods.CreateContainerView( viewManager, sContent.rootFolder, viewType, true);

            Vim25Api.ObjectSpec ocSpec = new Vim25Api.ObjectSpec();
            ocSpec.obj = containerView;
            // skip = true keeps the view object out of the result. Only objects reached through
            // the traversal are returned.
            ocSpec.skip = true;

            Vim25Api.TraversalSpec viewTraversalSpec = new Vim25Api.TraversalSpec();
            viewTraversalSpec.name = "traverseEntities";
            // Follows the view's "view" property, which lists the HostSystem objects the container
            // view holds.
            viewTraversalSpec.path = "view";
            viewTraversalSpec.skip = false;
            viewTraversalSpec.type = "ContainerView";
            ocSpec.selectSet = new Vim25Api.SelectionSpec[] { viewTraversalSpec };

            Vim25Api.PropertySpec propSpec = new Vim25Api.PropertySpec();
            propSpec.type = "HostSystem";
            // These exact path strings are what SendInventoryData compares against dp.name. A path
            // added here needs a matching branch there, or its value is ignored.
            propSpec.pathSet = new string[] {
                "name"
                ,"vm"
                 ,"hardware.systemInfo"
                ,"config.product"
                ,"hardware.memorySize"
                ,"hardware.cpuPkg"
                ,"config.network.vnic"
                ,"config.network.pnic"
                ,"config.network.consoleVnic"
                ,"config.network.ipRouteConfig"
                 ,"config.network.consoleIpRouteConfig"
            };

            Vim25Api.PropertyFilterSpec propFilter = new Vim25Api.PropertyFilterSpec();
            propFilter.objectSet = new Vim25Api.ObjectSpec[] { ocSpec };
            propFilter.propSet = new Vim25Api.PropertySpec[] { propSpec };


            Vim25Api.PropertyFilterSpec[] propFilterArr = { propFilter };

            // Each element's propSet may omit properties that are unset on that host.
            // SendInventoryData then keeps its initial values for them.
            return methods.RetrieveProperties(pCollector, propFilterArr);
        }

        /// <summary>
        /// Same collector pattern as InventoryHost, but it starts at a single host. Skipping the
        /// host and following its "datastore" property returns one ObjectContent per datastore that
        /// host sees, each carrying only "summary".
        /// </summary>
        private Vim25Api.ObjectContent[] InventoryDatastore(Vim25Api.VimService methods, Vim25Api.ServiceContent sContent, Vim25Api.ManagedObjectReference hostSystem)
        {
            Vim25Api.ManagedObjectReference pCollector = sContent.propertyCollector;

             Vim25Api.ObjectSpec ocSpec = new Vim25Api.ObjectSpec();
            ocSpec.obj = hostSystem;
            ocSpec.skip = true;
            Vim25Api.TraversalSpec viewTraversalSpec = new Vim25Api.TraversalSpec();
            viewTraversalSpec.name = "traverseEntities";
            viewTraversalSpec.path = "datastore";
            viewTraversalSpec.skip = false;
            // The traversal type names the type of the start object, HostSystem, so the collector
            // follows that object's "datastore" property.
            viewTraversalSpec.type = "HostSystem";
            ocSpec.selectSet = new Vim25Api.SelectionSpec[] { viewTraversalSpec };

             Vim25Api.PropertySpec propSpec = new Vim25Api.PropertySpec();
            propSpec.type = "Datastore";
            // Only "summary" is requested, which is the single property SendInventoryData reads
            // from each datastore entry.
            propSpec.pathSet = new string[] { "summary" };

             Vim25Api.PropertyFilterSpec propFilter = new Vim25Api.PropertyFilterSpec();
            propFilter.objectSet = new Vim25Api.ObjectSpec[] { ocSpec };
            propFilter.propSet = new Vim25Api.PropertySpec[] { propSpec };

             Vim25Api.PropertyFilterSpec[] propFilterArr = { propFilter };

            return methods.RetrieveProperties(pCollector, propFilterArr);
        }

        /// <summary>
        /// Mirrors InventoryDatastore but follows the host's "vm" property, so only VMs registered
        /// on this host come back, each with name, UUID, power state, guest network info and the
        /// device list.
        /// </summary>
        private Vim25Api.ObjectContent[] InventoryGuests(Vim25Api.VimService methods, Vim25Api.ServiceContent sContent, Vim25Api.ManagedObjectReference hostSystem)
        {
            Vim25Api.ManagedObjectReference pCollector = sContent.propertyCollector;

            Vim25Api.ObjectSpec ocSpec = new Vim25Api.ObjectSpec();
            ocSpec.obj = hostSystem;
            ocSpec.skip = true;
            Vim25Api.TraversalSpec viewTraversalSpec = new Vim25Api.TraversalSpec();
            viewTraversalSpec.name = "traverseEntities";
            viewTraversalSpec.path = "vm";
            viewTraversalSpec.skip = false;
            viewTraversalSpec.type = "HostSystem";
            ocSpec.selectSet = new Vim25Api.SelectionSpec[] { viewTraversalSpec };

             Vim25Api.PropertySpec propSpec = new Vim25Api.PropertySpec();
            propSpec.type = "VirtualMachine";
            // SendInventoryData matches these paths by exact name. The "guest.net" value is read
            // but produces no XML output.
            propSpec.pathSet = new string[] { "name","config.uuid","runtime.powerState","guest.net", "config.hardware.device" };

             Vim25Api.PropertyFilterSpec propFilter = new Vim25Api.PropertyFilterSpec();
            propFilter.objectSet = new Vim25Api.ObjectSpec[] { ocSpec };
            propFilter.propSet = new Vim25Api.PropertySpec[] { propSpec };

             Vim25Api.PropertyFilterSpec[] propFilterArr = { propFilter };

            return methods.RetrieveProperties(pCollector, propFilterArr);
        }

        /// <summary>
        /// sends the inventory data to the service
        /// </summary>
        public void SendInventoryData(Vim25Api.ObjectContent hostContent, Vim25Api.ObjectContent[] dsContents, Vim25Api.ObjectContent[] vmContents, dsServerSettings Server)
        {
            // Builds one host's XML in a fixed order: internal header, System (processors, memory,
            // OS, device, drives), Network adapters, then VirtualMachines. It then saves the file
            // to the temp folder and delivers it. Exceptions are not caught here; when called from
            // InventoryServer, they land in that method's catch.
            XmlDocument xmlDoc;
            XmlNode rootNode;
            XmlNode parentNode;
            XmlNode childNode1;
            XmlNode childNode2;
            XmlNode childNode;

            Vim25Api.DynamicProperty dp;
            Vim25Api.AboutInfo aboutInfo = null;
            // The physical NIC, CPU, product, system info and route values start null, so a reply
            // lacking them makes the matching section below throw. The two virtual NIC arrays
            // start empty, so missing ones just add no adapters.
            Vim25Api.PhysicalNic[] hostNetworkConfigPhysicalNicArr = null;
            Vim25Api.HostVirtualNic[] hostNetworkConfigVirtualNicArr = new Vim25Api.HostVirtualNic[0];
            Vim25Api.HostVirtualNic[] hostNetworkConfigConsoleVirtualNicArr = new Vim25Api.HostVirtualNic[0];
            Vim25Api.HostCpuPackage[] hostCpuPackageArr = null;
            Vim25Api.HostSystemInfo systemInfo = null;
            Vim25Api.VirtualDevice[] vmVirtualDeviceArr = null;
            Vim25Api.VirtualEthernetCard vmEthernetCard = null;
            Vim25Api.HostIpRouteConfig hostIpRouteConfig = null;
            Vim25Api.HostIpRouteConfig hostConsoleIpRouteConfig = null;
            Vim25Api.DatastoreSummary dsSummary = null;

            string hostName = "";
            string hostModel = "";
            string hostMemory = "";
            string vmName = "";
            string vmUUID = "";
            string vmPowerState = "";
            string fileName;
            string errorMessage = "";
            Vim25Api.ObjectContent oc;
            // Each DynamicProperty carries its path in name and its value boxed in val. The casts
            // depend on the types of the paths requested in InventoryHost. Names with no branch
            // are ignored.
            for (int pSetFieldsCount = 0; pSetFieldsCount < hostContent.propSet.Length; pSetFieldsCount++)
            {
                dp = hostContent.propSet[pSetFieldsCount];
                if (dp.name == "name")
                {
                    hostName = dp.val.ToString();
                }
                else if (dp.name == "hardware.systemInfo.model")
                {
                    hostModel = dp.val.ToString();
                }
                else if (dp.name == "hardware.memorySize")
                {
                    hostMemory = dp.val.ToString();
                }
                else if (dp.name == "hardware.cpuPkg")
                {
                    hostCpuPackageArr = (Vim25Api.HostCpuPackage[])dp.val;
                }
                else if (dp.name == "config.product")
                {
                    aboutInfo = (Vim25Api.AboutInfo)dp.val;
                }
                else if (dp.name == "hardware.systemInfo")
                {
                    systemInfo = (Vim25Api.HostSystemInfo)dp.val;
                }
                else if (dp.name == "config.network.vnic")
                {
                    hostNetworkConfigVirtualNicArr = (Vim25Api.HostVirtualNic[])dp.val;
                }
                else if (dp.name == "config.network.consoleVnic")
                {
                    hostNetworkConfigConsoleVirtualNicArr = (Vim25Api.HostVirtualNic[])dp.val;
                }
                else if (dp.name == "config.network.pnic")
                {
                    hostNetworkConfigPhysicalNicArr = (Vim25Api.PhysicalNic[])dp.val;
                }
                else if (dp.name == "config.network.ipRouteConfig")
                {
                    hostIpRouteConfig = (Vim25Api.HostIpRouteConfig)dp.val;
                }
                else if (dp.name == "config.network.consoleIpRouteConfig")
                {
                    hostConsoleIpRouteConfig = (Vim25Api.HostIpRouteConfig)dp.val;
                }
                else if (dp.name == "vm")
                {
                    Vim25Api.ManagedObjectReference[] vmMORArr = (Vim25Api.ManagedObjectReference[])dp.val;
                }
                else if (dp.name == "datastore")
                {
                    Vim25Api.ManagedObjectReference[] dsMORArr = (Vim25Api.ManagedObjectReference[])dp.val;
                }
            }

            xmlDoc = new XmlDocument();
            // Single root element. The internal header must be appended first so it precedes the
            // data sections.
            rootNode = xmlDoc.AppendChild(xmlDoc.CreateElement("DuoSTATION"));

            //Create internal XML Elements
            CreateXMLHeader(xmlDoc, rootNode, DS_XML_TYPE_INVENTORY, "5.2", hostName, Server.groupname, Server.username);

            //Create System Element
            parentNode = rootNode.AppendChild(xmlDoc.CreateElement("System"));

            //Create Processors Element
            childNode1 = parentNode.AppendChild(xmlDoc.CreateElement("Processors"));
            // Element names carry the index, such as Processor0 and Processor1, instead of
            // repeating one element name.
            for (int pCount = 0; pCount < hostCpuPackageArr.Length; pCount++)
            {
                childNode = childNode1.AppendChild(xmlDoc.CreateElement("Processor" + pCount.ToString()));
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("Name"));
                childNode2.InnerText = hostCpuPackageArr[pCount].description;
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("Speed"));
                double dCore = Convert.ToDouble(hostCpuPackageArr[pCount].hz);
                // Divides hz by a million to get MHz: 2400000000 becomes 2400. Math.Round with 0
                // digits rounds exact halves to the even neighbour.
                dCore = dCore / 1000 / 1000;
                childNode2.InnerText = System.Convert.ToString(Math.Round(dCore, 0));
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("Vendor"));
                childNode2.InnerText = hostCpuPackageArr[pCount].vendor;
            }

            //Create Memory Element
            childNode1 = parentNode.AppendChild(xmlDoc.CreateElement("Memory"));

            childNode = childNode1.AppendChild(xmlDoc.CreateElement("RAM"));
            childNode2 = childNode.AppendChild(xmlDoc.CreateElement("Name"));
            childNode2.InnerText = "Physical";
            childNode2 = childNode.AppendChild(xmlDoc.CreateElement("Total"));
            double dRam = Convert.ToDouble(hostMemory);
            // Divides bytes by 1024 twice to get MiB: 17179869184 becomes 16384.
            dRam = dRam / 1024 / 1024;
            childNode2.InnerText = System.Convert.ToString(Math.Round(dRam, 0));

            //Create OS Element
            childNode1 = parentNode.AppendChild(xmlDoc.CreateElement("OS"));
            childNode = childNode1.AppendChild(xmlDoc.CreateElement("VMWare"));
            childNode2 = childNode.AppendChild(xmlDoc.CreateElement("Name"));
            childNode2.InnerText = aboutInfo.name;
            // Name holds the product name and version joined by one space. An empty version leaves
            // just the product name.
            if (aboutInfo.version!="")
                childNode2.InnerText +=  ' ' + aboutInfo.version;
            childNode2 = childNode.AppendChild(xmlDoc.CreateElement("Build"));
            childNode2.InnerText = aboutInfo.build;

            //Create Information Element
            childNode1 = parentNode.AppendChild(xmlDoc.CreateElement("Information"));
            childNode = childNode1.AppendChild(xmlDoc.CreateElement("Device"));
            childNode2 = childNode.AppendChild(xmlDoc.CreateElement("Name"));
            childNode2.InnerText = hostName;
            childNode2 = childNode.AppendChild(xmlDoc.CreateElement("Description"));
            // Description comes from the local server settings, not from the host reply. The other
            // fields come from hardware.systemInfo.
            childNode2.InnerText = Server.description;
            childNode2 = childNode.AppendChild(xmlDoc.CreateElement("Model"));
            childNode2.InnerText = systemInfo.model;
            childNode2 = childNode.AppendChild(xmlDoc.CreateElement("Manufacturer"));
            childNode2.InnerText = systemInfo.vendor;
            childNode2 = childNode.AppendChild(xmlDoc.CreateElement("UniqueID"));
            childNode2.InnerText = systemInfo.uuid;

            //Create Drives Element
            childNode1 = parentNode.AppendChild(xmlDoc.CreateElement("Drives"));
            // The null check sits in the loop condition, so a null dsContents gives an empty
            // Drives element.
            for (int idsData = 0; dsContents != null && idsData < dsContents.Length; idsData++)
            {
                oc = dsContents[idsData];
                // dsSummary is not reset between datastores, so it holds the last summary seen.
                // Since only "summary" is requested, each entry normally sets it.
                for (int pSetFieldsCount = 0; pSetFieldsCount < oc.propSet.Length; pSetFieldsCount++)
                {
                    dp = oc.propSet[pSetFieldsCount];
                    if (dp.name == "summary")
                    {
                        dsSummary = (Vim25Api.DatastoreSummary)dp.val;
                    }
                }

                childNode = childNode1.AppendChild(xmlDoc.CreateElement("Drive" + idsData.ToString()));
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("Name"));
                childNode2.InnerText = dsSummary.name;
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("TotalSize"));
                // Capacity and free space go from bytes to MiB: 107374182400 becomes 102400.
                childNode2.InnerText = (Math.Round(dsSummary.capacity / 1024d / 1024d)).ToString();
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("FreeSize"));
                childNode2.InnerText = (Math.Round(dsSummary.freeSpace / 1024d / 1024d)).ToString();
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("DriveType"));
                
                // Matching is case-insensitive through ToUpper: "vmfs" becomes Fixed, and "nfs" or
                // "CIFS" become Network. Any other type is written as reported, without
                // upper-casing.
                switch (dsSummary.type.ToUpper())
                {
                    case "VMFS":
                        childNode2.InnerText = "Fixed";
                        break;
                    case "NFS":
                    case "CIFS":
                        childNode2.InnerText = "Network";
                        break;
                    default:
                        childNode2.InnerText = dsSummary.type;
                        break;
                }
            }

            //Create Network Element
            parentNode = rootNode.AppendChild(xmlDoc.CreateElement("Network"));

            //Create Adapters Element
            childNode1 = parentNode.AppendChild(xmlDoc.CreateElement("Adapters"));
            // cardCounter runs across physical, virtual and console NICs so names never repeat: 2
            // physical, 1 virtual and 1 console NIC give Adapter0 to Adapter3.
            int cardCounter = 0;
            // Physical NICs get no DefaultGateway element, and their MAC comes from mac. The
            // virtual loops read spec.mac instead.
            for (int pifCount = 0; pifCount < hostNetworkConfigPhysicalNicArr.Length; pifCount++)
            {
                childNode = childNode1.AppendChild(xmlDoc.CreateElement("Adapter" + cardCounter.ToString()));
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("Name"));
                childNode2.InnerText = hostNetworkConfigPhysicalNicArr[pifCount].device;
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("IP"));
                childNode2.InnerText = hostNetworkConfigPhysicalNicArr[pifCount].spec.ip.ipAddress;
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("SubnetMasks"));
                childNode2.InnerText = hostNetworkConfigPhysicalNicArr[pifCount].spec.ip.subnetMask;
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("MACAddress"));
                childNode2.InnerText = hostNetworkConfigPhysicalNicArr[pifCount].mac;

                cardCounter++;
            }
            for (int pifCount = 0; pifCount < hostNetworkConfigVirtualNicArr.Length; pifCount++)
            {
                childNode = childNode1.AppendChild(xmlDoc.CreateElement("Adapter" + cardCounter.ToString()));
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("Name"));
                childNode2.InnerText = hostNetworkConfigVirtualNicArr[pifCount].device;
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("IP"));
                childNode2.InnerText = hostNetworkConfigVirtualNicArr[pifCount].spec.ip.ipAddress;
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("SubnetMasks"));
                childNode2.InnerText = hostNetworkConfigVirtualNicArr[pifCount].spec.ip.subnetMask;
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("DefaultGateway"));
                // Every virtual NIC gets the same host-wide gateway from ipRouteConfig. The
                // console loop below uses consoleIpRouteConfig instead.
                childNode2.InnerText = hostIpRouteConfig.defaultGateway;
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("MACAddress"));
                childNode2.InnerText = hostNetworkConfigVirtualNicArr[pifCount].spec.mac;

                cardCounter++;
            }
            for (int pifCount = 0; pifCount < hostNetworkConfigConsoleVirtualNicArr.Length; pifCount++)
            {
                childNode = childNode1.AppendChild(xmlDoc.CreateElement("Adapter" + cardCounter.ToString()));
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("Name"));
                childNode2.InnerText = hostNetworkConfigConsoleVirtualNicArr[pifCount].device;
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("IP"));
                childNode2.InnerText = hostNetworkConfigConsoleVirtualNicArr[pifCount].spec.ip.ipAddress;
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("SubnetMasks"));
                childNode2.InnerText = hostNetworkConfigConsoleVirtualNicArr[pifCount].spec.ip.subnetMask;
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("DefaultGateway"));
                childNode2.InnerText = hostConsoleIpRouteConfig.defaultGateway;
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("MACAddress"));
                childNode2.InnerText = hostNetworkConfigConsoleVirtualNicArr[pifCount].spec.mac;

                cardCounter++;
            }

            //Create VirtualMachines Element
            parentNode = rootNode.AppendChild(xmlDoc.CreateElement("VirtualMachines"));
            // A null vmContents is handled in the condition and yields an empty VirtualMachines
            // element.
            for (int idsData = 0; vmContents != null && idsData < vmContents.Length; idsData++)
            {
                oc = vmContents[idsData];
                // Per-VM values are reset, so a VM missing a property writes empty text instead of
                // the previous VM's value. The empty device array gives that VM no adapters.
                vmName = "";
                vmUUID = "";
                vmPowerState = "";
                vmVirtualDeviceArr = new Vim25Api.VirtualDevice[0];
                for (int pSetFieldsCount = 0; pSetFieldsCount < oc.propSet.Length; pSetFieldsCount++)
                {
                    dp = oc.propSet[pSetFieldsCount];
                    if (dp.name == "name")
                    {
                        vmName = dp.val.ToString();
                    }
                    else if (dp.name == "config.uuid")
                    {
                        vmUUID = dp.val.ToString();
                    }
                    else if (dp.name == "runtime.powerState")
                    {
                        vmPowerState = dp.val.ToString();
                    }
                    else if (dp.name == "config.hardware.device")
                    {
                        vmVirtualDeviceArr = (Vim25Api.VirtualDevice[])dp.val;
                    }
                    else if (dp.name == "guest.net")
                    {
                        Vim25Api.GuestNicInfo[] vmGuestNicInfoArr = (Vim25Api.GuestNicInfo[])dp.val;
                    }
                }

                childNode = parentNode.AppendChild(xmlDoc.CreateElement("VirtualMachine" + idsData.ToString()));
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("Name"));
                childNode2.InnerText = vmName;
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("UUID"));
                childNode2.InnerText = vmUUID;
                childNode2 = childNode.AppendChild(xmlDoc.CreateElement("PowerState"));
                // Power state maps to a number: poweredOn is 2, suspended is 1, and anything else,
                // including poweredOff or a missing value, is 0.
                if (vmPowerState == "poweredOn")
                {
                    childNode2.InnerText = "2";
                }
                else if (vmPowerState == "suspended")
                {
                    childNode2.InnerText = "1";
                }
                else
                {
                    childNode2.InnerText = "0";
                }

                // childNode now points at this VM's Adapters element, nested after PowerState.
                // cardCounter restarts so each VM numbers its cards from Adapter0.
                childNode = childNode.AppendChild(xmlDoc.CreateElement("Adapters"));
                cardCounter = 0;
                for (int pifCount = 0; pifCount < vmVirtualDeviceArr.Length; pifCount++)
                {
                    // Only devices that are VirtualEthernetCard instances count. Disks,
                    // controllers and other devices are skipped and do not advance the numbering.
                    if (vmVirtualDeviceArr[pifCount] is Vim25Api.VirtualEthernetCard)
                    {
                        vmEthernetCard = (Vim25Api.VirtualEthernetCard)vmVirtualDeviceArr[pifCount];

                        childNode1 = childNode.AppendChild(xmlDoc.CreateElement("Adapter" + cardCounter.ToString()));
                        childNode2 = childNode1.AppendChild(xmlDoc.CreateElement("MACAddress"));
                        childNode2.InnerText = vmEthernetCard.macAddress;

                        cardCounter++;
                    }
                }
            }

            // The name is the UTC timestamp, then the upper-cased host name, then ".dsinv".
            // GetTempPath already ends with a separator, so none is added.
            fileName = Path.GetTempPath() + GetTimeStamp() + hostName.ToUpper() + DS_FILE_EXT_INVENTORY;
            xmlDoc.Save(fileName);

            // Falls back to the settings' Data folder only when neither a directory nor a web
            // service was given. The result stays in mDirectory for every later host.
            if (mParameters.Directory == "" && mParameters.WebService == "")
            {
                mDirectory = mSettings.Directory + Path.DirectorySeparatorChar + "Data";
            }

            // send the file
            if (mDirectory != "")
            {
                // The directory takes precedence, and the web service is used only without one.
                // Failures are reported through Log; the caller gets no result.
                if (!SaveXMLFileInDirectory(fileName, mDirectory, hostName, ref errorMessage))
                {
                    Log(errorMessage);
                }
            }
            else if (mWebService != "")
            {
                // The file name passed here is the full temp path. SendXMLFileToWebservice
                // forwards it unchanged.
                if (!SendXMLFileToWebservice(fileName, DS_XML_TYPE_INVENTORY, mWebService, ref errorMessage))
                {
                    Log(errorMessage);
                }
            }
        }

        /// <summary>
        /// sends the XML file to the web service
        /// </summary>
        /// <param name="strFileName">the file name</param>
        /// <param name="strFileType">the file type</param>
        /// <param name="strErrorMessage">an error message</param>
        /// <returns>true on success otherwise false</returns>
        private bool SendXMLFileToWebservice(string strFileName, string strFileType, string URL, ref string strErrorMessage)
        {
            // Reads the whole temp file, Base64-encodes its UTF-8 bytes and uploads it with the
            // inventory type constant and the full temp path. Any exception becomes a false
            // return, with its message in strErrorMessage.
            try
            {
                // create the web service
                DSWebService.WebService ws = new DSWebService.WebService();
                ws.Url = URL;

                // open the file
                TextReader tr = new StreamReader(strFileName);
                // Base64 keeps the XML intact as plain text inside the SOAP call.
                string sContent = EncodeData(tr.ReadToEnd());
                tr.Close();

                // send the file
                ws.UploadData(DS_XML_TYPE_INVENTORY, strFileName, sContent);

                // successfully send the file
                return true;
            }
            catch (Exception ex)
            {
                // save the error message
                strErrorMessage = ex.Message;

                // send file failed
                return false;
            }
        }

        /// <summary>
        /// saves the XML file in the directory
        /// </summary>
        /// <param name="strFileName">the file name</param>
        /// <param name="strDirectory">the directory</param>
        /// <param name="strErrorMessage">error message</param>
        /// <returns>true on success otherwise false</returns>
        private bool SaveXMLFileInDirectory(string strFileName, string strDirectory, string hostName, ref string strErrorMessage)
        {
            // Counts the renaming attempts made when the target name already exists.
            int iCount = 0;
            try
            {
                // ExtractFileName keeps the leading separator, so the directory and the file name
                // join into a valid path without a trailing separator on strDirectory.
                string strNewFile = strDirectory + ExtractFileName(strFileName);
                string fileExt = ExtractFileExtension(strFileName);

                // On a name clash, waits 10 ms and builds a fresh timestamp name, up to 100 times
                // (about one second). If the name still exists, File.Copy without overwrite throws
                // and the catch returns false.
                while (File.Exists(strNewFile) && iCount < 100)
                {
                    System.Threading.Thread.Sleep(10);
                    iCount++;
                    // Retry names add the separator explicitly and reuse the source file's
                    // extension, including its dot.
                    strNewFile = strDirectory + Path.DirectorySeparatorChar + GetTimeStamp() + hostName.ToUpper() + fileExt;
                }
                // Copies rather than moves, so the temp file stays where it is.
                File.Copy(strFileName, strNewFile);
                return true;
            }
            catch (Exception ex)
            {
                strErrorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// create the XML internal data
        /// </summary>
        /// <param name="xmlDoc">the XML document</param>
        /// <param name="nodeRoot">the root node</param>
        /// <param name="dataType">the data type</param>
        /// <param name="version">the version</param>
        /// <param name="name">the name</param>
        /// <param name="groupname">the group name</param>
        /// <param name="username">the user name</param>
        private void CreateXMLHeader(XmlDocument xmlDoc, XmlNode nodeRoot, string dataType, string version, string name, string groupname, string username)
        {
            XmlNode nodeParent;
            XmlNode nodeChild1;
            XmlNode nodeChild2;
            XmlNode nodeChild3;

            DateTime dt = DateTime.UtcNow;
            // Casting to int drops the fractional part of TimeUtils.DateTimeToFloat's result, so
            // Date holds only the whole-number part.
            int nDate = (int)TimeUtils.DateTimeToFloat(dt);
            // Seconds and milliseconds are passed as 0, so Time has minute resolution, taken in
            // UTC.
            double nTime = TimeUtils.EncodeTime(dt.Hour, dt.Minute, 0, 0);

            // create the parent node
            nodeParent = nodeRoot.AppendChild(xmlDoc.CreateElement("__INTERNAL__"));

            // add the data elements
            nodeChild1 = nodeParent.AppendChild(xmlDoc.CreateElement("DataType"));
            nodeChild1.InnerText = dataType;
            nodeChild1 = nodeParent.AppendChild(xmlDoc.CreateElement("Version"));
            nodeChild1.InnerText = version;
            nodeChild1 = nodeParent.AppendChild(xmlDoc.CreateElement("ComputerName"));
            nodeChild1.InnerText = name;
            nodeChild1 = nodeParent.AppendChild(xmlDoc.CreateElement("ComputerGroup"));
            nodeChild1.InnerText = groupname;
            nodeChild1 = nodeParent.AppendChild(xmlDoc.CreateElement("ComputerType"));
            // A fixed value is written for every document, whatever the host.
            nodeChild1.InnerText = "1191";
            nodeChild1 = nodeParent.AppendChild(xmlDoc.CreateElement("UserName"));
            nodeChild1.InnerText = username;
            nodeChild1 = nodeParent.AppendChild(xmlDoc.CreateElement("Date"));
            nodeChild1.InnerText = nDate.ToString();
            nodeChild1 = nodeParent.AppendChild(xmlDoc.CreateElement("Time"));
            // Written with "." as decimal separator through dsFloatToStr, independent of the
            // current culture.
            nodeChild1.InnerText = dsFloatToStr(nTime);

            nodeChild1 = nodeParent.AppendChild(xmlDoc.CreateElement("Modules"));
            nodeChild2 = nodeChild1.AppendChild(xmlDoc.CreateElement("Module0"));
            nodeChild3 = nodeChild2.AppendChild(xmlDoc.CreateElement("Name"));
            // The module name and file version both come from mSettings.ExecutablePath, so that
            // path must point at an existing file.
            nodeChild3.InnerText = Path.GetFileName(mSettings.ExecutablePath);
            nodeChild3 = nodeChild2.AppendChild(xmlDoc.CreateElement("Version"));
            nodeChild3.InnerText = FileVersionInfo.GetVersionInfo(mSettings.ExecutablePath).FileVersion;
        }

        /// <summary>
        /// raises the status event
        /// </summary>
        /// <param name="msg"></param>
        private void SetStatus(string msg)
        {
            // Does nothing without subscribers.
            if (OnStatusMessage != null)
            {
                OnStatusMessage(this, new StatusMessge(msg));
            }
        }

        /// <summary>
        /// raises the log event
        /// </summary>
        /// <param name="msg"></param>
        private void Log(string msg)
        {
            // Does nothing without subscribers, so errors are then silently dropped.
            if (OnErrorMessage != null)
            {
                OnErrorMessage(this, new ErrorMessage(msg));
            }
        }

        /// <summary>
        /// Retrieves the current time stamp formatted like so: YYYYMMDDHHMMSSmmm
        /// </summary>
        /// <returns>Time stamp</returns>
        private string GetTimeStamp()
        {
            DateTime dt = DateTime.UtcNow;
            // Always 17 digits, each field zero-padded: millisecond 7 becomes "007". Using UTC
            // keeps file names independent of the local time zone. Two calls in the same
            // millisecond give equal stamps, which SaveXMLFileInDirectory handles by retrying.
            return dt.Year.ToString("0000") + dt.Month.ToString("00") +
                dt.Day.ToString("00") + dt.Hour.ToString("00") +
                dt.Minute.ToString("00") + dt.Second.ToString("00") + dt.Millisecond.ToString("000");
        }

        /// <summary>
        /// encodes the data
        /// </summary>
        /// <param name="Data">the data which should be encoded</param>
        /// <returns>the encoded data</returns>
        private string EncodeData(string Data)
        {
            // Base64 of the UTF-8 bytes: "AB" becomes "QUI=". The output uses only the Base64
            // alphabet.
            byte[] b = Encoding.UTF8.GetBytes(Data);

            StringBuilder enc = new StringBuilder();
            enc.Append(Convert.ToBase64String(b));

            return enc.ToString();
        }

        /// <summary>
        /// converts a float value to a string
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private string dsFloatToStr(double value)
        {
            // A new NumberFormatInfo does not follow the current culture. With "." as separator,
            // 0.5 is written as "0.5" even where the culture uses a comma.
            NumberFormatInfo nfi = new NumberFormatInfo();
            nfi.NumberDecimalSeparator = ".";

            return value.ToString(nfi);
        }

        /// <summary>
        /// extract the file extension from a file name
        /// </summary>
        /// <param name="FileName"></param>
        /// <returns></returns>
        private string ExtractFileExtension(string FileName)
        {
            int nPosition = FileName.LastIndexOf('.');
            // Returns the extension with its dot: "x.dsinv" gives ".dsinv". With no dot,
            // LastIndexOf returns -1 and Substring throws.
            return FileName.Substring(nPosition);
        }

        /// <summary>
        /// extract the file name from a full file path
        /// </summary>
        /// <param name="strFile"></param>
        /// <returns></returns>
        private string ExtractFileName(string strFile)
        {
            // find the file name
            int nPos = strFile.LastIndexOf(Path.DirectorySeparatorChar);
            // Keeps the separator: "/tmp/a.dsinv" gives "/a.dsinv". With no separator, nPos is -1
            // and Substring throws.
            return strFile.Substring(nPos);
        }

        #endregion
    }
}
