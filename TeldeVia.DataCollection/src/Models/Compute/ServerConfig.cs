/*
 * Gives, per server kind, fixed identifiers for the property collector, root location, license
 * manager and session manager. ESXServerConfig and VCenterServerConfig differ in those literals
 * and in Extra. VsanVersion is the only settable member on the server types. SessionConfig
 * separately carries a session id, URL, cookie and vSAN version.
 */
namespace TeldeVia.DataCollection.Models.Compute
{
    public abstract class ServerConfig
    {
        public abstract string PropertyCollector { get; }
        public abstract string Location { get; }
        public abstract string LicenseManager { get; }
        public abstract string SessionManager { get; }
        public abstract bool Extra { get; }
        public virtual string VsanVersion { get; set; }

        /// <summary>
        /// Starts VsanVersion as an empty string rather than null for every derived config.
        /// </summary>
        protected ServerConfig()
        {
            VsanVersion = "";
        }
    }

    public class ESXServerConfig : ServerConfig
    {
        public override string PropertyCollector => "ha-property-collector";
        public override string Location => "ha-folder-root";
        public override string LicenseManager => "ha-license-manager";
        public override string SessionManager => "ha-sessionmgr";
        public override bool Extra => false;
    }

    public class VCenterServerConfig : ServerConfig
    {
        public override string PropertyCollector => "propertyCollector";
        public override string Location => "group-d1";
        public override string LicenseManager => "LicenseManager";
        public override string SessionManager => "SessionManager";
        public override bool Extra => true;
    }

    public class SessionConfig
    {
        public string SessionId { get; set; }
        public string Url { get; set; }
        public System.Net.Cookie SessionCookie { get; set; }
        /// <summary>The vSAN API version of the session, when it was read.</summary>
        public string VsanVersion { get; set; } = "";

        /// <summary>
        /// Gives an empty id and URL and a cookie with the fixed name and an empty value, so no
        /// property starts null.
        /// </summary>
        public SessionConfig() : this("", "", new System.Net.Cookie("vmware_soap_session", "")) { }

        /// <summary>
        /// Stores the arguments as given, with no null or format checks.
        /// </summary>
        public SessionConfig(string sessionId, string url, System.Net.Cookie sessionCookie)
        {
            SessionId = sessionId;
            Url = url;
            SessionCookie = sessionCookie;
        }
    }
}
