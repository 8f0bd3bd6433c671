/*
 * Blocks deleting a new_role record that counts as the default role, and before any other role is
 * deleted it moves contacts that use that role onto the default role. Execute reads the Target
 * reference and looks up the role's name and default flag, and refuses if either marks it as
 * default. It then finds contacts whose new_rolecodelookup points at the role. It looks up one
 * role that is both flagged default and named "Default", and updates each of those contacts to
 * reference it. Any exception is traced and rethrown as an InvalidPluginExecutionException, so the
 * platform reports it and the operation fails.
 */
using System;
using System.Linq;

using Microsoft.Xrm.Sdk.Query;
namespace RoleDeleteValidationPlugin
{
    public class RoleDeleteValidationClass : Microsoft.Xrm.Sdk.IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            // Obtain the tracing service from the service provider.
            Microsoft.Xrm.Sdk.ITracingService tracingService =
            (Microsoft.Xrm.Sdk.ITracingService)serviceProvider.GetService(typeof(Microsoft.Xrm.Sdk.ITracingService));

            // Obtain the execution context from the service provider.
            Microsoft.Xrm.Sdk.IPluginExecutionContext context = (Microsoft.Xrm.Sdk.IPluginExecutionContext)
            serviceProvider.GetService(typeof(Microsoft.Xrm.Sdk.IPluginExecutionContext));

            // The InputParameters collection contains all the data passed in the message request.
            if (context.InputParameters.Contains("Target"))
            {
                // Obtain the organization service reference.
                Microsoft.Xrm.Sdk.IOrganizationServiceFactory serviceFactory = (Microsoft.Xrm.Sdk.IOrganizationServiceFactory)
                serviceProvider.GetService(typeof(Microsoft.Xrm.Sdk.IOrganizationServiceFactory));
                // The service acts as the user who started the operation, so every query and
                // contact update below runs with that user's privileges.
                Microsoft.Xrm.Sdk.IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                try
                {
                    // The cast expects an EntityReference, as a Delete request supplies; any other
                    // Target type throws InvalidCastException, which the general catch turns into
                    // a plugin error.
                    Microsoft.Xrm.Sdk.EntityReference role = (Microsoft.Xrm.Sdk.EntityReference)context.InputParameters["Target"];

                    // The id is passed as a string to both queries' conditions, matching the
                    // role's own key and the contacts' lookup column.
                    string roleId = role.Id.ToString();

                    string isDefaultRole = "";
                    string name = "";

                    QueryExpression roleQuery = new QueryExpression
                    {
                        Distinct = false,
                        EntityName = "new_role",
                        ColumnSet = new ColumnSet("new_name", "new_isdefault"),
                        Criteria =
                {
                    Filters =
                        {
                            new FilterExpression
                            {
                                FilterOperator = LogicalOperator.And,
                                Conditions =
                                {
                                    new ConditionExpression("new_roleid", ConditionOperator.Equal, roleId)
                                }
                            }
                        }
                }
                    };
                    var roleResult = service.RetrieveMultiple(roleQuery).Entities;
                    // With no matching row, both strings stay empty, so the default check below
                    // passes and processing continues to the contact reassignment.
                    if (roleResult != null && roleResult.Count > 0)
                    {
                        // The attribute indexer is used directly, so a row returned without one of
                        // these columns raises an exception, which ends in the general catch.
                        isDefaultRole = roleResult[0].Attributes["new_isdefault"].ToString();
                        name = roleResult[0].Attributes["new_name"].ToString();

                    }
                    Microsoft.Xrm.Sdk.Entity entity = new Microsoft.Xrm.Sdk.Entity("account");

                    // The flag is a boolean whose ToString gives "True" or "False". For example, a
                    // role named "Sales" with the flag true gives "true" after ToLower and is
                    // refused, and so is a role named "DEFAULT" with the flag false.
                    if (name.ToLower() == "default" || isDefaultRole.ToLower() == "true")
                    {
                        // This exception is raised inside the try block, so the general catch
                        // below catches it and rethrows it with its message prefixed.
                        throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(String.Format("You can't delete  'Defult' role."));
                    }



                    //and check if there are any contacts using that role


                    QueryExpression userQuery = new QueryExpression
                    {
                        Distinct = false,
                        EntityName = "contact",
                        ColumnSet = new ColumnSet("contactid", "new_rolecodelookup"),
                        Criteria =
                {
                    Filters =
                        {
                            new FilterExpression
                            {
                                FilterOperator = LogicalOperator.And,
                                Conditions =
                                {
                                    new ConditionExpression("new_rolecodelookup", ConditionOperator.Equal, roleId)
                                }
                            }
                        }
                }
                    };

                    // Only contacts whose lookup equals the role being deleted are returned, and
                    // each of them is reassigned in the loop below.
                    var userResult = service.RetrieveMultiple(userQuery).Entities;
                    if (userResult != null && userResult.Count > 0)
                    {
                        //if there is, find a default role
                        roleQuery = new QueryExpression
                        {
                            Distinct = false,
                            EntityName = "new_role",
                            ColumnSet = new ColumnSet("new_roleid", "new_isdefault", "new_name"),
                            Criteria =
                {
                    Filters =
                        {
                            new FilterExpression
                            {
                                // Both conditions must hold, so a role flagged default under
                                // another name is not chosen; if several roles match, only the
                                // first returned is used.
                                FilterOperator = LogicalOperator.And,
                                Conditions =
                                {
                                    new ConditionExpression("new_isdefault", ConditionOperator.Equal, true),
                                    new ConditionExpression("new_name", ConditionOperator.Equal, "Default")
                                }
                            }
                        }
                }
                        };
                        var roleDefaultResult = service.RetrieveMultiple(roleQuery).Entities;
                        string defaultRoleId = "";
                        if (roleDefaultResult != null && roleDefaultResult.Count > 0)
                        {
                            defaultRoleId = roleDefaultResult[0].Attributes["new_roleid"].ToString();

                        }
                        // If no default role was found, the loop is skipped and the contacts keep
                        // their reference to the role being deleted.
                        if (defaultRoleId != null && defaultRoleId.Trim() != "")
                        {
                            foreach (var row in userResult)
                            {
                                // Each contact is fetched again with only the lookup column, so
                                // the Update that follows writes back just that one attribute.
                                var user = service.Retrieve("contact", new Guid(row.Attributes["contactid"].ToString()), new ColumnSet("new_rolecodelookup"));
                                user.Attributes["new_rolecodelookup"] = new Microsoft.Xrm.Sdk.EntityReference("new_role", new Guid(defaultRoleId));
                                service.Update(user);

                            }
                        }

                    }






                }
                catch (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
                {

                    // Platform faults arrive here: the full exception text is written to the trace
                    // log before it is wrapped with a generic message.
                    Microsoft.Xrm.Sdk.Entity entity = new Microsoft.Xrm.Sdk.Entity("account");

                    entity["name"] = "catch";
                    entity["description"] = ex.InnerException?.Message;
                    entity["description"] = ex.ToString();
                    tracingService.Trace("{0}: {1}", entity["name"], entity["description"]);

                    throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException("An error occurred in the  plug-in.", ex);
                }
                catch (Exception ex)
                {

                    // All other exceptions arrive here, including the default-role refusal, and
                    // only their message is traced and carried into the new exception.
                    Microsoft.Xrm.Sdk.Entity entity = new Microsoft.Xrm.Sdk.Entity("account");

                    entity["name"] = "final catch";
                    entity["description"] = ex.Message;
                    tracingService.Trace("{0}: {1}", entity["name"], entity["description"]);
                    throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException(String.Format("Handling custom exception : {0}", ex.Message), ex);
                }
            }
        }
    }
}
