/*
 * XML-serializable key/value pair stored under a document's attributes element; the parameterless
 * constructor, which XmlSerializer needs, sets both fields to empty strings.
 */
using System;
using System.Xml.Serialization;


namespace Intuit.Application.ProSeries.ZipFileContainerAPI.Objects
{
    [Serializable]
    [XmlTypeAttribute("attribute")]
    public class Attribute
    {
        [XmlElement("key")]
        public string Key;

        [XmlElement("value")]
        public string Value;


        public Attribute() : this("", "")
        { }

        public Attribute(string key, string val)
        {
            Key = key;
            Value = val;
        }
    }
}
