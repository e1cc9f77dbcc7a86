/// Stand-in for the Dynamics CRM server: an in-memory organisation service that keeps
/// records by logical name and id, answers the queries and the BackgroundSendEmail message
/// that the project sends, and runs the plug-ins registered for an entity before each write.
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Globalization;
using System.Linq;

namespace Stubs
{
    public class InMemoryOrganizationService : IOrganizationService, IOrganizationServiceFactory
    {
        #region Plug-in Pipeline
        /// <summary>
        /// Runs the plug-in before each Create and Update of that entity (pre-operation)
        /// </summary>
        public void RegisterPlugin(string entityName, IPlugin plugin)
        {
            plugins.Add(Tuple.Create(entityName, plugin));
        }

        private void RunPlugins(string messageName, Entity target)
        {
            foreach (IPlugin plugin in plugins.Where(p => p.Item1 == target.LogicalName).Select(p => p.Item2))
            {
                RemoteExecutionContext context = new RemoteExecutionContext { MessageName = messageName, PrimaryEntityName = target.LogicalName, UserId = Guid.Empty, Stage = 20 };
                context.InputParameters["Target"] = target;
                ServiceContainer services = new ServiceContainer();
                services.AddService(typeof(IPluginExecutionContext), context);
                services.AddService(typeof(ITracingService), new ConsoleTracingService());
                services.AddService(typeof(IOrganizationServiceFactory), this);
                plugin.Execute(services);
            }
        }

        private class ConsoleTracingService : ITracingService
        {
            public void Trace(string format, params object[] args)
            {
                Console.WriteLine(format, args);
            }
        }
        #endregion

        #region IOrganizationService
        /// <summary>
        /// The userId is ignored and the same store returned, so every caller acts as one service,
        /// unlike CRM, which runs the calls under the given user.
        /// </summary>
        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return this;
        }

        public Guid Create(Entity entity)
        {
            Entity record = Copy(entity, null);
            record.Id = Guid.Empty == entity.Id ? Guid.NewGuid() : entity.Id;
            RunPlugins("Create", record);
            if (!record.Contains("modifiedon"))
            {
                record["modifiedon"] = DateTime.UtcNow;
            }
            Table(record.LogicalName)[record.Id] = record;
            return record.Id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            // An unknown id throws KeyNotFoundException from the dictionary here, where CRM
            // returns a service fault.
            return Copy(Table(entityName)[id], columnSet);
        }

        public void Update(Entity entity)
        {
            Entity record = Table(entity.LogicalName)[entity.Id];
            Entity target = Copy(entity, null);
            RunPlugins("Update", target);
            foreach (KeyValuePair<string, object> attribute in target.Attributes)
            {
                record[attribute.Key] = attribute.Value;
            }
            record["modifiedon"] = DateTime.UtcNow;
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            QueryExpression expression = (QueryExpression)query;
            return new EntityCollection(Find(expression).Select(r => Copy(r, expression.ColumnSet)).ToList());
        }

        /// <summary>
        /// BackgroundSendEmail: hands out the matching emails and marks them as sending
        /// </summary>
        public OrganizationResponse Execute(OrganizationRequest request)
        {
            BackgroundSendEmailRequest sendRequest = request as BackgroundSendEmailRequest;
            // Only BackgroundSendEmail is answered here, while CRM's Execute accepts the other SDK
            // messages too.
            if (null == sendRequest)
            {
                throw new NotSupportedException(request.RequestName);
            }
            QueryExpression query = (QueryExpression)sendRequest.Query;
            List<Entity> emails = Find(query).ToList();
            foreach (Entity email in emails)
            {
                email["statuscode"] = new OptionSetValue(7);
                email["deliveryattempts"] = email.GetAttributeValue<int>("deliveryattempts") + 1;
                email["modifiedon"] = DateTime.UtcNow;
            }
            BackgroundSendEmailResponse response = new BackgroundSendEmailResponse();
            response.Results["EntityCollection"] = new EntityCollection(emails.Select(e => Copy(e, query.ColumnSet)).ToList());
            response.Results["HasAttachments"] = emails.Select(e => Table("activitymimeattachment").Values
                .Any(a => a.GetAttributeValue<EntityReference>("objectid")?.Id == e.Id)).ToArray();
            return response;
        }

        /// <summary>
        /// Delete, Associate and Disassociate always throw in this stub, while CRM carries them
        /// out.
        /// </summary>
        public void Delete(string entityName, Guid id) { throw new NotSupportedException(); }
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }
        #endregion

        #region Private Methods
        private Dictionary<Guid, Entity> Table(string entityName)
        {
            if (!tables.ContainsKey(entityName))
            {
                tables[entityName] = new Dictionary<Guid, Entity>();
            }
            return tables[entityName];
        }

        /// <summary>
        /// The records matching the AND of the query's conditions, at most PageInfo.Count
        /// </summary>
        private IEnumerable<Entity> Find(QueryExpression query)
        {
            // Only an AND of top-level conditions is read: the filter operator, nested filters,
            // link entities and orders are ignored, and Count just takes the first records with no
            // paging by page number, unlike CRM.
            IEnumerable<Entity> found = Table(query.EntityName).Values
                .Where(r => query.Criteria.Conditions.All(c => Matches(r, c)));
            return query.PageInfo.Count > 0 ? found.Take(query.PageInfo.Count) : found;
        }

        private static bool Matches(Entity record, ConditionExpression condition)
        {
            if (!record.Contains(condition.AttributeName))
            {
                return false;
            }
            object value = Comparable(record[condition.AttributeName]);
            object wanted = Comparable(condition.Values[0]);
            if (value is DateTime && wanted is string)
            {
                wanted = DateTime.ParseExact((string)wanted, "u", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            }
            switch (condition.Operator)
            {
                case ConditionOperator.Equal: return Equals(value, wanted);
                case ConditionOperator.GreaterThan: return Comparer<object>.Default.Compare(value, wanted) > 0;
                case ConditionOperator.LessThan: return Comparer<object>.Default.Compare(value, wanted) < 0;
                // Operators other than these three throw here, though CRM supports them.
                default: throw new NotSupportedException(condition.Operator.ToString());
            }
        }

        private static object Comparable(object value)
        {
            if (value is OptionSetValue)
            {
                return ((OptionSetValue)value).Value;
            }
            return value is EntityReference ? ((EntityReference)value).Id : value;
        }

        private static Entity Copy(Entity entity, ColumnSet columnSet)
        {
            Entity copy = new Entity(entity.LogicalName, entity.Id);
            foreach (KeyValuePair<string, object> attribute in entity.Attributes)
            {
                if (null == columnSet || columnSet.AllColumns || columnSet.Columns.Contains(attribute.Key))
                {
                    copy[attribute.Key] = attribute.Value;
                }
            }
            return copy;
        }
        #endregion

        #region Member Variables
        private Dictionary<string, Dictionary<Guid, Entity>> tables = new Dictionary<string, Dictionary<Guid, Entity>>();
        private List<Tuple<string, IPlugin>> plugins = new List<Tuple<string, IPlugin>>();
        #endregion
    }
}
