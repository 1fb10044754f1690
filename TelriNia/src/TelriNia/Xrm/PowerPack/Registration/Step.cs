using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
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
    /// <summary>
    /// Represents the association between a plugin and an entity step in Xrm
    /// </summary>
    [DataContract]
    public class Step
    {
        /// <summary>
        /// Guid.Empty until set, so a step that has not been read back from the system has no
        /// usable identifier.
        /// </summary>
        private Guid _Id;
        private string _Name;
        private string _MessageName;
        private string _EntityLogicalName;
        private bool _IsDiagnosticMode;

        /// <summary>
        /// The serializer does not run this constructor, so field initialisers and code added here
        /// would not apply to deserialized objects.
        /// </summary>
        public Step()
        {
        }
        /// <summary>
        /// step identifier
        /// </summary>
        [DataMember]
        public Guid Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        /// <summary>
        /// name of the step
        /// </summary>
        [DataMember]
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        /// <summary>
        /// name of the Xrm message (Create, Update, etc)
        /// </summary>
        [DataMember]
        public string MessageName
        {
            get { return _MessageName; }
            set { _MessageName = value; }
        }

        /// <summary>
        /// name of the Xrm entity we are listening for
        /// </summary>
        [DataMember]
        public string EntityLogicalName
        {
            get { return _EntityLogicalName; }
            set { _EntityLogicalName = value; }
        }

        /// <summary>
        /// Set per step, apart from Assembly.IsDiagnosticMode. Nothing in these files combines the
        /// two flags.
        /// </summary>
        [DataMember]
        public bool IsDiagnosticMode
        {
            get { return _IsDiagnosticMode; }
            set { _IsDiagnosticMode = value; }
        }
    }
}
