using System.Web.Services;
using System.Web.Services.Protocols;

namespace DSWebService
{
    /// <summary>
    /// the client of the inventory web service
    /// </summary>
    [WebServiceBinding(Name = "WebServiceSoap", Namespace = "http://tempuri.org/")]
    public class WebService : SoapHttpClientProtocol
    {
        /// <summary>
        /// uploads a file
        /// </summary>
        /// <param name="dataType">the data type</param>
        /// <param name="fileName">the file name</param>
        /// <param name="data">the Base64 content</param>
        [SoapDocumentMethod("http://tempuri.org/UploadData", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void UploadData(string dataType, string fileName, string data)
        {
            Invoke("UploadData", new object[] { dataType, fileName, data });
        }
    }
}
