/*
 * One manifest entry, made of the entity type that identifies an item, the entity key that names
 * its zip entry, a list of attributes and a version timestamp. The timestamp is held as a
 * DateTimeOffset but is read and written in XML through the string property EntityVerString.
 */
using System;
using System.Xml.Serialization;


namespace Intuit.Application.ProSeries.ZipFileContainerAPI.Objects
{
    [Serializable]
    [XmlTypeAttribute("document")]
    public class Document
    {
        [XmlElement("entityType")]
        public string EntityType;

        [XmlElement("entityKey")]
        public string EntityKey;

        private Attribute[] _Attributes;
        [XmlArray("attributes")]
        public Attribute[] Attributes
        {
            get
            {
                // A null array is replaced by an empty one and kept, so callers such as
                // GetFileContent can call Any without a null check.
                _Attributes = (_Attributes ?? new Attribute[0]);
                return _Attributes;
            }
            set
            {
                _Attributes = value;
            }
        }

        [XmlIgnore]
        public DateTimeOffset EntityVer { get; set; }

        [XmlElement("entityVer")]
        public string EntityVerString
        {
            get
            {
                // Writes seconds with seven fractional digits, followed by the offset in a form
                // such as +02:00.
                return EntityVer.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz");
            }
            set
            {
                DateTimeOffset result = new DateTimeOffset();
                bool parseOk = DateTimeOffset.TryParse(value, out result);
                // Missing or unparseable text falls back to the current time instead of failing
                // deserialization.
                EntityVer = parseOk ? result : DateTimeOffset.Now;
            }
        }

        /// <summary>
        /// XmlSerializer uses this constructor, then overwrites the defaults with the values it
        /// reads.
        /// </summary>
        public Document() : this("", "", null, DateTimeOffset.Now)
        { }

        public Document(string entityType, string entityKey, Attribute[] attributes) : this(entityType, entityKey, attributes, DateTimeOffset.Now)
        { }

        public Document(string entityType, string entityKey, Attribute[] attributes, DateTimeOffset time)
        {
            EntityType = entityType;
            EntityKey = entityKey;
            Attributes = attributes;
            EntityVer = time;
        }
    }
}
