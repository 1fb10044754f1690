using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace TelriNia.Tests
{
    /// <summary>
    /// Reads an extension's JSON reply as XML: each member an element, each array item an "item".
    /// </summary>
    public static class Json
    {
        public static XElement Parse(string json)
        {
            using (var reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(json), XmlDictionaryReaderQuotas.Max))
            {
                return XElement.Load(reader);
            }
        }
    }
}
