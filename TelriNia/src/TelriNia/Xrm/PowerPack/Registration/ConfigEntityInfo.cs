using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// Names a configuration record: its table, its name and value columns, and the name that
    /// picks the record out.
    /// </summary>
    [DataContract]
    public class ConfigEntityInfo
    {
        private string _EntityName;
        private string _NameField;
        private string _ValueField;
        private string _NameFieldValue;

        public ConfigEntityInfo()
        {
        }

        [DataMember]
        public string EntityName
        {
            get { return _EntityName; }
            set { _EntityName = value; }
        }

        [DataMember]
        public string NameField
        {
            get { return _NameField; }
            set { _NameField = value; }
        }

        [DataMember]
        public string ValueField
        {
            get { return _ValueField; }
            set { _ValueField = value; }
        }

        [DataMember]
        public string NameFieldValue
        {
            get { return _NameFieldValue; }
            set { _NameFieldValue = value; }
        }
    }
}
