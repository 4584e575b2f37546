/*
 * Reads the max and min attributes of a SHAREitVersionType XML element and keeps them as unparsed
 * strings.
 */
using System.Xml.Serialization;

namespace IxmeRix.Data
{
    [XmlType("SHAREitVersionType")]
    public class SHAREitVersionType
    {
        [XmlAttribute("max")]
        public string max { get; set; }

        [XmlAttribute("min")]
        public string min { get; set; }
    }
}
