/*
 * Dynamics plugin that runs when the incoming Target entity has new_haveportalaccount set to true.
 * It re-reads the stored contact and creates a cp_contactaccess record only if that stored record
 * is not yet flagged as having a portal account but is verified, has approval option 100000102 and
 * has a non-empty username. The Target supplies the contact id and the incoming flag, while the
 * retrieved row supplies the four fields that are checked.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel;

namespace GetCustomerAccessData
{
    public class GetCustomerAccessData : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Without an Entity Target the plugin returns without doing anything.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // The service acts as context.UserId, so the query and the create run under that
                // user's permissions.
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                try
                {
                    Entity myContact = (Entity)context.InputParameters["Target"];
                    // The indexer throws if Target has no contactid attribute; the general catch
                    // below wraps that error.
                    string userGUID = myContact.Attributes["contactid"].ToString();
                    if (myContact.Attributes.Contains("new_haveportalaccount"))
                    {
                        // Execution continues only when the incoming flag is true; a missing or
                        // false flag skips everything.
                        bool chkhaveportalaccount = Convert.ToBoolean(myContact.Attributes["new_haveportalaccount"]);
                        if (chkhaveportalaccount)
                        {
                            // These flags start false, so any column missing from the retrieved
                            // row counts as a failed condition.
                            bool haveportalaccount = false;
                            bool approvedData = false;
                            bool verifiedData = false;
                            bool usernameCheck = false;
                            QueryExpression query = new QueryExpression
                            {
                                Distinct = false,
                                EntityName = "contact",
                                ColumnSet = new ColumnSet(
                                    new string[] { "new_haveportalaccount", "new_isverified", "new_approval", "new_username" }),
                                Criteria =
                                {
                                    Filters =
                                    {
                                        new FilterExpression
                                        {
                                            FilterOperator = LogicalOperator.And,
                                            Conditions =
                                            {
                                               new ConditionExpression("contactid", ConditionOperator.Equal, userGUID)
                                            }
                                        }
                                    }
                                }
                            };
                            // The four fields are read from the stored contact, not from Target.
                            // Because contactid is the primary key, the query matches at most one
                            // row, which is why only result[0] is read.
                            var result = service.RetrieveMultiple(query).Entities;

                            if (result != null && result.Count > 0)
                            {
                                if (result[0].Attributes.Contains("new_haveportalaccount"))
                                {
                                    haveportalaccount = Convert.ToBoolean(result[0].Attributes["new_haveportalaccount"]);
                                }
                                if (result[0].Attributes.Contains("new_isverified"))
                                {
                                    verifiedData = Convert.ToBoolean(result[0].Attributes["new_isverified"]);
                                }
                                if (result[0].Attributes.Contains("new_approval"))
                                {
                                    // The cast assumes new_approval holds an OptionSetValue, and
                                    // approval counts only for this exact value.
                                    if (((OptionSetValue)result[0].Attributes["new_approval"]).Value == 100000102)
                                    {
                                        approvedData = true;
                                    }
                                }
                                if (result[0].Attributes.Contains("new_username"))
                                {
                                    // A null value and an empty string both leave usernameCheck
                                    // false.
                                    if ((result[0].Attributes["new_username"] != null) && (result[0].Attributes["new_username"].ToString() != ""))
                                        usernameCheck = true;
                                }
                                // Example: if the incoming flag is true, the stored flag false,
                                // verified true, approval 100000102 and the username "x", one
                                // access record is created. If the stored flag is already true,
                                // nothing is created.
                                if (haveportalaccount == false && verifiedData == true && approvedData == true && usernameCheck == true)
                                {
                                    Entity contactaccess = new Entity("cp_contactaccess");
                                    // In this branch haveportalaccount is always false, so cp_name
                                    // is always set to "False".
                                    contactaccess.Attributes["cp_name"] = haveportalaccount.ToString();
                                    // The contact GUID is stored as text rather than as an entity
                                    // reference.
                                    contactaccess.Attributes["cp_contactid"] = userGUID.ToString();
                                    service.Create(contactaccess);
                                }
                            }
                        }
                    }
                }
                catch (FaultException<OrganizationServiceFault> ex)
                {
                    // Organization service faults are rethrown with a generic message, and the
                    // original is kept as the inner exception.
                    throw new InvalidPluginExecutionException("An error occurred in the  plug-in.", ex);
                }

                catch (Exception ex)
                {
                    // Any other error is rethrown with its own message added to the text.
                    throw new InvalidPluginExecutionException(String.Format("Handling custom exception : {0}", ex.Message), ex);
                }
            }
        }
    }
}
