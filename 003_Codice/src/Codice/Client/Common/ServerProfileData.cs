/*
 * XmlSerializer shapes of the profiles file. XmlServerProfileData wraps the Profiles array, and
 * each XmlServerProfile holds string fields plus a ConnectionType and an IsDefault flag that
 * starts true.
 */
using System.Xml.Serialization;
using System.ComponentModel;

namespace Codice.Client.Common
{
    [XmlTypeAttribute(TypeName = "ServerProfile")]
    public class XmlServerProfile
    {
        public string Name;
        public string Server;
        public string WorkingMode;
        public string SecurityConfig;
        /// <summary>
        /// Because DefaultValue matches the initializer, XmlSerializer leaves this element out
        /// whenever it is OnDemand.
        /// </summary>
        [DefaultValue(ProfileConnectionType.OnDemand)]
        public ProfileConnectionType ConnectionType = ProfileConnectionType.OnDemand;
        public bool IsDefault = true;
    }

    [XmlTypeAttribute(TypeName = "ServerProfileData")]
    public class XmlServerProfileData
    {
        public XmlServerProfile[] Profiles;
    }
}
