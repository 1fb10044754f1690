/*
 * Serializable record of a plugin: its Guid id, its name, and two lists of Step entries, one for
 * its steps and one for excluded steps, each behind a plain get/set property.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.Registration
{
    [DataContract]
    public class Plugin
    {
        /// <summary>
        /// Stays Guid.Empty until assigned.
        /// </summary>
        private Guid _Id;
        private string _Name;
        /// <summary>
        /// Both lists start as null, and nothing in this class stops one Step from appearing in
        /// both lists or appearing twice.
        /// </summary>
        private List<Step> _Steps;
        private List<Step> _ExcludedSteps;

        public Plugin()
        {
        }

        [DataMember]
        public Guid Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        [DataMember]
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        [DataMember]
        public List<Step> Steps
        {
            get { return _Steps; }
            set { _Steps = value; }
        }

        [DataMember]
        public List<Step> ExcludedSteps
        {
            get { return _ExcludedSteps; }
            set { _ExcludedSteps = value; }
        }
    }
}
