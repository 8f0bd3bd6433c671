/*
 * A Dataverse plug-in that pushes a contact's role down to its child contacts. It acts only when
 * the submitted Target includes new_rolecodelookup, and only when the first new_portalurl row
 * returned has cp_changeroleofchild set to true. Every contact whose cp_parentcontact points at
 * the target then gets the target's role. If the target's role is empty, any role those children
 * hold is cleared instead. Any failure is rethrown as an InvalidPluginExecutionException so the
 * platform reports it.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace ChangeRoleOfChildValidationPlugin
{
    public class ChangeRoleOfChildValidationClass : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            if (context.InputParameters.Contains("Target"))
            {
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Queries and updates run under the calling user's identity, so that user's
                // privileges limit which child contacts are seen and changed.
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
                try
                {
                    // The cast assumes Target is an Entity; an EntityReference target would throw
                    // InvalidCastException, which the general catch wraps.
                    Entity entity = (Entity)context.InputParameters["Target"];
                    // The target's Guid as a string is later matched against each child's
                    // cp_parentcontact lookup.
                    string contactId = entity.Id.ToString();
                    string parentContactId = "";
                    bool cp_changeroleofchild = false;
                    string role = "";

                    Entity contact = new Entity("account");
                    // Keying on attribute presence means updates that don't touch the role skip
                    // all work. A role explicitly set to null still enters this branch and takes
                    // the clearing path.
                    if (entity.Attributes.ContainsKey("new_rolecodelookup"))
                    {
                        if (entity.Attributes["new_rolecodelookup"] != null && entity.Attributes["new_rolecodelookup"].ToString().Trim() != "")
                            role = Convert.ToString(((EntityReference)entity.Attributes["new_rolecodelookup"]).Id);


                        // Matches every new_portalurl row, since the primary key is never null.
                        // Only the first returned row's flag is read, and no sort order is set.
                        QueryExpression query = new QueryExpression();
                        query.Distinct = false;
                        query.EntityName = "new_portalurl";
                        query.ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet(new string[] { "cp_changeroleofchild" });
                        var Criteria = query.Criteria.Filters;
                        FilterExpression filter = new FilterExpression() { FilterOperator = LogicalOperator.And };
                        filter.Conditions.Add(new ConditionExpression("new_portalurlid", ConditionOperator.NotNull));
                        Criteria.Add(filter);
                        DataCollection<Entity> entities = service.RetrieveMultiple(query).Entities;
                        if (entities != null && entities.Count > 0)
                        {
                            // When the column is unset it is not returned, so the flag stays false
                            // and children are left unchanged.
                            if (entities[0].Attributes.ContainsKey("cp_changeroleofchild"))
                                cp_changeroleofchild = Convert.ToBoolean(entities[0].Attributes["cp_changeroleofchild"]);
                        }
                        if (cp_changeroleofchild)
                        {
                            //here need to change the role of child account contact
                            query = new QueryExpression();
                            query.Distinct = false;
                            query.EntityName = "contact";
                            query.ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet(new string[] { "contactid", "fullname", "parentcustomerid", "cp_parentcontact", "new_rolecodelookup" });
                            Criteria = query.Criteria.Filters;
                            filter = new FilterExpression() { FilterOperator = LogicalOperator.And };
                            // Selects only direct children of the target; grandchildren are not
                            // reached by this query.
                            filter.Conditions.Add(new ConditionExpression("cp_parentcontact", ConditionOperator.Equal, contactId));
                            Criteria.Add(filter);

                            DataCollection<Entity> contactsOfParent = service.RetrieveMultiple(query).Entities;
                            if (contactsOfParent != null && contactsOfParent.Count > 0)
                            {
                                foreach (Entity k in contactsOfParent)
                                {
                                    if (role != null && role.Trim() != "")
                                    {
                                        // Update sends every retrieved column on k back to the
                                        // server, not just the role.
                                        k.Attributes["new_rolecodelookup"] = new EntityReference("new_role", new Guid(role));
                                        service.Update(k);
                                    }
                                    else
                                    {
                                        // Children that already have no role are skipped, so no
                                        // needless update is issued for them.
                                        bool childHasNoRole = k.GetAttributeValue<EntityReference>("new_rolecodelookup") == null;
                                        if (childHasNoRole == false)
                                        {
                                            k.Attributes["new_rolecodelookup"] = null;
                                            service.Update(k);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (FaultException<OrganizationServiceFault> e)
                {
                    Entity notification = new Entity("account");
                    notification["name"] = "catch";
                    // This catch precedes the general one, so service faults get this fixed
                    // message, with the fault kept as the inner exception.
                    throw new InvalidPluginExecutionException("An error occurred in the  plug-in.", e);
                }
                catch (Exception ex)
                {
                    Entity notification = new Entity("account");
                    notification["name"] = "final catch";
                    // Every other exception is wrapped with its own message, so the user sees the
                    // underlying cause.
                    throw new InvalidPluginExecutionException(String.Format("Handling custom exception : {0}", ex.Message), ex);
                }
            }
        }
    }
}
