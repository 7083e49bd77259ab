namespace CMRSControl.Models
{
    /// <summary>
    /// Reply of the control service's REST call api/CMRSControl, read by WebSiteControl.LinkToControl.
    /// </summary>
    public class ConnectionResult
    {
        public string LastError { get; set; }
        public string connectionurl { get; set; }
        public string licencekey { get; set; }
        public string flags { get; set; }
        public string cmlicencekey { get; set; }
    }
}
