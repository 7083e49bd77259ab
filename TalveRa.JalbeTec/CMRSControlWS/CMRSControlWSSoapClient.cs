namespace TalveRa.JalbeTec.CMRSControlWS {
    using System;

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class CMRSControlWSSoapClient : System.ServiceModel.ClientBase<CMRSControlWSSoap>, CMRSControlWSSoap {
        
        public CMRSControlWSSoapClient() {
        }
        
        public CMRSControlWSSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public CMRSControlWSSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public CMRSControlWSSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public CMRSControlWSSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string Version(string strSiteID, string strSource, string strVersion, string strDevice, string strUDID) {
            return base.Channel.Version(strSiteID, strSource, strVersion, strDevice, strUDID);
        }
        
        public System.Data.DataTable GetConnection(string strSiteID, string strSource, string strURL, string strConnID, string strVersion, string strDevice, string strUDID) {
            return base.Channel.GetConnection(strSiteID, strSource, strURL, strConnID, strVersion, strDevice, strUDID);
        }
    }
}
