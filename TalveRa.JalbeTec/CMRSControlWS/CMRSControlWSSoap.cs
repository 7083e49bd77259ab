namespace TalveRa.JalbeTec.CMRSControlWS {

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace = "http://tempuri.org/", ConfigurationName = "CMRSControlWS.CMRSControlWSSoap")]
    public interface CMRSControlWSSoap {

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/Version", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        string Version(string strSiteID, string strSource, string strVersion, string strDevice, string strUDID);

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/GetConnection", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Data.DataTable GetConnection(string strSiteID, string strSource, string strURL, string strConnID, string strVersion, string strDevice, string strUDID);
    }
}
