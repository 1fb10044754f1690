/*
 * Data-contract record of an assembly: its name, its Plugin entries and a diagnostic-mode flag.
 * Each value sits in a private field behind a plain get/set property marked DataMember, so a
 * DataContract serializer can read and write all three.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Security.Cryptography;
using System.Net.Security;
using System.Security.Permissions;
using System.Security.Policy;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Crm.Sdk.Messages;

namespace TelriNia.Xrm.PowerPack.Registration
{
    [DataContract]
    public class Assembly
    {
        private string _Name;
        /// <summary>
        /// Nothing in this class creates this list, so Plugins stays null until a caller or
        /// deserializer assigns one; code that walks it must check for null first.
        /// </summary>
        private List<Plugin> _Plugins;
        private bool _IsDiagnosticMode;

        /// <summary>
        /// Leaves every field at its default: null name and list, and a false flag.
        /// </summary>
        public Assembly()
        {
        }

        [DataMember]
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        [DataMember]
        public List<Plugin> Plugins
        {
            get { return _Plugins; }
            set { _Plugins = value; }
        }

        [DataMember]
        public bool IsDiagnosticMode
        {
            get { return _IsDiagnosticMode; }
            set { _IsDiagnosticMode = value; }
        }
    }
}
