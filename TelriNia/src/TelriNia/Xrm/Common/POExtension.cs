using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Microsoft.Xrm.Sdk;

namespace TelriNia.Xrm.Common
{
    /// <summary>
    /// Base of the extensions that a web resource runs through the custom action. Marked as a data
    /// contract so the extensions deriving from it can be data contracts too.
    /// </summary>
    [DataContract]
    public abstract class POExtension
    {
        /// <summary>
        /// Runs the extension and returns the JSON reply for the calling web resource.
        /// </summary>
        public abstract string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc);

        /// <summary>
        /// Returns a JSON representation of the object, serialized as its own type
        /// </summary>
        /// <returns>the JSON representation of the object</returns>
        public string ToJSONString()
        {
            using (MemoryStream msStream = new MemoryStream())
            {
                DataContractJsonSerializer dcjs = new DataContractJsonSerializer(this.GetType());
                dcjs.WriteObject(msStream, this);
                msStream.Position = 0;

                using (StreamReader sr = new StreamReader(msStream))
                {
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
