namespace TalveRa.JalbeTec.wsCMRSControl {
    using System.Data;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using Ns = TalveRa.JalbeTec.wsDataLoad.SecDataLoad;

    /// <summary>
    /// Web reference proxy of the control service CMRSControlWS.asmx (same SOAP namespace as
    /// SecDataLoad). The caller sets Url before each use.
    /// </summary>
    [System.ComponentModel.DesignerCategory("code")]
    [WebServiceBinding(Name = "CMRSControlWSSoap", Namespace = Ns.Ns)]
    public class CMRSControlWS : SoapHttpClientProtocol {

        [SoapDocumentMethod(Ns.Ns + "GetConnection", RequestNamespace = Ns.Ns, ResponseNamespace = Ns.Ns)]
        public DataTable GetConnection(string strSiteID, string strSource, string strURL, string strConnID, string strVersion, string strDevice, string strUDID) {
            return (DataTable)Invoke("GetConnection", new object[] { strSiteID, strSource, strURL, strConnID, strVersion, strDevice, strUDID })[0];
        }
    }
}
