/*
 * Serializable description of a configuration table: the table name plus the names of its id, name
 * and value columns, each a string behind a plain get/set property.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.Registration
{
    [DataContract]
    public class ConfigEntity
    {
        private string _IdField;
        private string _NameField;
        private string _ValueField;
        /// <summary>
        /// All four strings start as null, and nothing here checks that they are set or that the
        /// named columns exist.
        /// </summary>
        private string _Table;

        public ConfigEntity()
        {
        }
        [DataMember]
        public string IdField
        {
            get { return _IdField; }
            set { _IdField = value; }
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
        public string Table
        {
            get { return _Table; }
            set { _Table = value; }
        }
    }
}
