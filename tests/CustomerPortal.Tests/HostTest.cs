/*
 * xUnit builds a new instance of the test class for each test, so every test gets its own
 * OrganizationService and UserId. A test seeds records with Add, runs a step with Run or Refused,
 * and inspects Service.Records through Get, All and ParentOf.
 */
using System;
using System.Linq;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace CustomerPortal.Tests
{
    // Builds a test's records, runs a step through the Dynamics 365 stand-in and reads back what it left.
    public abstract class HostTest
    {
        protected readonly OrganizationService Service = new OrganizationService();
        protected readonly Guid UserId = Guid.NewGuid();

        protected Guid Add(string logicalName, params object[] attributes)
        {
            return Service.Create(Record(logicalName, Guid.Empty, attributes));
        }

        /// <summary>
        /// Attributes come as name, value pairs: ("new_role", "new_name", "Sales") sets new_name to
        /// Sales. An odd count makes attributes[i + 1] throw IndexOutOfRangeException on the last
        /// name.
        /// </summary>
        protected static Entity Record(string logicalName, Guid id, params object[] attributes)
        {
            var entity = new Entity(logicalName) { Id = id };
            for (var i = 0; i < attributes.Length; i += 2)
            {
                entity[(string)attributes[i]] = attributes[i + 1];
            }
            return entity;
        }

        protected static EntityReference Ref(string logicalName, Guid id)
        {
            return new EntityReference(logicalName, id);
        }

        /// <summary>
        /// Every run gets the same UserId, which the approval tests compare with a mail's sender.
        /// The context is returned to the caller.
        /// </summary>
        protected ExecutionContext Run(string type, string message, int stage, object target)
        {
            var context = new ExecutionContext(message, stage, target) { UserId = UserId };
            PluginHost.Run(Service, type, context);
            return context;
        }

        /// <summary>
        /// Passes only when the step throws InvalidPluginExecutionException, and returns its
        /// message so the caller can compare it exactly.
        /// </summary>
        protected string Refused(string type, string message, int stage, object target)
        {
            return Assert.Throws<InvalidPluginExecutionException>(() => Run(type, message, stage, target)).Message;
        }

        protected Entity Get(string logicalName, Guid id)
        {
            // SingleOrDefault gives null when the record is gone, which is how tests check a
            // delete; it throws if two records share the name and id.
            return Service.Records.SingleOrDefault(record => record.LogicalName == logicalName && record.Id == id);
        }

        protected Entity[] All(string logicalName)
        {
            return Service.Records.Where(record => record.LogicalName == logicalName).ToArray();
        }

        protected Guid? ParentOf(Guid contactId)
        {
            // Gives null when the contact has no cp_parentcontact, and throws
            // NullReferenceException when the contact itself is missing.
            return Get("contact", contactId).GetAttributeValue<EntityReference>("cp_parentcontact")?.Id;
        }
    }
}
