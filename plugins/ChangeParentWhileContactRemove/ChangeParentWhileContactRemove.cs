/*
 * Reattaches a removed contact's children to that contact's own parent. The plugin reads the
 * target contact's cp_parentcontact and finds the contacts whose cp_parentcontact points at the
 * target. For each child it gathers the child's accounts (its parentcustomerid plus accounts whose
 * primary contact is the child) and the parent's accounts (accounts whose primary contact is the
 * parent). If these sets share an account, or share one once the parent's own parentcustomerid is
 * added, the child is repointed to the parent. The repoint is written only when the
 * cp_updatechildonparentchange flag on the first new_portalurl record is true.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace ChangeParentWhileContactRemove
{
    public class ChangeParentWhileContactRemoveClass : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            // Without a Target parameter the plugin does nothing and returns normally.
            if (context.InputParameters.Contains("Target"))
            {
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Queries and updates run as context.UserId, so they are subject to that user's
                // privileges.
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
                try
                {
                    // Target must be an EntityReference; any other type throws an
                    // InvalidCastException, which the general catch below wraps and rethrows.
                    EntityReference target = (EntityReference)context.InputParameters["Target"];
                    string contactId = Convert.ToString(target.Id);
                    // Stays empty when the target has no parent, and the later check then skips
                    // all child processing.
                    string parentContactId = "";
                    bool updateFlag = false;

                    // The only condition is a non-null primary key, so this matches every
                    // new_portalurl record.
                    QueryExpression query = new QueryExpression
                    {
                        Distinct = false,
                        EntityName = "new_portalurl",
                        ColumnSet = new ColumnSet(new string[] { "cp_updatechildonparentchange" }),
                        Criteria =
                        {
                            Filters =
                            {
                                new FilterExpression
                                {
                                    FilterOperator = LogicalOperator.And,
                                    Conditions =
                                    {
                                        new ConditionExpression("new_portalurlid", ConditionOperator.NotNull)
                                    }
                                }
                            }
                        }
                    };

                    DataCollection<Entity> portalSettings = service.RetrieveMultiple(query).Entities;
                    
                    // Only the first returned record is read; with no records, or no value on it,
                    // updateFlag stays false and no child is ever updated.
                    if(portalSettings != null && portalSettings.Count > 0 && portalSettings[0].Attributes.ContainsKey("cp_updatechildonparentchange"))
                    {
                        updateFlag = Convert.ToBoolean(portalSettings[0].Attributes["cp_updatechildonparentchange"]);
                    }

                    // Reads the target contact's own parent link.
                    query = new QueryExpression
                    {
                        Distinct = false,
                        EntityName = "contact",
                        ColumnSet = new ColumnSet(new string[] { "cp_parentcontact" }),
                        Criteria =
                        {
                            Filters =
                            {
                                new FilterExpression
                                {
                                    FilterOperator = LogicalOperator.And,
                                    Conditions =
                                    {
                                        new ConditionExpression("contactid", ConditionOperator.Equal, contactId)
                                    }
                                }
                            }
                        }
                    };

                    DataCollection<Entity> deletedContacts = service.RetrieveMultiple(query).Entities;

                    if (deletedContacts != null && deletedContacts.Count > 0)
                    {
                        if (deletedContacts[0].Attributes.ContainsKey("cp_parentcontact"))
                        {
                            // Stores the parent id as Guid text so it can be compared with the
                            // other ids below, which are also converted with Guid.ToString.
                            parentContactId = Convert.ToString(((EntityReference)deletedContacts[0].Attributes["cp_parentcontact"]).Id);
                        }
                    }


                    // With no parent there is nothing to move the children to, so nothing further
                    // happens.
                    if(parentContactId != null && parentContactId.Trim() != "")
                    {
                        // Finds the direct children, that is, contacts whose cp_parentcontact is
                        // the target being removed.
                        query = new QueryExpression
                        {
                            Distinct = false,
                            EntityName = "contact",
                            ColumnSet = new ColumnSet(new string[] { "contactid", "parentcustomerid" }),
                            Criteria =
                        {
                            Filters =
                            {
                                new FilterExpression
                                {
                                    FilterOperator = LogicalOperator.And,
                                    Conditions =
                                    {
                                        new ConditionExpression("cp_parentcontact", ConditionOperator.Equal, contactId)
                                    }
                                }
                            }
                        }
                        };

                        DataCollection<Entity> childContacts = service.RetrieveMultiple(query).Entities;

                        if (childContacts != null && childContacts.Count > 0)
                        {
                            foreach (Entity e in childContacts)
                            {
                                // Both lists are rebuilt for each child, so one child's accounts
                                // never count toward another child's match.
                                List<string> contactAccounts = new List<string>();
                                List<string> parentContactAccounts = new List<string>();
                                string contact = e.Attributes["contactid"].ToString();
                                if (e.Attributes.ContainsKey("parentcustomerid"))
                                {
                                    contactAccounts.Add(Convert.ToString(((EntityReference)e.Attributes["parentcustomerid"]).Id));
                                }
                                // The Or filter returns, in one query, the accounts whose primary
                                // contact is either the child or the target's parent.
                                query = new QueryExpression
                                {
                                    Distinct = false,
                                    EntityName = "account",
                                    ColumnSet = new ColumnSet(new string[] { "accountid", "primarycontactid" }),
                                    Criteria =
                                {
                                    Filters =
                                    {
                                        new FilterExpression
                                        {
                                            FilterOperator = LogicalOperator.Or,
                                            Conditions =
                                            {
                                                new ConditionExpression("primarycontactid", ConditionOperator.Equal, contact),
                                                new ConditionExpression("primarycontactid", ConditionOperator.Equal, parentContactId)
                                            }
                                        }
                                    }
                                }
                                };

                                DataCollection<Entity> primaryAccounts = service.RetrieveMultiple(query).Entities;

                                if (primaryAccounts != null && primaryAccounts.Count > 0)
                                {
                                    foreach (Entity account in primaryAccounts)
                                    {
                                        // Accounts without a primary contact value are ignored.
                                        if (account.Attributes.Contains("primarycontactid"))
                                        {
                                            EntityReference entRef = (EntityReference)account.Attributes["primarycontactid"];
                                            string primaryContact = entRef.Id.ToString();
                                            // Each account is sorted to the child's list or the
                                            // parent's list according to its primary contact. For
                                            // example, an account whose primary contact is the
                                            // parent goes into parentContactAccounts.
                                            if (primaryContact.Equals(contact))
                                            {
                                                contactAccounts.Add(account["accountid"].ToString());
                                            }
                                            else if (primaryContact.Equals(parentContactId))
                                            {
                                                parentContactAccounts.Add(account["accountid"].ToString());
                                            }
                                        }
                                    }
                                }

                                // A shared account ties the child to the parent. For example, if
                                // child C's parentcustomerid is A1 and parent P is the primary
                                // contact of A1, the intersection is {A1} and C is repointed to P.
                                if (contactAccounts.Intersect(parentContactAccounts).ToList() != null && contactAccounts.Intersect(parentContactAccounts).ToList().Count != 0)
                                {
                                    if (updateFlag)
                                    {
                                        // Only cp_parentcontact is retrieved, so the Update sends
                                        // just that field back.
                                        Entity child = service.Retrieve("contact", new Guid(contact), new ColumnSet("cp_parentcontact"));
                                        // Moves the child up one level, from the target to the
                                        // target's parent.
                                        child.Attributes["cp_parentcontact"] = new EntityReference("contact", new Guid(parentContactId));

                                        //  Update to Dynamics 365
                                        service.Update(child);
                                    }
                                }
                                else
                                {
                                    // Fallback used when no primary-contact account is shared: it
                                    // looks up the parent contact's own parentcustomerid.
                                    query = new QueryExpression
                                    {
                                        Distinct = false,
                                        EntityName = "contact",
                                        ColumnSet = new ColumnSet(new string[] { "fullname", "parentcustomerid" }),
                                        Criteria =
                                        {
                                            Filters =
                                            {
                                                new FilterExpression
                                                {
                                                    FilterOperator = LogicalOperator.And,
                                                    Conditions =
                                                    {
                                                        new ConditionExpression("contactid", ConditionOperator.Equal, parentContactId)
                                                    }
                                                }
                                            }
                                        }
                                    };

                                    DataCollection<Entity> parentContacts = service.RetrieveMultiple(query).Entities;

                                    // A parent with no parentcustomerid adds nothing, and the
                                    // second check then gives the same result as the first.
                                    if (parentContacts != null && parentContacts.Count > 0 && parentContacts[0].Attributes.Contains("parentcustomerid"))
                                    {
                                        parentContactAccounts.Add(Convert.ToString(((EntityReference)parentContacts[0].Attributes["parentcustomerid"]).Id));
                                    }

                                    if (contactAccounts.Intersect(parentContactAccounts).ToList() != null && contactAccounts.Intersect(parentContactAccounts).ToList().Count != 0)
                                    {
                                        // Even when an account is shared, nothing is written
                                        // unless the portal setting is true.
                                        if (updateFlag)
                                        {
                                            Entity child = service.Retrieve("contact", new Guid(contact), new ColumnSet("cp_parentcontact"));
                                            child.Attributes["cp_parentcontact"] = new EntityReference("contact", new Guid(parentContactId));

                                            //  Update to Dynamics 365
                                            service.Update(child);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (FaultException<OrganizationServiceFault> ex)
                {
                    Entity erroraccount = new Entity("account");
                    erroraccount["name"] = "catch";
                    erroraccount["description"] = ex.InnerException?.Message;
                    erroraccount["description"] = ex.ToString();

                    // Platform faults are wrapped in InvalidPluginExecutionException, so the
                    // operation fails and the original fault is kept as the inner exception.
                    throw new InvalidPluginExecutionException("An error occurred in the  plug-in.", ex);
                }

                catch (Exception ex)
                {
                    Entity erroraccount = new Entity("account");
                    erroraccount["name"] = "final catch";
                    erroraccount["description"] = ex.Message;

                    // All other errors, including cast and missing-attribute errors, are wrapped
                    // the same way, with their message included in the text.
                    throw new InvalidPluginExecutionException(String.Format("Handling custom exception : {0}", ex.Message), ex);
                }
            }
        }
    }
}
