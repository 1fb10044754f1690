// Stand-in for the CRM host: an in-memory organization. It keeps its records by logical name and
// id and answers the calls that the plug-ins make as the server does, from those records. Its
// settings and entity metadata are set by whoever builds it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Organization;
using Microsoft.Xrm.Sdk.Query;

namespace CrmHost
{
    public class InMemoryOrganizationService : IOrganizationService
    {
        private static readonly Dictionary<string, ConditionOperator> FetchOperators = new Dictionary<string, ConditionOperator>()
        {
            { "eq", ConditionOperator.Equal },
            { "ne", ConditionOperator.NotEqual }
        };

        private static readonly IComparer<object> ValueComparer = Comparer<object>.Create((left, right) =>
        {
            left = Normalize(left);
            right = Normalize(right);
            if (left is string && right is string)
            {
                return string.Compare((string)left, (string)right, StringComparison.OrdinalIgnoreCase);
            }
            return System.Collections.Comparer.DefaultInvariant.Compare(left, right);
        });

        private readonly Dictionary<string, Dictionary<Guid, Entity>> _records = new Dictionary<string, Dictionary<Guid, Entity>>();
        private readonly List<EntityMetadata> _metadata = new List<EntityMetadata>();
        private DateTime _lastCreatedOn = DateTime.MinValue;

        public Guid OrganizationId { get; set; }
        public string UniqueName { get; set; }
        public string OrganizationVersion { get; set; }
        public string WebApplicationUrl { get; set; }

        /// <summary>
        /// Registers an entity's metadata with the organization. ObjectTypeCode and
        /// PrimaryIdAttribute have no public setter, since the server fills them.
        /// </summary>
        public void RegisterEntity(string logicalName, int objectTypeCode, string primaryIdAttribute, bool isConnectionsEnabled)
        {
            var metadata = new EntityMetadata() { LogicalName = logicalName, IsConnectionsEnabled = new BooleanManagedProperty(isConnectionsEnabled) };
            typeof(EntityMetadata).GetProperty("ObjectTypeCode").GetSetMethod(true).Invoke(metadata, new object[] { (int?)objectTypeCode });
            typeof(EntityMetadata).GetProperty("PrimaryIdAttribute").GetSetMethod(true).Invoke(metadata, new object[] { primaryIdAttribute });
            _metadata.Add(metadata);
        }

        public Guid Create(Entity entity)
        {
            var record = new Entity(entity.LogicalName, entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id);
            // Every attribute is stored as given, with no check against the entity's metadata,
            // whereas the server rejects an attribute the entity does not define.
            foreach (var attribute in entity.Attributes)
            {
                record[attribute.Key] = attribute.Value;
            }
            record[record.LogicalName + "id"] = record.Id;
            // createdon rises with each create, so ordering by it follows the order of creation.
            var now = DateTime.UtcNow;
            _lastCreatedOn = now > _lastCreatedOn ? now : _lastCreatedOn.AddTicks(1);
            record["createdon"] = _lastCreatedOn;
            record["modifiedon"] = _lastCreatedOn;
            Table(record.LogicalName)[record.Id] = record;
            return record.Id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Project(Find(entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            var record = Find(entity.LogicalName, entity.Id);
            foreach (var attribute in entity.Attributes)
            {
                record[attribute.Key] = attribute.Value;
            }
            record["modifiedon"] = DateTime.UtcNow;
        }

        public void Delete(string entityName, Guid id)
        {
            Find(entityName, id);
            // Only this record is removed; the server would also apply each relationship's cascade
            // settings to related records.
            Table(entityName).Remove(id);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            var queryExpression = query as QueryExpression;
            if (queryExpression != null)
            {
                // LinkEntities, Distinct and PageInfo of the query are not read here, so the rows
                // come from the one table, unjoined and unpaged, while the server joins them and
                // returns at most one page with MoreRecords.
                var rows = Table(queryExpression.EntityName).Values.Where(record => Matches(record, queryExpression.Criteria));
                rows = Sort(rows, queryExpression.Orders.Select(order => new KeyValuePair<string, bool>(order.AttributeName, order.OrderType == OrderType.Descending)));
                if (queryExpression.TopCount.HasValue)
                {
                    rows = rows.Take(queryExpression.TopCount.Value);
                }
                return ToCollection(queryExpression.EntityName, rows, queryExpression.ColumnSet);
            }
            var fetchExpression = query as FetchExpression;
            if (fetchExpression != null)
            {
                return RetrieveFetch(XElement.Parse(fetchExpression.Query));
            }
            // QueryByAttribute and any other query type throw here, while the server runs them.
            throw new NotSupportedException("The stand-in organization does not run " + query.GetType().Name);
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            var metadataRequest = request as RetrieveMetadataChangesRequest;
            if (metadataRequest != null)
            {
                return RetrieveMetadataChanges(metadataRequest.Query);
            }
            if (request is RetrieveCurrentOrganizationRequest)
            {
                var detail = new OrganizationDetail() { OrganizationId = OrganizationId, UniqueName = UniqueName, OrganizationVersion = OrganizationVersion, Endpoints = new EndpointCollection() };
                detail.Endpoints[EndpointType.WebApplication] = WebApplicationUrl;
                var response = new RetrieveCurrentOrganizationResponse();
                response.Results["Detail"] = detail;
                return response;
            }
            if (request is RetrieveOrganizationResourcesRequest)
            {
                var response = new RetrieveOrganizationResourcesResponse();
                response.Results["OrganizationResources"] = new OrganizationResources()
                {
                    CurrentNumberOfActiveUsers = Table("systemuser").Values.Count(user => user.GetAttributeValue<bool?>("isdisabled") != true)
                };
                return response;
            }
            throw new NotSupportedException("The stand-in organization does not run " + request.RequestName);
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            // Associate and Disassociate throw in this stub, whereas the server links or unlinks
            // the records through the relationship.
            throw new NotSupportedException("The stand-in organization does not run Associate");
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("The stand-in organization does not run Disassociate");
        }

        private Dictionary<Guid, Entity> Table(string entityName)
        {
            Dictionary<Guid, Entity> table;
            if (!_records.TryGetValue(entityName, out table))
            {
                table = new Dictionary<Guid, Entity>();
                _records[entityName] = table;
            }
            return table;
        }

        private Entity Find(string entityName, Guid id)
        {
            Entity record;
            if (Table(entityName).TryGetValue(id, out record))
            {
                return record;
            }
            var message = string.Format("{0} With Id = {1} Does Not Exist", entityName, id);
            throw new FaultException<OrganizationServiceFault>(new OrganizationServiceFault() { Message = message }, new FaultReason(message));
        }

        /// <summary>
        /// A copy of the record holding only the asked columns that have values.
        /// </summary>
        private static Entity Project(Entity record, ColumnSet columnSet)
        {
            var copy = new Entity(record.LogicalName, record.Id);
            foreach (var attribute in record.Attributes)
            {
                if (attribute.Value != null && (columnSet.AllColumns || columnSet.Columns.Contains(attribute.Key)))
                {
                    copy[attribute.Key] = attribute.Value;
                }
            }
            return copy;
        }

        private static EntityCollection ToCollection(string entityName, IEnumerable<Entity> rows, ColumnSet columnSet)
        {
            return new EntityCollection(rows.Select(record => Project(record, columnSet)).ToList()) { EntityName = entityName };
        }

        /// <summary>
        /// Orders the rows by each attribute in turn, the first order first; the value says whether
        /// that order is descending.
        /// </summary>
        private static IEnumerable<Entity> Sort(IEnumerable<Entity> rows, IEnumerable<KeyValuePair<string, bool>> orders)
        {
            IOrderedEnumerable<Entity> sorted = null;
            foreach (var order in orders)
            {
                Func<Entity, object> key = record => GetValue(record, order.Key);
                if (sorted == null)
                {
                    sorted = order.Value ? rows.OrderByDescending(key, ValueComparer) : rows.OrderBy(key, ValueComparer);
                }
                else
                {
                    sorted = order.Value ? sorted.ThenByDescending(key, ValueComparer) : sorted.ThenBy(key, ValueComparer);
                }
            }
            return sorted ?? rows;
        }

        /// <summary>
        /// The "(logical name)id" attribute is the record's own id.
        /// </summary>
        private static object GetValue(Entity record, string attributeName)
        {
            if (attributeName == record.LogicalName + "id")
            {
                return record.Id;
            }
            return record.Contains(attributeName) ? record[attributeName] : null;
        }

        private static object Normalize(object value)
        {
            var reference = value as EntityReference;
            if (reference != null)
            {
                return reference.Id;
            }
            var option = value as OptionSetValue;
            return option != null ? option.Value : value;
        }

        /// <summary>
        /// A reference or a Guid counts by its id, and fetch XML gives every value as text, so
        /// values are compared as text without regard to case.
        /// </summary>
        private static bool AreEqual(object left, object right)
        {
            left = Normalize(left);
            right = Normalize(right);
            if (left == null || right == null)
            {
                return left == null && right == null;
            }
            return string.Equals(Convert.ToString(left, CultureInfo.InvariantCulture), Convert.ToString(right, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }

        private static bool Matches(Entity record, FilterExpression filter)
        {
            var results = filter.Conditions.Select(condition => Matches(record, condition))
                .Concat(filter.Filters.Select(child => Matches(record, child))).ToList();
            if (results.Count == 0)
            {
                return true;
            }
            return filter.FilterOperator == LogicalOperator.Or ? results.Any(result => result) : results.All(result => result);
        }

        private static bool Matches(Entity record, ConditionExpression condition)
        {
            var value = GetValue(record, condition.AttributeName);
            switch (condition.Operator)
            {
                case ConditionOperator.Equal:
                    return AreEqual(value, condition.Values[0]);
                case ConditionOperator.NotEqual:
                    return value != null && !AreEqual(value, condition.Values[0]);
                case ConditionOperator.BeginsWith:
                    var text = value as string;
                    return text != null && text.StartsWith((string)condition.Values[0], StringComparison.OrdinalIgnoreCase);
                default:
                    // Only Equal, NotEqual and BeginsWith run here; the server also takes the
                    // other operators, such as In, Null or GreaterThan.
                    throw new NotSupportedException("The stand-in organization does not run the operator " + condition.Operator);
            }
        }

        private static FilterExpression ToFilter(XElement filter)
        {
            var result = new FilterExpression((string)filter.Attribute("type") == "or" ? LogicalOperator.Or : LogicalOperator.And);
            foreach (var condition in filter.Elements("condition"))
            {
                // Only eq and ne are mapped, so any other fetch operator ends in a
                // KeyNotFoundException from the dictionary, where the server would run it.
                result.AddCondition((string)condition.Attribute("attribute"), FetchOperators[(string)condition.Attribute("operator")], (string)condition.Attribute("value"));
            }
            foreach (var child in filter.Elements("filter"))
            {
                result.AddFilter(ToFilter(child));
            }
            return result;
        }

        private EntityCollection RetrieveFetch(XElement fetch)
        {
            var entity = fetch.Element("entity");
            var entityName = (string)entity.Attribute("name");
            var distinct = (string)fetch.Attribute("distinct") == "true";
            var rows = new List<Entity>();
            foreach (var record in Table(entityName).Values)
            {
                // Without distinct, a record comes back once for each way it joins.
                var joins = CountJoins(record, entity);
                rows.AddRange(Enumerable.Repeat(record, distinct ? Math.Min(joins, 1) : joins));
            }
            var orders = entity.Elements("order").Select(order => new KeyValuePair<string, bool>((string)order.Attribute("attribute"), (string)order.Attribute("descending") == "true"));
            // An all-attributes element is not read, so such a fetch returns records with no
            // columns where the server returns every column; attributes of link-entities are not
            // returned either, while the server gives them as aliased values.
            var columnSet = new ColumnSet(entity.Elements("attribute").Select(attribute => (string)attribute.Attribute("name")).ToArray());
            return ToCollection(entityName, Sort(rows, orders), columnSet);
        }

        /// <summary>
        /// How many ways the record meets the element's filters and joins its link-entities, each an
        /// inner join on from (the linked entity's attribute) and to (the parent's attribute).
        /// </summary>
        private int CountJoins(Entity record, XElement element)
        {
            if (!element.Elements("filter").All(filter => Matches(record, ToFilter(filter))))
            {
                return 0;
            }
            var count = 1;
            foreach (var link in element.Elements("link-entity"))
            {
                var parentValue = GetValue(record, (string)link.Attribute("to"));
                var from = (string)link.Attribute("from");
                // Each link-entity counts as an inner join even with link-type outer, which the
                // server answers as a left outer join that keeps parent rows with no match.
                count *= parentValue == null ? 0 : Table((string)link.Attribute("name")).Values
                    .Where(linked => AreEqual(GetValue(linked, from), parentValue))
                    .Sum(linked => CountJoins(linked, link));
            }
            return count;
        }

        private RetrieveMetadataChangesResponse RetrieveMetadataChanges(EntityQueryExpression query)
        {
            var result = new EntityMetadataCollection();
            foreach (var metadata in _metadata.Where(metadata => Matches(metadata, query.Criteria)))
            {
                // Only the asked properties are set; the rest stay unset, as the server leaves them.
                var copy = new EntityMetadata();
                foreach (var property in typeof(EntityMetadata).GetProperties())
                {
                    var setter = property.GetSetMethod(true);
                    if (setter != null && property.GetIndexParameters().Length == 0
                        && (query.Properties == null || query.Properties.AllProperties || query.Properties.PropertyNames.Contains(property.Name)))
                    {
                        setter.Invoke(copy, new object[] { property.GetValue(metadata) });
                    }
                }
                result.Add(copy);
            }
            var response = new RetrieveMetadataChangesResponse();
            response.Results["EntityMetadata"] = result;
            return response;
        }

        private static bool Matches(EntityMetadata metadata, MetadataFilterExpression criteria)
        {
            if (criteria == null)
            {
                return true;
            }
            var results = criteria.Conditions.Select(condition =>
            {
                if (condition.ConditionOperator != MetadataConditionOperator.Equals)
                {
                    throw new NotSupportedException("The stand-in organization does not run the metadata operator " + condition.ConditionOperator);
                }
                return AreEqual(typeof(EntityMetadata).GetProperty(condition.PropertyName).GetValue(metadata), condition.Value);
            }).ToList();
            return criteria.FilterOperator == LogicalOperator.Or ? results.Any(result => result) : results.All(result => result);
        }
    }
}
