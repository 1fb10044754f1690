/*
 * Names an organization, by id and unique name, together with a feature code as one data contract;
 * each property is a DataMember, so serializing writes fields OrgId, UniqueOrgName and
 * FeatureCode.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.RegistrationService
{
    /// <summary>
    /// The organization and feature that an encrypted user count is made for.
    /// </summary>
    [DataContract]
    public class OrgFeatureInfo
    {
        private Guid _OrgId;
        private string _UniqueOrgName;
        private string _FeatureCode;

        /// <summary>
        /// A Guid, so when never set it holds Guid.Empty and is still written.
        /// </summary>
        [DataMember]
        public Guid OrgId
        {
            get { return _OrgId; }
            set { _OrgId = value; }
        }

        [DataMember]
        public string UniqueOrgName
        {
            get { return _UniqueOrgName; }
            set { _UniqueOrgName = value; }
        }

        [DataMember]
        public string FeatureCode
        {
            get { return _FeatureCode; }
            set { _FeatureCode = value; }
        }
    }
}
