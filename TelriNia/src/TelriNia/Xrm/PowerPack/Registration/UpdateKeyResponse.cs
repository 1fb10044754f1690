/*
 * Holds the JSON reply of a licence key update and reads it back from text with
 * DataContractJsonSerializer; each property is a DataMember, so it maps to a JSON field of the
 * same name: Success, ErrorMessage or LicenseKey.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// The reply held by the update key record: whether the update worked, its error and the new
    /// licence key.
    /// </summary>
    [DataContract]
    public class UpdateKeyResponse
    {
        private bool _Success;
        private string _ErrorMessage;
        private string _LicenseKey;

        [DataMember]
        public bool Success
        {
            get { return _Success; }
            set { _Success = value; }
        }

        [DataMember]
        public string ErrorMessage
        {
            get { return _ErrorMessage; }
            set { _ErrorMessage = value; }
        }

        [DataMember]
        public string LicenseKey
        {
            get { return _LicenseKey; }
            set { _LicenseKey = value; }
        }

        public static UpdateKeyResponse DeserializeJSON(string strJSON)
        {
            // The text goes in as UTF-16 bytes, which the serializer detects on reading. A field
            // absent from the JSON leaves its member at false or null, and malformed JSON throws.
            using (MemoryStream msStream = new MemoryStream(Encoding.Unicode.GetBytes(strJSON)))
            {
                return (UpdateKeyResponse)new DataContractJsonSerializer(typeof(UpdateKeyResponse)).ReadObject(msStream);
            }
        }
    }
}
