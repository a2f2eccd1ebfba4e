// Stand-in for the vendor's generated Vim25Api SOAP client of the PBM endpoint, written from the calls
// VMStoragePolicyManager makes: a SOAP 1.1 client (document/literal, wrapped) on SoapHttpClientProtocol,
// with all PBM elements in the one namespace urn:pbm.
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Vim25Api
{
    [WebServiceBinding(Name = "PbmBinding", Namespace = PbmService.Ns)]
    public class PbmService : SoapHttpClientProtocol
    {
        public const string Ns = "urn:pbm";

        public vcSessionCookieCustomHeader vcSessionHeader;

        [SoapHeader("vcSessionHeader")]
        [SoapDocumentMethod(Ns + "/PbmRetrieveServiceContent", RequestNamespace = Ns, ResponseNamespace = Ns)]
        [return: XmlElement("returnval")]
        public PbmServiceInstanceContent PbmRetrieveServiceContent(ManagedObjectReference _this)
        {
            return (PbmServiceInstanceContent)Invoke("PbmRetrieveServiceContent", new object[] { _this })[0];
        }

        [SoapHeader("vcSessionHeader")]
        [SoapDocumentMethod(Ns + "/PbmQueryProfile", RequestNamespace = Ns, ResponseNamespace = Ns)]
        [return: XmlElement("returnval")]
        public PbmProfileId[] PbmQueryProfile(ManagedObjectReference _this, PbmProfileResourceType resourceType, string profileCategory)
        {
            return (PbmProfileId[])Invoke("PbmQueryProfile", new object[] { _this, resourceType, profileCategory })[0];
        }

        [SoapHeader("vcSessionHeader")]
        [SoapDocumentMethod(Ns + "/PbmRetrieveContent", RequestNamespace = Ns, ResponseNamespace = Ns)]
        [return: XmlElement("returnval")]
        public PbmProfile[] PbmRetrieveContent(ManagedObjectReference _this, [XmlElement("profileIds")] PbmProfileId[] profileIds)
        {
            return (PbmProfile[])Invoke("PbmRetrieveContent", new object[] { _this, profileIds })[0];
        }
    }

    [XmlRoot("vcSessionCookie", Namespace = PbmService.Ns)]
    public class vcSessionCookieCustomHeader : SoapHeader
    {
        [XmlText]
        public string cookie;
    }

    public class ManagedObjectReference
    {
        [XmlAttribute]
        public string type;

        [XmlText]
        public string Value;
    }

    public class PbmServiceInstanceContent
    {
        public ManagedObjectReference profileManager;
    }

    public class PbmProfileId
    {
        public string uniqueId;
    }

    public class PbmProfile
    {
        public PbmProfileId profileId;
        public string name;
    }

    public class PbmProfileResourceType
    {
        public string resourceType;
    }

    public enum PbmProfileCategoryEnum
    {
        /// <summary>
        /// Only REQUIREMENT is defined here, while the PBM API's category enumeration also has
        /// RESOURCE and DATA_SERVICE_POLICY.
        /// </summary>
        REQUIREMENT
    }
}
