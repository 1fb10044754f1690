/*
 * Data contract for a hash tag exchanged as JSON, plus logical names for the poht_hashtag entity
 * and its columns.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerHashTag.Models
{
    [DataContract]
    public class HashTag
    {
        public const string ENTITY_NAME = "poht_hashtag";
        public const string ALN_ID = "poht_hashtagid";
        public const string ALN_NAME = "poht_name";
        public const string ALN_COLOR = "poht_color";
        public const string ALN_MODIFIEDON = "modifiedon";

        /// <summary>
        /// Nullable, so a request can omit the Id, as autocomplete needs only Name.
        /// </summary>
        [DataMember]
        public Guid? Id { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Color { get; set; }
    }
}
