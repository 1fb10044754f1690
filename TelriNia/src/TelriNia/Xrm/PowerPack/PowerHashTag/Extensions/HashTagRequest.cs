using TelriNia.Xrm.PowerPack.PowerHashTag.Models;
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerHashTag.Extensions
{
    /// <summary>
    /// The input contract for tagging one record: the target record's id and logical name, plus the
    /// hashtag to apply.
    /// </summary>
    [DataContract()]
    public class HashTagRequest
    {
        /// <summary>
        /// The Guid of the entity that this HashTag will be associated with.
        /// </summary>
        [DataMember()]
        public Guid EntityId { get; set; }

        /// <summary>
        /// The Logical name of the entity that this HashTag will be associated with.
        /// </summary>
        [DataMember()]
        public string EntityName { get; set; }

        /// <summary>
        /// The HashTag being applied to the provided entity.
        /// </summary>
        [DataMember()]
        public HashTag HashTag { get; set; }
    }
}
