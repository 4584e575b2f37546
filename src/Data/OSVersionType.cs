/*
 * Holds the max and min attributes of an OSVersionType XML element as unparsed strings.
 */
using System.Xml.Serialization;

namespace IxmeRix.Data
{
    [XmlType("OSVersionType")]
    public class OSVersionType
    {
        [XmlAttribute("max")]
        public string max { get; set; }

        [XmlAttribute("min")]
        public string min { get; set; }
    }
}
