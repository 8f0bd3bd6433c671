/*
 * Stops an operation on an account record while any contact is tied to it. Execute reads the
 * account reference from the Target input parameter and runs two queries through the organization
 * service: one for the account's primary contact lookup, and one for contacts whose parent
 * customer is the account. The contact ids from both queries go into one list. A non-empty list
 * raises InvalidPluginExecutionException, which cancels the operation. Service faults are wrapped,
 * and other exceptions propagate unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DeleteAccountValidationPlugin
{
    public class DeleteAccountValidationClass : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            //Extract the tracing service for use in debugging sandboxedplugins.
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // Obtain the execution context service from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)
            serviceProvider.GetService(typeof(IPluginExecutionContext));

            // The InputParameters collection contains all the data passed in the message request.
            if (context.InputParameters.Contains("Target"))
            {
                // Obtain the organization service reference which you will need for
                // web service calls.
                IOrganizationServiceFactory factory =
                    (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // The service acts under the calling user's identity, so both queries return only
                // records that user can read.
                IOrganizationService service = factory.CreateOrganizationService(context.UserId);

                try
                {
                    // The cast expects Target to be an EntityReference, as a delete-style message
                    // passes it; an Entity target would throw InvalidCastException, which the
                    // general catch rethrows.
                    var targetEntity = (EntityReference)context.InputParameters["Target"];
                    string strRecordId = targetEntity.Id.ToString();
                    List<string> contactIds = new List<string>();

                    // Matches on the account's own id, so this returns at most one row, holding
                    // the primary contact lookup.
                    QueryExpression query = new QueryExpression
                    {
                        Distinct = false,
                        EntityName = "account",
                        ColumnSet = new ColumnSet("accountid", "primarycontactid"),
                        Criteria =
                    {
                        Filters =
                        {
                            new FilterExpression
                            {
                                FilterOperator = LogicalOperator.And,
                                Conditions =
                                {
                                    new ConditionExpression("accountid", ConditionOperator.Equal, strRecordId),
                                }
                            }
                        }
                    }
                    };

                    var RetrieveRecords = service.RetrieveMultiple(query).Entities;

                    if (RetrieveRecords != null && RetrieveRecords.Count > 0)
                    {
                        // Retrieved entities leave out null columns, so the Contains check is what
                        // separates an account without a primary contact; one that has one is
                        // blocked even with no child contacts.
                        if (RetrieveRecords[0].Attributes.Contains("primarycontactid") && Convert.ToString(((EntityReference)(RetrieveRecords[0].Attributes["primarycontactid"])).Id) != null)
                        {
                            contactIds.Add(Convert.ToString(((EntityReference)(RetrieveRecords[0].Attributes["primarycontactid"])).Id));
                        }
                    }

                    // The query variable is reused for the second lookup, which finds the contacts
                    // whose parent customer is this account.
                    query = new QueryExpression
                    {
                        Distinct = false,
                        EntityName = "contact",
                        ColumnSet = new ColumnSet("contactid"),
                        Criteria =
                    {
                        Filters =
                        {
                            new FilterExpression
                            {
                                FilterOperator = LogicalOperator.And,
                                Conditions =
                                {
                                    new ConditionExpression("parentcustomerid", ConditionOperator.Equal, strRecordId),
                                }
                            }
                        }
                    }
                    };

                    RetrieveRecords = service.RetrieveMultiple(query).Entities;

                    if (RetrieveRecords != null && RetrieveRecords.Count > 0)
                    {
                        foreach (Entity entity in RetrieveRecords)
                        {
                            // A primary contact that is also a child contact is added twice; only
                            // the count matters below, so duplicates are harmless.
                            contactIds.Add(entity.Attributes["contactid"].ToString());
                        }
                    }

                    // If a contact is found with this Account then return an error message saying the account can not be deleted
                    if (contactIds != null && contactIds.Count > 0)
                    {
                        throw new InvalidPluginExecutionException("An account linked with multiple contacts you can not delete this account.");
                    }
                }

                catch (FaultException<OrganizationServiceFault> ex)
                {
                    // Keeps the original fault as the inner exception so its details survive the
                    // wrapping.
                    throw new InvalidPluginExecutionException("An error occurred in the  plug-in.", ex);
                }

                catch (Exception ex)
                {
                    // The InvalidPluginExecutionException thrown above is not a FaultException, so
                    // it arrives here and is rethrown with its message intact.
                    throw;
                }
            }
        }
    }
}
