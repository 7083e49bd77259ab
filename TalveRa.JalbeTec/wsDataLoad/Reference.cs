/*
 * Client proxy for the portal's data-load SOAP service. Each method packs its arguments into an
 * object array in the order of its parameters and hands it, with the operation name, to
 * SoapHttpClientProtocol.Invoke. Invoke posts a document-style request with the SOAPAction built
 * from Ns, and the method casts the first value of the reply. Every call sends strKey first.
 */
namespace TalveRa.JalbeTec.wsDataLoad {
    using System.Data;
    using System.Web.Services;
    using System.Web.Services.Protocols;

    /// <summary>
    /// Web reference proxy of the portal's SecDataLoad.asmx. The caller sets Url before each use.
    /// </summary>
    [System.ComponentModel.DesignerCategory("code")]
    [WebServiceBinding(Name = "SecDataLoadSoap", Namespace = SecDataLoad.Ns)]
    public class SecDataLoad : SoapHttpClientProtocol {

        /// <summary>
        /// The service namespace: each SOAPAction is this string with the operation name appended,
        /// and the wsCMRSControl proxy reuses it through an alias.
        /// </summary>
        public const string Ns = "http://tempuri.org/";

        [SoapDocumentMethod(Ns + "GetSetting", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string GetSetting(string strKey, string strID) {
            // Invoke returns the reply's return value first and any out values after it, so [0] is
            // the result; a SOAP fault is thrown as a SoapException instead of being returned.
            return (string)Invoke("GetSetting", new object[] { strKey, strID })[0];
        }

        [SoapDocumentMethod(Ns + "UploadStart", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string UploadStart(string strKey) {
            return (string)Invoke("UploadStart", new object[] { strKey })[0];
        }

        [SoapDocumentMethod(Ns + "UploadFile", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string UploadFile(string strKey, byte[] data, string fileName, bool append) {
            // The byte array is sent base64-encoded in the XML body, as XmlSerializer writes
            // byte[].
            return (string)Invoke("UploadFile", new object[] { strKey, data, fileName, append })[0];
        }

        [SoapDocumentMethod(Ns + "ProcessFile", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string ProcessFile(string strKey, string processType) {
            return (string)Invoke("ProcessFile", new object[] { strKey, processType })[0];
        }

        [SoapDocumentMethod(Ns + "UploadComplete", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string UploadComplete(string strKey) {
            return (string)Invoke("UploadComplete", new object[] { strKey })[0];
        }

        [SoapDocumentMethod(Ns + "UploadImage", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string UploadImage(string strKey, string season, string design, short pictureId, byte[] picture) {
            return (string)Invoke("UploadImage", new object[] { strKey, season, design, pictureId, picture })[0];
        }

        [SoapDocumentMethod(Ns + "GetMissingImages", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public DataTable GetMissingImages(string strKey) {
            // A DataTable travels as its XML schema followed by its rows, so the caller gets the
            // columns' types as well as the values.
            return (DataTable)Invoke("GetMissingImages", new object[] { strKey })[0];
        }

        [SoapDocumentMethod(Ns + "GetServerUTC", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string GetServerUTC(string strKey) {
            return (string)Invoke("GetServerUTC", new object[] { strKey })[0];
        }

        [SoapDocumentMethod(Ns + "Extract", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public byte[] Extract(string strKey, string dataName) {
            return (byte[])Invoke("Extract", new object[] { strKey, dataName })[0];
        }

        [SoapDocumentMethod(Ns + "RemoveExtracted", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string RemoveExtracted(string strKey, string code) {
            return (string)Invoke("RemoveExtracted", new object[] { strKey, code })[0];
        }

        [SoapDocumentMethod(Ns + "DataCallString", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public string DataCallString(string strKey, string method, object p1, object p2, object p3, object p4) {
            // p1 to p4 are object, so each is written with an xsi:type and must be a type
            // XmlSerializer can write, such as a string or a number.
            return (string)Invoke("DataCallString", new object[] { strKey, method, p1, p2, p3, p4 })[0];
        }

        [SoapDocumentMethod(Ns + "DataCallObject", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public object DataCallObject(string strKey, string method, object p1, object p2, object p3) {
            // The reply is not cast: the xsi:type of its element decides what type comes back, so
            // the caller checks it.
            return Invoke("DataCallObject", new object[] { strKey, method, p1, p2, p3 })[0];
        }

        [SoapDocumentMethod(Ns + "DataCallDataTable", RequestNamespace = Ns, ResponseNamespace = Ns)]
        public DataTable DataCallDataTable(string strKey, string method, object p1, object p2, object p3) {
            return (DataTable)Invoke("DataCallDataTable", new object[] { strKey, method, p1, p2, p3 })[0];
        }
    }
}
