// Stand-in for the vSphere Web Services SDK's client library (Vim25Service.dll, namespace Vim25Api),
// which no registry serves. Written from the calls of dsVMWareInventoryManager: only the methods and
// members that it uses, sent as document/literal SOAP in the namespace urn:vim25.
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Vim25Api
{
    /// <summary>
    /// the SOAP client of a vCenter / ESX host's SDK endpoint
    /// </summary>
    [WebServiceBinding(Name = "VimBinding", Namespace = VimService.Namespace)]
    public class VimService : SoapHttpClientProtocol
    {
        /// <summary>
        /// ServiceContent below has only four of the references that the vSphere ServiceContent
        /// carries, so other members of a real reply are dropped when it is read.
        /// </summary>
        public const string Namespace = "urn:vim25";

        [SoapDocumentMethod("urn:vim25/5.0", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ServiceContent RetrieveServiceContent(ManagedObjectReference _this)
        {
            return (ServiceContent)Invoke("RetrieveServiceContent", new object[] { _this })[0];
        }

        /// <summary>
        /// Login returns nothing in this stub, unlike vSphere, where SessionManager.Login returns
        /// the UserSession that was opened.
        /// </summary>
        [SoapDocumentMethod("urn:vim25/5.0", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void Login(ManagedObjectReference _this, string userName, string password, string locale)
        {
            Invoke("Login", new object[] { _this, userName, password, locale });
        }

        [SoapDocumentMethod("urn:vim25/5.0", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void Logout(ManagedObjectReference _this)
        {
            Invoke("Logout", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/5.0", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference CreateContainerView(ManagedObjectReference _this, ManagedObjectReference container, [XmlElement("type")] string[] type, bool recursive)
        {
            return (ManagedObjectReference)Invoke("CreateContainerView", new object[] { _this, container, type, recursive })[0];
        }

        [SoapDocumentMethod("urn:vim25/5.0", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ObjectContent[] RetrieveProperties(ManagedObjectReference _this, [XmlElement("specSet")] PropertyFilterSpec[] specSet)
        {
            return (ObjectContent[])Invoke("RetrieveProperties", new object[] { _this, specSet })[0];
        }
    }

    public class ManagedObjectReference
    {
        [XmlAttribute] public string type;
        [XmlText] public string Value;
    }

    public class ServiceContent
    {
        public ManagedObjectReference rootFolder;
        public ManagedObjectReference propertyCollector;
        public ManagedObjectReference viewManager;
        public ManagedObjectReference sessionManager;
    }

    [XmlInclude(typeof(TraversalSpec))]
    public class SelectionSpec
    {
        public string name;
    }

    /// <summary>
    /// TraversalSpec has no selectSet here, unlike vSphere's TraversalSpec, so a traversal cannot
    /// name further traversals to follow.
    /// </summary>
    public class TraversalSpec : SelectionSpec
    {
        public string type;
        public string path;
        public bool skip;
    }

    public class ObjectSpec
    {
        public ManagedObjectReference obj;
        public bool skip;
        [XmlElement("selectSet")] public SelectionSpec[] selectSet;
    }

    public class PropertySpec
    {
        public string type;
        [XmlElement("pathSet")] public string[] pathSet;
    }

    public class PropertyFilterSpec
    {
        [XmlElement("propSet")] public PropertySpec[] propSet;
        [XmlElement("objectSet")] public ObjectSpec[] objectSet;
    }

    public class ObjectContent
    {
        public ManagedObjectReference obj;
        [XmlElement("propSet")] public DynamicProperty[] propSet;
    }

    /// <summary>
    /// a property value; val carries any of the types included here
    /// </summary>
    [XmlInclude(typeof(ManagedObjectReference[])), XmlInclude(typeof(AboutInfo)), XmlInclude(typeof(HostSystemInfo))]
    [XmlInclude(typeof(HostCpuPackage[])), XmlInclude(typeof(PhysicalNic[])), XmlInclude(typeof(HostVirtualNic[]))]
    [XmlInclude(typeof(HostIpRouteConfig)), XmlInclude(typeof(DatastoreSummary)), XmlInclude(typeof(VirtualDevice[]))]
    [XmlInclude(typeof(GuestNicInfo[]))]
    public class DynamicProperty
    {
        public string name;
        public object val;
    }

    public class AboutInfo
    {
        public string name;
        public string version;
        public string build;
    }

    public class HostSystemInfo
    {
        public string vendor;
        public string model;
        public string uuid;
    }

    public class HostCpuPackage
    {
        public long hz;
        public string vendor;
        public string description;
    }

    public class HostIpConfig
    {
        public string ipAddress;
        public string subnetMask;
    }

    public class PhysicalNicSpec
    {
        public HostIpConfig ip;
    }

    public class PhysicalNic
    {
        public string device;
        public string mac;
        public PhysicalNicSpec spec;
    }

    public class HostVirtualNicSpec
    {
        public HostIpConfig ip;
        public string mac;
    }

    public class HostVirtualNic
    {
        public string device;
        public HostVirtualNicSpec spec;
    }

    public class HostIpRouteConfig
    {
        public string defaultGateway;
    }

    public class DatastoreSummary
    {
        public string name;
        public long capacity;
        public long freeSpace;
        public string type;
    }

    /// <summary>
    /// VirtualDevice is empty in this stub, unlike vSphere's, which carries key, deviceInfo,
    /// backing and more; only the MAC address of an Ethernet card survives reading.
    /// </summary>
    [XmlInclude(typeof(VirtualEthernetCard))]
    public class VirtualDevice
    {
    }

    public class VirtualEthernetCard : VirtualDevice
    {
        public string macAddress;
    }

    /// <summary>
    /// GuestNicInfo is empty here, unlike vSphere's, which carries the guest NIC's MAC address, IP
    /// addresses and network.
    /// </summary>
    public class GuestNicInfo
    {
    }
}
