/*
 * Maps an XML LocationType element to two lists for XmlSerializer: LanguageScope strings under
 * LanguageScopes, and RegionScope items under RegionScopes.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace IxmeRix.Data
{
    [XmlType("LocationType")]
    public class LocationType
    {
        [XmlArray("LanguageScopes")]
        [XmlArrayItem("LanguageScope")]
        public List<string> LanguangScopes { get; set; }

        [XmlArray("RegionScopes")]
        [XmlArrayItem("RegionScope")]
        public List<RegionScope> RegionScopes { get; set; }
    }
}
