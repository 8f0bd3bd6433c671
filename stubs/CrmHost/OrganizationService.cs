// Stand-in for the Dynamics 365 server: an in-memory organization service over the run's records.
// It also hands itself out as the organization service factory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CrmHost
{
    public class OrganizationService : IOrganizationService, IOrganizationServiceFactory
    {
        public readonly List<Entity> Records = new List<Entity>();

        public TextWriter Log = TextWriter.Null;

        /// <summary>
        /// The user id is ignored and every caller gets this same service, whereas the platform's
        /// factory returns a service acting as the given user, or as the system user for null.
        /// </summary>
        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return this;
        }

        public Guid Create(Entity entity)
        {
            // A reused Id adds a second record here instead of raising a fault as Dynamics does,
            // and no system columns such as createdon or ownerid are set.
            var record = new Entity(entity.LogicalName) { Id = entity.Id != Guid.Empty ? entity.Id : Guid.NewGuid() };
            foreach (var attribute in entity.Attributes)
            {
                record[attribute.Key] = attribute.Value;
            }
            record[entity.LogicalName + "id"] = record.Id;
            Records.Add(record);
            Log.WriteLine("create {0} {1}: {2}", record.LogicalName, record.Id, Show(record.Attributes));
            return record.Id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Project(Find(entityName, id), columnSet);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            // Only QueryExpression is handled, and its ordering, paging, top count and linked
            // entities are ignored; a FetchExpression or QueryByAttribute fails this cast, though
            // the platform accepts both.
            var expression = (QueryExpression)query;
            return new EntityCollection(Records
                .Where(record => record.LogicalName == expression.EntityName && Matches(record, expression.Criteria))
                .Select(record => Project(record, expression.ColumnSet))
                .ToList()) { EntityName = expression.EntityName };
        }

        public void Update(Entity entity)
        {
            var id = entity.Id != Guid.Empty ? entity.Id : entity.GetAttributeValue<Guid>(entity.LogicalName + "id");
            var record = Find(entity.LogicalName, id);
            foreach (var attribute in entity.Attributes)
            {
                if (attribute.Value == null)
                {
                    record.Attributes.Remove(attribute.Key);
                }
                else
                {
                    record[attribute.Key] = attribute.Value;
                }
            }
            Log.WriteLine("update {0} {1}: {2}", entity.LogicalName, id, Show(entity.Attributes));
        }

        public void Delete(string entityName, Guid id)
        {
            // No cascade runs and related records stay, unlike Dynamics, which follows each
            // relationship's cascade settings.
            Records.Remove(Find(entityName, id));
            Log.WriteLine("delete {0} {1}", entityName, id);
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            if (request is SendEmailRequest sendEmail)
            {
                var email = Find("email", sendEmail.EmailId);
                Send(email);
                var response = new SendEmailResponse();
                response.Results["Subject"] = email.GetAttributeValue<string>("subject");
                return response;
            }
            if (request is SendEmailFromTemplateRequest fromTemplate)
            {
                var template = Find("template", fromTemplate.TemplateId);
                var regarding = Find(fromTemplate.RegardingType, fromTemplate.RegardingId);
                var email = new Entity("email");
                foreach (var attribute in fromTemplate.Target.Attributes)
                {
                    email[attribute.Key] = attribute.Value;
                }
                email["regardingobjectid"] = regarding.ToEntityReference();
                email["subject"] = Fill(template.GetAttributeValue<string>("subject"), regarding);
                email["description"] = Fill(template.GetAttributeValue<string>("body"), regarding);
                var id = Create(email);
                Send(Find("email", id));
                var response = new SendEmailFromTemplateResponse();
                response.Results["Id"] = id;
                return response;
            }
            if (request is BulkDeleteRequest bulkDelete)
            {
                // The job record is only created here and nothing is deleted, whereas the
                // platform's system job removes the records that match the queries.
                var job = new Entity("asyncoperation");
                job["name"] = bulkDelete.JobName;
                job["recurrencepattern"] = bulkDelete.RecurrencePattern;
                job["statuscode"] = new OptionSetValue(10);
                var response = new BulkDeleteResponse();
                response.Results["JobId"] = Create(job);
                return response;
            }
            throw new NotSupportedException(request.RequestName);
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            // This stub always throws, unlike the platform, which links the records over the
            // relationship.
            throw new NotSupportedException("Associate");
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Disassociate");
        }

        private Entity Find(string entityName, Guid id)
        {
            var record = Records.FirstOrDefault(r => r.LogicalName == entityName && r.Id == id);
            if (record == null)
            {
                var message = string.Format("{0} With Id = {1} Does Not Exist", entityName, id);
                throw new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, new FaultReason(message));
            }
            return record;
        }

        private void Send(Entity email)
        {
            email["statecode"] = new OptionSetValue(1);
            email["statuscode"] = new OptionSetValue(3);
            Log.WriteLine("email sent to {0}: {1}\n{2}", Show(email.GetAttributeValue<object>("to")), email.GetAttributeValue<string>("subject"), email.GetAttributeValue<string>("description"));
        }

        private static Entity Project(Entity record, ColumnSet columns)
        {
            var result = new Entity(record.LogicalName) { Id = record.Id };
            foreach (var attribute in record.Attributes)
            {
                if (attribute.Value != null && (columns.AllColumns || columns.Columns.Contains(attribute.Key) || attribute.Key == record.LogicalName + "id"))
                {
                    result[attribute.Key] = attribute.Value;
                }
            }
            return result;
        }

        private static bool Matches(Entity record, FilterExpression filter)
        {
            var results = filter.Conditions.Select(condition => Matches(record, condition))
                .Concat(filter.Filters.Select(nested => Matches(record, nested)))
                .ToList();
            return filter.FilterOperator == LogicalOperator.And ? results.All(result => result) : results.Count == 0 || results.Any(result => result);
        }

        private static bool Matches(Entity record, ConditionExpression condition)
        {
            var value = record.GetAttributeValue<object>(condition.AttributeName);
            switch (condition.Operator)
            {
                case ConditionOperator.NotNull:
                    return value != null;
                case ConditionOperator.Equal:
                    return value != null && string.Equals(Text(value), Text(condition.Values[0]), StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.NotEqual:
                    return value != null && !string.Equals(Text(value), Text(condition.Values[0]), StringComparison.OrdinalIgnoreCase);
                // Any other operator throws here, while Dynamics supports many more, such as Like
                // and In.
                default:
                    throw new NotSupportedException("Condition operator " + condition.Operator);
            }
        }

        // A value as Dynamics compares it: a reference by its id, an option by its number, a Guid in one form.
        private static string Text(object value)
        {
            if (value is EntityReference reference)
            {
                return reference.Id.ToString();
            }
            if (value is OptionSetValue option)
            {
                return option.Value.ToString(CultureInfo.InvariantCulture);
            }
            return value is string text && Guid.TryParse(text, out var id) ? id.ToString() : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // Fills each {!entity:attribute;} of a template from the regarding record.
        private static string Fill(string text, Entity regarding)
        {
            return Regex.Replace(text ?? "", @"\{!(\w+):(\w+);\}", match =>
                match.Groups[1].Value == regarding.LogicalName ? Text(regarding.GetAttributeValue<object>(match.Groups[2].Value)) : "");
        }

        private static string Show(object value)
        {
            if (value is IEnumerable<KeyValuePair<string, object>> attributes)
            {
                return string.Join(", ", attributes.Select(attribute => attribute.Key + "=" + Show(attribute.Value)));
            }
            if (value is Entity[] parties)
            {
                return string.Join("; ", parties.Select(party => Show(party.GetAttributeValue<object>("partyid"))));
            }
            if (value is EntityReference reference)
            {
                return reference.LogicalName + " " + reference.Id;
            }
            return value == null ? "null" : Text(value);
        }
    }
}
