// Stand-in for a vCenter / ESX host's SDK endpoint (https://localhost:<port>/sdk/vimService) and for the inventory
// web service (http://localhost:<upload port>/), which can't be had here. It answers the five calls that
// dsVMWareInventoryManager makes from the objects of an inventory file, using the Vim25Api classes of stubs/ for
// its XML, and stores each UploadData it receives in a folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Vim25Api;

namespace VimServer
{
    /// <summary>
    /// the inventory file: the user that may log in and the objects with their properties
    /// </summary>
    [XmlRoot("inventory", Namespace = VimService.Namespace)]
    public class Inventory
    {
        [XmlAttribute] public string userName;
        [XmlAttribute] public string password;
        [XmlElement("object")] public List<ObjectContent> objects;

        public static Inventory Load(string fileName)
        {
            using (StreamReader reader = new StreamReader(fileName))
            {
                return (Inventory)new XmlSerializer(typeof(Inventory), VimService.Namespace).Deserialize(reader);
            }
        }
    }

    public class VimServer
    {
        #region Variables

        private Inventory mInventory;
        private string mUploadFolder;
        private HttpListener mListener = new HttpListener();

        #endregion

        #region Public methods

        /// <summary>
        /// VimServer.exe port inventory-file [upload-port upload-folder]
        /// </summary>
        public static void Main(string[] args)
        {
            new VimServer(int.Parse(args[0]), args[1], args.Length > 3 ? int.Parse(args[2]) : 0, args.Length > 3 ? args[3] : null);
            Console.WriteLine("Listening on https://localhost:" + args[0] + "/sdk/vimService" + (args.Length > 3 ? " and http://localhost:" + args[2] + "/" : ""));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// starts listening on https://*:port/sdk/vimService, for any host name, and, with an upload port, on http://localhost:uploadPort/
        /// </summary>
        public VimServer(int port, string inventoryFile, int uploadPort, string uploadFolder)
        {
            mInventory = Inventory.Load(inventoryFile);
            mUploadFolder = uploadFolder;
            MakeCertificate(port);
            mListener.Prefixes.Add("https://*:" + port + "/sdk/vimService/");
            if (uploadPort != 0)
            {
                Directory.CreateDirectory(uploadFolder);
                mListener.Prefixes.Add("http://localhost:" + uploadPort + "/");
            }
            mListener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// makes the self-signed certificate that Mono's HttpListener takes for the port, where it is missing, and
        /// puts it in the user's Mono trust store, as one trusts a host's own certificate
        /// </summary>
        private static void MakeCertificate(int port)
        {
            string mono = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono");
            string name = Path.Combine(mono, "httplistener", port.ToString());
            if (File.Exists(name + ".cer") && File.Exists(name + ".pvk"))
            {
                return;
            }
            Directory.CreateDirectory(Path.Combine(mono, "httplistener"));
            Directory.CreateDirectory(Path.Combine(mono, "new-certs", "Trust"));
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost/OU=" + port + " -keyout \"" + name + ".key\" -outform DER -out \"" + name + ".cer\"");
            Run("openssl", "rsa -in \"" + name + ".key\" -outform PVK -pvk-none -out \"" + name + ".pvk\"");
            string hash = Run("openssl", "x509 -inform DER -in \"" + name + ".cer\" -noout -subject_hash").Trim();
            Run("openssl", "x509 -inform DER -in \"" + name + ".cer\" -out \"" + Path.Combine(mono, "new-certs", "Trust", hash + ".0") + "\"");
        }

        /// <summary>
        /// runs a program to its end and returns what it printed
        /// </summary>
        private static string Run(string program, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private void Listen()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext context = mListener.GetContext();
                string response;
                try
                {
                    XmlDocument request = new XmlDocument();
                    request.Load(context.Request.InputStream);
                    XmlElement call = (XmlElement)request.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].FirstChild;
                    response = "<" + call.LocalName + "Response xmlns=\"" + call.NamespaceURI + "\">" + Answer(call) + "</" + call.LocalName + "Response>";
                }
                catch (Exception e)
                {
                    // The fault carries only a faultstring, with no detail element, unlike
                    // vCenter, which names a typed fault such as InvalidLogin there.
                    context.Response.StatusCode = 500;
                    response = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + SecurityElement.Escape(e.Message) + "</faultstring></soap:Fault>";
                }
                byte[] body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + response + "</soap:Body></soap:Envelope>");
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// answers one call with the content of its response element
        /// </summary>
        private string Answer(XmlElement call)
        {
            switch (call.LocalName)
            {
                case "RetrieveServiceContent":
                    ServiceContent content = new ServiceContent();
                    content.rootFolder = Reference("Folder", "group-d1");
                    content.propertyCollector = Reference("PropertyCollector", "propertyCollector");
                    content.viewManager = Reference("ViewManager", "ViewManager");
                    content.sessionManager = Reference("SessionManager", "SessionManager");
                    return Write(content);
                case "Login":
                    // Login accepts only the inventory file's single user and answers with an
                    // empty response, unlike vCenter, which returns a UserSession and a session
                    // cookie; no other call here requires a prior login.
                    if (call["userName"].InnerText != mInventory.userName || call["password"].InnerText != mInventory.password)
                    {
                        throw new Exception("Cannot complete login due to an incorrect user name or password.");
                    }
                    return "";
                case "Logout":
                    return "";
                // CreateContainerView ignores the container and the recursive flag and lists every
                // inventory object of the named types, unlike vCenter, which lists only objects
                // beneath the container. The new view is added to the inventory and kept for as
                // long as the server runs.
                case "CreateContainerView":
                    List<ManagedObjectReference> members = new List<ManagedObjectReference>();
                    foreach (XmlElement type in call.GetElementsByTagName("type", VimService.Namespace))
                    {
                        members.AddRange(mInventory.objects.FindAll(o => o.obj.type == type.InnerText).ConvertAll(o => o.obj));
                    }
                    ObjectContent view = new ObjectContent();
                    view.obj = Reference("ContainerView", "session[" + Guid.NewGuid() + "]");
                    view.propSet = new DynamicProperty[] { new DynamicProperty { name = "view", val = members.ToArray() } };
                    mInventory.objects.Add(view);
                    return Write(view.obj);
                case "RetrieveProperties":
                    StringBuilder result = new StringBuilder();
                    foreach (XmlElement spec in call.GetElementsByTagName("specSet", VimService.Namespace))
                    {
                        foreach (ObjectContent oc in RetrieveProperties((PropertyFilterSpec)Read(spec, typeof(PropertyFilterSpec))))
                        {
                            result.Append(Write(oc));
                        }
                    }
                    return result.ToString();
                case "UploadData":
                    File.WriteAllBytes(Path.Combine(mUploadFolder, Path.GetFileName(call["fileName", call.NamespaceURI].InnerText)), Convert.FromBase64String(call["data", call.NamespaceURI].InnerText));
                    return "";
            }
            throw new Exception("Not implemented: " + call.LocalName);
        }

        /// <summary>
        /// the objects that a filter selects, each with the properties of its type that the filter names
        /// </summary>
        private List<ObjectContent> RetrieveProperties(PropertyFilterSpec filter)
        {
            List<ObjectContent> selected = new List<ObjectContent>();
            foreach (ObjectSpec objectSpec in filter.objectSet)
            {
                ObjectContent start = Find(objectSpec.obj);
                if (!objectSpec.skip)
                {
                    selected.Add(start);
                }
                // Traversal here goes one step from the start object and only for a TraversalSpec
                // whose type matches that object. Selections by name alone and the traversal's own
                // skip flag, which the vSphere property collector honours, have no effect, so
                // traversed objects are always returned.
                foreach (SelectionSpec selection in objectSpec.selectSet ?? new SelectionSpec[0])
                {
                    TraversalSpec traversal = selection as TraversalSpec;
                    DynamicProperty path = traversal == null ? null : Array.Find(start.propSet, p => p.name == traversal.path);
                    if (path != null && traversal.type == start.obj.type)
                    {
                        selected.AddRange(Array.ConvertAll((ManagedObjectReference[])path.val, Find));
                    }
                }
            }
            List<ObjectContent> result = new List<ObjectContent>();
            foreach (ObjectContent oc in selected)
            {
                foreach (PropertySpec propertySpec in filter.propSet)
                {
                    if (propertySpec.type == oc.obj.type)
                    {
                        ObjectContent answer = new ObjectContent();
                        answer.obj = oc.obj;
                        // Each pathSet entry is matched to a stored property name as a whole
                        // string, unlike vCenter, which resolves dotted paths into the object and
                        // reports unknown ones in a missingSet; here an unknown path is simply
                        // absent.
                        answer.propSet = Array.FindAll(oc.propSet, p => Array.IndexOf(propertySpec.pathSet, p.name) >= 0);
                        result.Add(answer);
                    }
                }
            }
            return result;
        }

        private ObjectContent Find(ManagedObjectReference reference)
        {
            ObjectContent found = mInventory.objects.Find(o => o.obj.type == reference.type && o.obj.Value == reference.Value);
            if (found == null)
            {
                throw new Exception("The object has already been deleted or has not been completely created");
            }
            return found;
        }

        private static ManagedObjectReference Reference(string type, string value)
        {
            ManagedObjectReference reference = new ManagedObjectReference();
            reference.type = type;
            reference.Value = value;
            return reference;
        }

        private static object Read(XmlElement element, Type type)
        {
            return new XmlSerializer(type, null, null, new XmlRootAttribute(element.LocalName) { Namespace = VimService.Namespace }, VimService.Namespace).Deserialize(new XmlNodeReader(element));
        }

        private static string Write(object value)
        {
            StringBuilder text = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new XmlSerializer(value.GetType(), null, null, new XmlRootAttribute("returnval") { Namespace = VimService.Namespace }, VimService.Namespace).Serialize(writer, value);
            }
            return text.ToString();
        }

        #endregion
    }
}
