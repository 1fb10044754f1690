/*
 * Manages tags stored as powerpack_powerhashtag records and the links that tie them to other
 * records, each link being a powerpack_entityhashtag record that references both the tagged record
 * and the tag. TagEntity resolves a tag by its Id, or by its name through Retrieve. When the name
 * is unknown it creates the tag with Create, then asks GetEntityTags whether a link already exists
 * so that only one link is written. UnTagEntity deletes the links found by the same GetEntityTags
 * query. The read methods build HashTag objects from the name and color columns, and
 * RetrieveEntityMetadata fetches a reduced set of entity metadata. All methods are static, keep no
 * state, and work only through the IOrganizationService passed in.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;

namespace TelriNia.Xrm.PowerPack.PowerHashTag.Models
{
    /// <summary>
    /// Has no fields, so every call depends only on its arguments, and the service passed in
    /// decides which user the reads and writes run as.
    /// </summary>
    public class HashTagOperation
    {
        /// <summary>
        /// Associates hashTag with entityId. hashTagId needs to be specified or hashTagName (in that case, an attempt will be made to fetch the hashTag by name, if it exists, it uses its id,
        /// otherwise creates the hashtag and uses its id)
        /// </summary>
        /// <param name="hashTag"></param>
        /// <param name="entityId"></param>
        /// <param name="entityLogicalName"></param>
        /// <param name="service"></param>
        /// <exception cref="ArgumentException"></exception>
        public static HashTag TagEntity(HashTag hashTag, Guid entityId, string entityLogicalName, IOrganizationService service)
        {
            // A tag is given by its id or by its name.
            if (hashTag == null || (!hashTag.Id.HasValue && string.IsNullOrWhiteSpace(hashTag.Name)))
            {
                throw new ArgumentException("hashtag", "One of the parameters needs to be specified. Make sure HashTagId is specified or HashTagName is specified");
            }

            if (entityId == Guid.Empty)
            {
                throw new ArgumentException("entityId", "Invalid arguments specified. EntityId must be specified");
            }

            if (string.IsNullOrWhiteSpace(entityLogicalName))
            {
                throw new ArgumentException("entityLogicalName", "Invalid arguments specified. Entity name must be specified");
            }

            // Stays true when the tag already existed or had an Id, and becomes false only after a
            // new tag is created here.
            var tagExisted = true;

            // When only a name is given, the name lookup decides between reusing an existing tag
            // and creating a new one. When an Id is supplied, no lookup runs and the Id is used as
            // given, without checking that the tag exists.
            if (!hashTag.Id.HasValue)
            {
                var existingTag = Retrieve(hashTag.Name, service);
                if (existingTag == null)
                {
                    // Create stores the name, and the color trimmed unless it is blank. The new Id
                    // is written back into the caller's HashTag object, which is also the value
                    // returned.
                    hashTag.Id = Create(hashTag.Name, hashTag.Color, service);
                    tagExisted = false;
                }
                else
                {
                    // The caller's object is replaced, so the returned HashTag carries the stored
                    // Id, name and color, and any Color passed in is ignored for a tag that
                    // already exists.
                    hashTag = GetHashTag(existingTag);
                }
            }

            // True means "no link yet, create one".
            bool createAssociation = true;

            // A tag created just above cannot have links yet, so the lookup is skipped. For an
            // existing tag, a link already present between this record and the tag stops a second
            // one: if the tag is already linked, Count is 1, createAssociation becomes false, and
            // calling again changes nothing.
            if (tagExisted)
            {
                createAssociation = GetEntityTags(entityId, hashTag.Id.Value, true, service).Count == 0;
            }

            if (createAssociation)
            {
                var association = new Entity("powerpack_entityhashtag");
                // The lookup takes the caller's entity type, so links can point at records of
                // different entity types.
                association["powerpack_propertyname"] = new EntityReference(entityLogicalName, entityId);
                association["powerpack_powerhashtag"] = new EntityReference("powerpack_powerhashtag", hashTag.Id.Value);
                service.Create(association);
            }

            return hashTag;
        }

        /// <summary>
        /// Removes the association from entityId of hashTagId
        /// </summary>
        /// <param name="hashTagId"></param>
        /// <param name="entityId"></param>
        /// <param name="service"></param>
        public static void UnTagEntity(Guid? hashTagId, Guid entityId, IOrganizationService service)
        {
            // Rejects both a null and an empty Guid. Unlike TagEntity, there is no lookup by name
            // here.
            if (!hashTagId.HasValue || hashTagId == Guid.Empty)
            {
                throw new ArgumentException("hashtag", "One of the parameters needs to be specified. Make sure HashTagId is specified or HasHashTagName is specified");
            }

            if (entityId == Guid.Empty)
            {
                throw new ArgumentException("entityId", "Invalid arguments specified. EntityId must be specified");
            }


            // addOperator true keeps the record-id condition, so only this record's link to the
            // tag is returned and deleted below.
            var list = GetEntityTags(entityId, hashTagId.Value, true, service);
            // Each returned link is deleted, so duplicate links are removed as well, and an empty
            // list makes the call do nothing.
            foreach (var rel in list)
            {
                service.Delete("powerpack_entityhashtag", rel.Id);
            }
        }

        /// <summary>
        /// Returns the HashTags associated to an entity
        /// </summary>
        /// <param name="entityId"></param>
        /// <param name="service"></param>
        /// <returns></returns>
        public static List<HashTag> RetrieveEntityTags(Guid entityId, string entityLogicalName, string entityIdName, IOrganizationService service)
        {
            var list = new List<HashTag>();

            // Starts from the tag table and joins through the link records to the tagged record,
            // filtered on that record's id column named by entityIdName. With distinct set, a tag
            // linked twice appears once, and results are ordered by name. The names are
            // XML-escaped so that a quote or angle bracket cannot break the query markup.
            var fetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
              <entity name='powerpack_powerhashtag'>
                <attribute name='powerpack_name' />
                <attribute name='powerpack_color' />
                <attribute name='powerpack_powerhashtagid' />
                <order attribute='powerpack_name' descending='false' />
                <link-entity name='powerpack_entityhashtag' from='powerpack_powerhashtag' to='powerpack_powerhashtagid' alias='entityHashTagRelation'>
                  <link-entity name='{0}' from='{1}' to='powerpack_propertyname' alias='property'>
	                <filter>
	                  <condition alias='property' attribute='{2}' operator='eq' uitype='{0}' value='{3}' />
	                </filter>
                   </link-entity>
                </link-entity>
              </entity>
            </fetch>", SecurityElement.Escape(entityLogicalName), SecurityElement.Escape(entityIdName), SecurityElement.Escape(entityIdName), entityId);

            // A tag with no color gets a null Color, because GetAttributeValue returns the default
            // value for a missing attribute.
            foreach (var item in service.RetrieveMultiple(new FetchExpression(fetchXml)).Entities)
            {
                list.Add(new HashTag()
                {
                    Id = item.Id,
                    Name = item.GetAttributeValue<string>("powerpack_name"),
                    Color = item.GetAttributeValue<string>("powerpack_color")
                });
            }

            return list;
        }

        /// <summary>
        /// Returns the HasTags that match the specified pattern. Returns a maximum of 10 items ordered asc
        /// </summary>
        /// <param name="beginsWith"></param>
        /// <param name="service"></param>
        /// <returns></returns>
        public static List<HashTag> RetrieveTagsBeginsWith(string beginsWith,
            IOrganizationService service)
        {
            var list = new List<HashTag>();

            // Null or whitespace input returns an empty list without any service call.
            if (!string.IsNullOrWhiteSpace(beginsWith))
            {
                // Matches names that start with beginsWith, and with ascending order and TopCount
                // 10 returns the first ten, so "pro" gives "product" before "project". NoLock asks
                // the platform to read without taking shared locks.
                var query = new QueryExpression()
                {
                    EntityName = "powerpack_powerhashtag",
                    ColumnSet = new ColumnSet("powerpack_name", "powerpack_color"),
                    Criteria = new FilterExpression()
                    {
                        FilterOperator = LogicalOperator.And,
                        Conditions =
                        {
                            new ConditionExpression("powerpack_name", ConditionOperator.BeginsWith, beginsWith)
                        }
                    },
                    Orders = { new OrderExpression("powerpack_name", OrderType.Ascending), new OrderExpression("powerpack_name", OrderType.Descending) },
                    TopCount = 10,
                    NoLock = true
                };

                foreach (var item in service.RetrieveMultiple(query).Entities)
                {
                    list.Add(new HashTag()
                    {
                        Id = item.Id,
                        Name = item.GetAttributeValue<string>("powerpack_name"),
                        Color = item.GetAttributeValue<string>("powerpack_color")
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Creates a hashTag
        /// </summary>
        /// <param name="hashTag"></param>
        /// <param name="color"></param>
        /// <param name="service"></param>
        /// <returns></returns>
        public static Guid Create(string hashTag, string color, IOrganizationService service)
        {
            // Only null or whitespace names are rejected. The name is stored untrimmed, and no
            // check for an existing tag of that name runs here, so TagEntity calls Retrieve first.
            if (string.IsNullOrWhiteSpace(hashTag))
            {
                throw new ArgumentException("hashtag", "One of the parameters needs to be specified. Make sure HashTagId is specified or HashTagName is specified");
            }

            var entity = new Entity("powerpack_powerhashtag");
            entity["powerpack_name"] = hashTag;

            if (!string.IsNullOrWhiteSpace(color))
            {
                entity["powerpack_color"] = color.Trim();
            }

            return service.Create(entity);
        }


        /// <summary>
        /// Retrieves the hashtag of a given name
        /// </summary>
        /// <param name="hashTag"></param>
        /// <param name="service"></param>
        /// <returns></returns>
        public static Entity Retrieve(string hashTag, IOrganizationService service)
        {
            if (string.IsNullOrWhiteSpace(hashTag))
            {
                throw new ArgumentException("hashtag", "One of the parameters needs to be specified. Make sure HashTagId is specified or HashTagName is specified");
            }

            // Exact match on the name. TopCount 1 returns a single record even if several share
            // the name, and null means no tag has that name.
            var query = new QueryExpression()
            {
                EntityName = "powerpack_powerhashtag",
                ColumnSet = new ColumnSet("powerpack_name", "powerpack_color"),
                Criteria = new FilterExpression()
                {
                    FilterOperator = LogicalOperator.And,
                    Conditions =
                        {
                            new ConditionExpression("powerpack_name", ConditionOperator.Equal, hashTag)
                        }
                },
                Orders = { new OrderExpression("powerpack_name", OrderType.Descending) },
                TopCount = 1,
                NoLock = true
            };

            var result = service.RetrieveMultiple(query);

            return (result.Entities.Count == 0) ? null : result.Entities[0];
        }

        /// <summary>
        /// "Private method that returns the array of EntityPropertyHashTag associated with a hashTagId and an entity id.
        /// </summary>
        /// <param name="propertyId"></param>
        /// <param name="hashTagId"></param>
        /// <param name="addOperator"></param>
        /// <param name="service"></param>
        /// <returns></returns>
        private static DataCollection<Entity> GetEntityTags(Guid propertyId, Guid hashTagId, bool addOperator, IOrganizationService service)
        {
            // With addOperator false, the record filter is left out and every link to the tag is
            // returned; both callers here pass true. The condition is itself a format string:
            // propertyId is formatted into it first, and the result fills {0} of the outer query.
            string condition = (!addOperator ? string.Empty : @"<condition attribute='powerpack_propertyname' operator='eq' uitype='powerpack_property' value='{0}' />");

            var fetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='true'>
                                              <entity name='powerpack_entityhashtag'>
                                                <attribute name='powerpack_propertyname'/>
                                                <attribute name='powerpack_entityhashtagid'/>
                                                  <attribute name='powerpack_powerhashtag' />
                                                    <attribute name='powerpack_entityhashtagid' />
                                                <filter type='and'>
                              {0}
                                                  <condition attribute='powerpack_powerhashtag' operator='eq' uitype='powerpack_powerhashtag' value='{1}' />
                                                </filter>
                                              </entity>
                                            </fetch>", string.Format(condition, propertyId), hashTagId);
            var result = service.RetrieveMultiple(new FetchExpression(fetchXml));

            return result.Entities;
        }

        /// <summary>
        /// Returns null for a null entity. TagEntity uses it to turn the row from Retrieve into a
        /// HashTag.
        /// </summary>
        private static HashTag GetHashTag(Entity hashTag)
        {
            if (hashTag == null) return null;

            return new HashTag
            {
                Id = hashTag.Id,
                Name = hashTag.GetAttributeValue<string>("powerpack_name"),
                Color = hashTag.GetAttributeValue<string>("powerpack_color")
            };
        }


        /// <summary>
        /// Retrieves the entity metadata of the entity.
        /// </summary>
        /// <param name="entityLogicalName">Entity Name</param>
        /// <param name="adminService">Cached CRM_Service</param>
        public static EntityMetadata RetrieveEntityMetadata(string entityLogicalName, IOrganizationService adminService)
        {
            EntityMetadata retrievedEntityMetadata = null;

            MetadataFilterExpression entityFilter = new MetadataFilterExpression(LogicalOperator.And);
            entityFilter.Conditions.Add(new MetadataConditionExpression("LogicalName", MetadataConditionOperator.Equals, entityLogicalName));
            // With AllProperties set to false, the response holds only the property names added
            // below.
            MetadataPropertiesExpression entityProperties = new MetadataPropertiesExpression()
            {
                AllProperties = false,
            };
            // Only these properties are requested, IsConnectionsEnabled and PrimaryIdAttribute for
            // HashTagExtension.TagsRetrieve; other properties of the returned metadata stay unset.
            entityProperties.PropertyNames.AddRange(new string[] { "LogicalName", "ObjectTypeCode", "IsConnectionsEnabled", "PrimaryIdAttribute" });

            EntityQueryExpression entityQueryExpression = new EntityQueryExpression()
            {
                Criteria = entityFilter,
                Properties = entityProperties
            };

            RetrieveMetadataChangesRequest retrieveMetadataChangesRequest = new RetrieveMetadataChangesRequest()
            {
                Query = entityQueryExpression
            };

            // The "as" cast gives null for a response of another type; that case and a null
            // EntityMetadata both make the method return null instead of throwing.
            RetrieveMetadataChangesResponse retrieveMetadataChangesResponse = adminService.Execute(retrieveMetadataChangesRequest) as RetrieveMetadataChangesResponse;

            if (retrieveMetadataChangesResponse != null && retrieveMetadataChangesResponse.EntityMetadata != null)
            {
                // Logical names identify one entity, so FirstOrDefault gives that entity, or null
                // when the name matches nothing.
                retrievedEntityMetadata = retrieveMetadataChangesResponse.EntityMetadata.FirstOrDefault();
            }
            return retrievedEntityMetadata;

        }

    }
}
