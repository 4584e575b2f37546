using System.Collections.Generic;
using System.Xml.Serialization;

namespace IxmeRix.Data
{
    /// <summary>
    /// Subscription file: the newest package, and optionally packages targeted by conditions.
    /// </summary>
    [XmlType("ShareitSubscription")]
    public class ShareitSubscription
    {
        [XmlElement("Version")]
        public string Version { get; set; }

        [XmlElement("MD5")]
        public string MD5 { get; set; }

        [XmlElement("Address")]
        public string Address { get; set; }

        [XmlArray("Targets")]
        [XmlArrayItem("Target")]
        public List<TargetCondition> Targets { get; set; }
    }
}
