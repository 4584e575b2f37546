using System.Xml.Serialization;

namespace IxmeRix.Data
{
    /// <summary>
    /// One targeted package of a subscription: the scopes it is meant for, and where to get it.
    /// </summary>
    [XmlType("TargetCondition")]
    public class TargetCondition
    {
        [XmlElement("VersionScope")]
        public SHAREitVersionType VersionScope { get; set; }

        [XmlElement("OSScope")]
        public OSVersionType OSScope { get; set; }

        [XmlElement("Location")]
        public LocationType Location { get; set; }

        [XmlElement("Address")]
        public string Address { get; set; }

        [XmlElement("MD5")]
        public string MD5 { get; set; }

        [XmlElement("timestamp")]
        public string timestamp { get; set; }
    }
}
