/*
 * Reacts to a change of an account's primary contact by revisiting the contact currently stored as
 * primary and repairing the contact hierarchy kept in the custom cp_parentcontact lookup. Execute
 * reads a switch from the first new_portalurl record and compares the stored primary contact with
 * the one in Target. When they differ, it gathers the accounts that contact is still tied to: its
 * parentcustomerid account plus other accounts where it is primary. It may then clear that
 * contact's own cp_parentcontact, and it calls MatchChildsAccounts, which keeps, clears or moves
 * up the cp_parentcontact of each child contact pointing at it. Around this work it sets
 * cp_accountupdateidflag on the contact and resets it, and it switches off
 * cp_portaluseractionmanagement when the contact is left without accounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace ValidateAccountPrimaryContactPlugin
{
    /// <summary>
    /// The class has no fields, so nothing carries over from one Execute call to the next. Execute
    /// does all the work and uses MatchChildsAccounts as its helper for child contacts.
    /// </summary>
    public class ValidateAccountPrimaryContactClass : IPlugin
    {
        /// <summary>
        /// Work happens only when Target is an Entity that carries primarycontactid. Inside, every
        /// service fault or other exception is rethrown as InvalidPluginExecutionException, which
        /// the platform reports as an error for the operation.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            // Target is an Entity for messages such as Create and Update. For other shapes, such
            // as an EntityReference target, the method returns without doing anything.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                // Obtain the organization service reference which you will need for  
                // web service calls.  
                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Calls made through this service run with the privileges of context.UserId, so
                // the queries and updates below see and change only what that user may access.
                IOrganizationService service = factory.CreateOrganizationService(context.UserId);

                try
                {
                    //getting entity attributes from the context
                    Entity entity = (Entity)context.InputParameters["Target"];
                    // All ids in this class are compared as strings. Every id comes from
                    // Guid.ToString, either directly, through Convert.ToString or through a boxed
                    // accountid value, so they share one lowercase hyphenated format and plain !=
                    // comparisons are consistent.
                    string accountId = entity.Id.ToString();
                    // Empty strings mean "not found". Later checks test against "" (sometimes
                    // after Trim) rather than only null, so these locals must start as empty
                    // strings.
                    string contactId = "";
                    string likelyParentId = "";
                    string existingParentId = "";
                    string existingParentPrimaryContact = "";
                    // Taken from the stored contact's cp_portaluseractionmanagement. When it is
                    // true and the contact turns out to have no remaining accounts, that field is
                    // switched off on the contact.
                    bool updatePortalUserManagement = false;
                    // Passed to MatchChildsAccounts, where it decides whether a child contact may
                    // be moved up to the grandparent contact instead of only being unlinked.
                    bool ChangeParentChildAccountFlag = false;
                    //getting portal url setting
                    EntityCollection portalURLSetting = service.RetrieveMultiple(
                           new QueryExpression
                           {
                               Distinct = false,
                               EntityName = "new_portalurl",
                               ColumnSet = new ColumnSet(new string[] { "cp_updatechildonparentchange" }),
                               Criteria = new FilterExpression
                               {
                                   FilterOperator = LogicalOperator.And,
                                   Conditions =
                                   {
                                       new ConditionExpression("new_portalurlid", ConditionOperator.NotNull)
                                   }
                               }

                           });
                    // Only the first returned record is read. When no record exists or the column
                    // is absent, the switch stays false.
                    if (portalURLSetting != null && portalURLSetting.Entities.Count > 0)
                    {
                        if (portalURLSetting.Entities[0].Attributes.ContainsKey("cp_updatechildonparentchange"))
                        {
                            // Convert.ToBoolean also turns a null attribute value into false.
                            ChangeParentChildAccountFlag = Convert.ToBoolean(portalURLSetting.Entities[0].Attributes["cp_updatechildonparentchange"]);
                        }
                    }
                  
                   
                    // The whole process runs only when Target carries primarycontactid, including
                    // when it sets that lookup to null. Updates that leave the lookup out do
                    // nothing here.
                    if (entity.Attributes.Contains("primarycontactid"))
                    {
                        //getting existing primary contact from account 
                      
                            EntityCollection existingAccountContact = service.RetrieveMultiple(
                            new QueryExpression
                            {
                                Distinct = false,
                                EntityName = "account",
                                ColumnSet = new ColumnSet(new string[] { "primarycontactid" }),
                                Criteria = new FilterExpression
                                {
                                    FilterOperator = LogicalOperator.And,
                                    Conditions =
                                    {
                                        new ConditionExpression("accountid", ConditionOperator.Equal, accountId)
                                    }
                                }

                            });
                        // The account is read back from the service to get the primary contact
                        // stored for it. That contact is the one whose relations are repaired
                        // below. If the account has none, contactId stays empty and nothing
                        // further happens.
                        if (existingAccountContact != null && existingAccountContact.Entities.Count > 0)
                        {
                            if (existingAccountContact.Entities[0].Attributes.Contains("primarycontactid"))
                            {
                                // Only the Id of the reference is kept, as a string in
                                // Guid.ToString format.
                                contactId = Convert.ToString(((EntityReference)(existingAccountContact.Entities[0].Attributes["primarycontactid"])).Id);
                            }
                        }
                        //getting likelyParentId
                        if (contactId != null && contactId.Trim() != "")
                        {
                            // Holds the incoming primary contact id from Target. It stays empty
                            // when Target sets the lookup to null, so clearing the primary contact
                            // counts as a change. Example: stored A and incoming A stops at the
                            // next check, while incoming B or null goes on.
                            string existingprimarycontid = "";
                            if (entity.Attributes.ContainsKey("primarycontactid"))
                            {
                                // The null check prevents a cast of a null value when Target
                                // explicitly empties the lookup.
                                if (entity.Attributes["primarycontactid"] != null && entity.Attributes["primarycontactid"].ToString().Trim() != "")
                                {
                                    existingprimarycontid = Convert.ToString(((EntityReference)(entity.Attributes["primarycontactid"])).Id);
                                }
                            }
                                //failure condition to stop inifite loop
                                if (contactId != existingprimarycontid)
                                {
                                    // Loads the stored contact. Its parentcustomerid becomes
                                    // likelyParentId, its cp_parentcontact becomes
                                    // existingParentId (its parent in the contact hierarchy) and
                                    // cp_portaluseractionmanagement becomes the portal flag.
                                    // Columns that are absent leave the defaults in place.
                                    EntityCollection contacts = service.RetrieveMultiple(
                                     new QueryExpression
                                     {
                                         Distinct = false,
                                         EntityName = "contact",
                                         ColumnSet = new ColumnSet(new string[] { "cp_parentcontact", "parentcustomerid", "cp_portaluseractionmanagement" }),
                                         Criteria = new FilterExpression
                                         {
                                             FilterOperator = LogicalOperator.And,
                                             Conditions =
                                             {
                                            new ConditionExpression("contactid", ConditionOperator.Equal, contactId)
                                         }
                                         }

                                     });
                                    if (contacts != null && contacts.Entities.Count > 0)
                                    {

                                        if (contacts.Entities[0].Attributes.ContainsKey("parentcustomerid"))
                                        {
                                            // Only the Id of the customer reference is kept, so
                                            // likelyParentId is compared with account ids below.
                                            likelyParentId = Convert.ToString(((EntityReference)(contacts.Entities[0].Attributes["parentcustomerid"])).Id);
                                        }
                                        if (contacts.Entities[0].Attributes.ContainsKey("cp_parentcontact"))
                                        {
                                            existingParentId = Convert.ToString(((EntityReference)(contacts.Entities[0].Attributes["cp_parentcontact"])).Id);
                                        }
                                        //getting updatePortalUserManagement flag
                                        if (contacts.Entities[0].Attributes.ContainsKey("cp_portaluseractionmanagement"))
                                        {
                                            updatePortalUserManagement = Convert.ToBoolean(contacts.Entities[0].Attributes["cp_portaluseractionmanagement"]);
                                        }
                                    }
                                    //getting existing accounts where the contact is the primary contact
                                    List<string> existingAccountIds = new List<string>();
                                    // Collects every account other than this one that still has
                                    // the stored contact as primary, then adds the contact's own
                                    // parent customer account. Example: a contact that is primary
                                    // on this account and on A2, with parentcustomerid A1, gives
                                    // [A2, A1]. A contact with no other accounts and no parent
                                    // customer gives an empty list.
                                    EntityCollection allSubAccounts = service.RetrieveMultiple(
                                    new QueryExpression
                                    {
                                        Distinct = false,
                                        EntityName = "account",
                                        ColumnSet = new ColumnSet(new string[] { "accountid", "primarycontactid" }),
                                        Criteria = new FilterExpression
                                        {
                                            FilterOperator = LogicalOperator.Or,
                                            Conditions =
                                        {
                                            new ConditionExpression("primarycontactid", ConditionOperator.Equal, contactId)
                                        }
                                        }

                                    });
                                    if (allSubAccounts != null && allSubAccounts.Entities.Count > 0)
                                    {
                                        foreach (var subAccount in allSubAccounts.Entities)
                                        {
                                            // The current account is skipped because it is losing
                                            // this contact as primary. The string comparison works
                                            // because both sides come from Guid.ToString.
                                            if (subAccount.Attributes["accountid"].ToString() != accountId)
                                            {
                                                existingAccountIds.Add(subAccount.Attributes["accountid"].ToString());
                                            }
                                        }
                                    }
                                    // An empty likelyParentId is not added, so an empty list
                                    // really means "tied to no account".
                                    if (likelyParentId != "")
                                    {
                                        existingAccountIds.Add(likelyParentId);
                                    }
                                    if (updatePortalUserManagement)
                                    {
                                        // The flag is switched off only when the contact is tied
                                        // to no account at all. With the example list [A2, A1], it
                                        // is left unchanged.
                                        if (existingAccountIds == null || existingAccountIds.Count == 0)
                                        {
                                            //update contact and make udpatePortalUserManagement flag to false
                                            Entity contactUpdate = service.Retrieve("contact", new Guid(contactId), new ColumnSet(new string[] { "cp_portaluseractionmanagement" }));
                                            // The record was retrieved with this single column, so
                                            // the update writes only
                                            // cp_portaluseractionmanagement.
                                            contactUpdate["cp_portaluseractionmanagement"] = false;
                                            service.Update(contactUpdate);
                                        }
                                    }
                                    // Relinking runs only when the account losing the contact is
                                    // not the contact's own parent customer account. A contact
                                    // without a parent customer (empty likelyParentId) always
                                    // enters. When likelyParentId equals accountId this block is
                                    // skipped, but cp_accountupdateidflag is still reset at the
                                    // end.
                                    if (likelyParentId != accountId)
                                    {
                                        Entity contactFlagUpdate = service.Retrieve("contact", new Guid(contactId), new ColumnSet(new string[] { "cp_accountupdateidflag" }));
                                        // The contact's cp_accountupdateidflag holds this account
                                        // id while child contacts are being updated. It is reset
                                        // to null after the block.
                                        contactFlagUpdate["cp_accountupdateidflag"] = accountId;
                                        service.Update(contactFlagUpdate);
                                        // With a parent contact known, the contact's accounts are
                                        // compared with the parent's to decide whether the contact
                                        // itself stays under that parent. Otherwise, only the
                                        // contact's account list is built before its children are
                                        // relinked.
                                        if (existingParentId != null && existingParentId.Trim() != "")
                                        {
                                            // intersectAccountIds gathers the accounts tied to the
                                            // stored contact: its parent customer and the other
                                            // accounts it is primary on, excluding this one.
                                            // likelyParentIntersectAccountIds gathers the accounts
                                            // tied to its parent contact.
                                            List<string> intersectAccountIds = new List<string>();
                                            List<string> likelyParentIntersectAccountIds = new List<string>();
                                            //adding current contact accountid into intersectAccountIds
                                            if (likelyParentId != null && likelyParentId.Trim() != "")
                                            {
                                                intersectAccountIds.Add(likelyParentId);
                                            }
                                            //getting existing contact accounts 
                                            EntityCollection AccountPrimaryContact = service.RetrieveMultiple(
                                            new QueryExpression
                                            {
                                                Distinct = false,
                                                EntityName = "account",
                                                ColumnSet = new ColumnSet(new string[] { "accountid", "primarycontactid" }),
                                                Criteria = new FilterExpression
                                                {
                                                    FilterOperator = LogicalOperator.Or,
                                                    Conditions =
                                                {
                                                    new ConditionExpression("primarycontactid", ConditionOperator.Equal, contactId),
                                                    new ConditionExpression("primarycontactid", ConditionOperator.Equal, existingParentId)                                                
                                                }
                                                }
                                            });
                                            // The query above fetches, in one round trip, the
                                            // accounts whose primary contact is either the stored
                                            // contact or its parent contact. Each row is sorted by
                                            // which of the two contacts it names. This account is
                                            // dropped only from the contact's side.
                                            if (AccountPrimaryContact != null && AccountPrimaryContact.Entities.Count > 0)
                                            {
                                                foreach (var account in AccountPrimaryContact.Entities)
                                                {
                                                    if (account.Attributes.Contains("primarycontactid"))
                                                    {
                                                        // The stored contact and the parent contact ids are
                                                        // both Guid strings, so Equals on strings is an
                                                        // exact id match.
                                                        string primarycontactid = ((EntityReference)account.Attributes["primarycontactid"]).Id.ToString();
                                                        if (primarycontactid.Equals(contactId))
                                                        {
                                                            if (account["accountid"].ToString() != accountId)
                                                            {
                                                                intersectAccountIds.Add(account["accountid"].ToString());
                                                            }
                                                        }
                                                        else if (primarycontactid.Equals(existingParentId))
                                                        {
                                                            likelyParentIntersectAccountIds.Add(account["accountid"].ToString());
                                                        }
                                                    }
                                                }
                                            }
                                            // No shared account means the contact and its parent
                                            // contact are not tied through any account. Before
                                            // that is accepted, the parent contact's own parent
                                            // customer account is added to its side and the test
                                            // is repeated. Example: contact side [A1, A2] and
                                            // parent side [A5]; if the parent contact's
                                            // parentcustomerid is A2, the second test finds A2 and
                                            // the link stays.
                                            if (intersectAccountIds.Intersect(likelyParentIntersectAccountIds).ToList() == null || intersectAccountIds.Intersect(likelyParentIntersectAccountIds).ToList().Count == 0)
                                            {
                                                EntityCollection ExistingContactParent = service.RetrieveMultiple(
                                              new QueryExpression
                                              {
                                                  Distinct = false,
                                                  EntityName = "contact",
                                                  ColumnSet = new ColumnSet(new string[] { "parentcustomerid" }),
                                                  Criteria = new FilterExpression
                                                  {
                                                      FilterOperator = LogicalOperator.And,
                                                      Conditions =
                                                    {
                                                        new ConditionExpression("contactid", ConditionOperator.Equal, existingParentId)
                                                    }
                                                  }
                                              });
                                                if (ExistingContactParent != null && ExistingContactParent.Entities.Count > 0)
                                                {
                                                    if (ExistingContactParent.Entities[0].Attributes.Contains("parentcustomerid"))
                                                    {
                                                        if (ExistingContactParent.Entities[0].Attributes.ContainsKey("parentcustomerid"))
                                                        {
                                                            // Adds the parent contact's customer account to the
                                                            // parent side for the repeated intersection below.
                                                            likelyParentIntersectAccountIds.Add(Convert.ToString(((EntityReference)(ExistingContactParent.Entities[0].Attributes["parentcustomerid"])).Id));
                                                        }

                                                    }
                                                }
                                                //match accountids and if not match look for the contact hierarchy above parent contact
                                                if (intersectAccountIds.Intersect(likelyParentIntersectAccountIds).ToList() == null || intersectAccountIds.Intersect(likelyParentIntersectAccountIds).ToList().Count == 0)
                                                {
                                                    // With still no shared account, the stored contact
                                                    // is reloaded and its cp_parentcontact is cleared,
                                                    // detaching it from the parent contact. The query
                                                    // matches a single contactid, so the loop handles at
                                                    // most one record.
                                                    EntityCollection ExistingContactHierachy = service.RetrieveMultiple(
                                                      new QueryExpression
                                                      {
                                                          Distinct = false,
                                                          EntityName = "contact",
                                                          ColumnSet = new ColumnSet(new string[] { "contactid", "parentcustomerid", "cp_parentcontact" }),
                                                          Criteria = new FilterExpression
                                                          {
                                                              FilterOperator = LogicalOperator.And,
                                                              Conditions =
                                                            {
                                                                new ConditionExpression("contactid", ConditionOperator.Equal, contactId)                                                                
                                                            }
                                                          }
                                                      });

                                                    foreach (var entityContact in ExistingContactHierachy.Entities)
                                                    {
                                                        // GetAttributeValue returns null when the column is
                                                        // missing or empty, so the update is sent only when
                                                        // a parent contact is actually set.
                                                        bool cpParentcontact = entityContact.GetAttributeValue<EntityReference>("cp_parentcontact") == null;

                                                        if (!cpParentcontact)
                                                        {
                                                            entityContact.Attributes["cp_parentcontact"] = null;
                                                            service.Update(entityContact);
                                                        }
                                                    }
                                                    // Every branch of this block calls
                                                    // MatchChildsAccounts with the same arguments; the
                                                    // branches differ only in whether the contact's own
                                                    // cp_parentcontact was cleared first.
                                                    // existingParentId is passed even after it was
                                                    // cleared on the record, so children may still be
                                                    // moved up to that contact.
                                                    MatchChildsAccounts(intersectAccountIds, contactId, existingParentId, ChangeParentChildAccountFlag, service);
                                                }
                                                else
                                                {
                                                    MatchChildsAccounts(intersectAccountIds, contactId, existingParentId, ChangeParentChildAccountFlag, service);
                                                }
                                            }
                                            else
                                            {
                                                MatchChildsAccounts(intersectAccountIds, contactId, existingParentId, ChangeParentChildAccountFlag, service);
                                            }
                                        }
                                        else
                                        {
                                            // Without a parent contact, likelyParentId is added
                                            // even when empty. An empty string equals no account
                                            // id, so it cannot create a match in
                                            // MatchChildsAccounts.
                                            List<string> intersectAccountIds = new List<string>();
                                            intersectAccountIds.Add(likelyParentId);
                                            // Same account query as the other path but with only
                                            // the contact condition, because there is no parent
                                            // contact to compare against.
                                            EntityCollection AccountPrimaryContact = service.RetrieveMultiple(
                                            new QueryExpression
                                            {
                                                Distinct = false,
                                                EntityName = "account",
                                                ColumnSet = new ColumnSet(new string[] { "accountid", "primarycontactid" }),
                                                Criteria = new FilterExpression
                                                {
                                                    FilterOperator = LogicalOperator.And,
                                                    Conditions =
                                                {
                                                    new ConditionExpression("primarycontactid", ConditionOperator.Equal, contactId)
                                                }
                                                }
                                            });
                                            if (AccountPrimaryContact != null && AccountPrimaryContact.Entities.Count > 0)
                                            {
                                                foreach (var account in AccountPrimaryContact.Entities)
                                                {
                                                    if (account.Attributes.Contains("primarycontactid"))
                                                    {
                                                        if (account["accountid"].ToString() != accountId)
                                                        {
                                                            intersectAccountIds.Add(account["accountid"].ToString());
                                                        }
                                                    }
                                                }
                                            }
                                            // existingParentId is empty here, so
                                            // MatchChildsAccounts skips all parent-contact lookups
                                            // and can only keep or clear each child's link.
                                            MatchChildsAccounts(intersectAccountIds, contactId, existingParentId, ChangeParentChildAccountFlag, service);
                                        }
                                    }
                                    //update the contact item update attribute to null
                                    Entity contactFlag = service.Retrieve("contact", new Guid(contactId), new ColumnSet(new string[] { "cp_accountupdateidflag" }));
                                    // Reached after either relinking path and also when relinking
                                    // was skipped, so cp_accountupdateidflag ends up null whenever
                                    // this block completes. The fresh retrieve carries only this
                                    // column, so only it is written.
                                    contactFlag["cp_accountupdateidflag"] = null;
                                    service.Update(contactFlag);
                                }
                            }
                        }
                }
                catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
                {
                    Entity accExc = new Entity("account");
                    accExc["name"] = "catch";

                    // Service faults are wrapped with a fixed message, and the original fault is
                    // kept as InnerException. Faults rethrown by MatchChildsAccounts land here
                    // too, because they keep their type. This clause must stay before the general
                    // catch, since C# rejects a specific catch placed after a catch for its base
                    // type.
                    throw new InvalidPluginExecutionException("An error occurred in the  plug-in.", ex);
                }

                catch (Exception ex)
                {
                    Entity accExc = new Entity("account");

                    // Any other exception is wrapped with its own message text in front, and the
                    // original is kept as InnerException.
                    throw new InvalidPluginExecutionException($"Handling custom exception : {ex.Message}", ex);
                }
            }
        }
        /// <summary>
        /// Revisits each contact whose cp_parentcontact points at contactId. contactAllAccounts
        /// lists the accounts still tied to contactId, and parentContactId is the contact one level
        /// up, or empty. A child keeps its link when its parent customer account, or any account it
        /// is primary on, is in contactAllAccounts. Otherwise, if ChangeParentChildAccountFlag is
        /// on and the child shares an account with parentContactId, it is moved under
        /// parentContactId; in every other case its cp_parentcontact is cleared.
        /// </summary>
        public void MatchChildsAccounts(List<string> contactAllAccounts, string contactId, string parentContactId, bool ChangeParentChildAccountFlag, IOrganizationService service)
        {
            try
            {
                // Collects the accounts tied to the parent contact: its parentcustomerid account
                // plus every account where it is primary, with no exclusions. The list stays empty
                // when parentContactId is empty, and it is read only when parentContactId is
                // non-empty.
                List<string> parentContactAllAccounts = new List<string>();
                //getting existing primary contact's parent account and adding to allparentAccounts
                if (parentContactId != null && parentContactId.Trim() != "")
                {
                    EntityCollection ExistingParentContactAccount = service.RetrieveMultiple(
                                  new QueryExpression
                                  {
                                      Distinct = false,
                                      EntityName = "contact",
                                      ColumnSet = new ColumnSet(new string[] { "contactid", "parentcustomerid" }),
                                      Criteria = new FilterExpression
                                      {
                                          FilterOperator = LogicalOperator.And,
                                          Conditions =
                                        {
                                            new ConditionExpression("contactid", ConditionOperator.Equal, parentContactId)
                                        }
                                      }
                                  });
                    if (ExistingParentContactAccount != null && ExistingParentContactAccount.Entities.Count > 0)
                    {
                        if (ExistingParentContactAccount.Entities[0].Attributes.ContainsKey("parentcustomerid"))
                        {
                            // Only the Id of the parent contact's customer reference is kept, as a
                            // Guid string.
                            parentContactAllAccounts.Add(Convert.ToString(((EntityReference)(ExistingParentContactAccount.Entities[0].Attributes["parentcustomerid"])).Id));
                        }
                    }
                    //getting all accounts where existing primary contact is primary contact
                    EntityCollection AccountPrimaryContact = service.RetrieveMultiple(
                                            new QueryExpression
                                            {
                                                Distinct = false,
                                                EntityName = "account",
                                                ColumnSet = new ColumnSet(new string[] { "accountid", "primarycontactid" }),
                                                Criteria = new FilterExpression
                                                {
                                                    FilterOperator = LogicalOperator.And,
                                                    Conditions =
                                                {
                                                    new ConditionExpression("primarycontactid", ConditionOperator.Equal, parentContactId)
                                                }
                                                }
                                            });
                    if (AccountPrimaryContact != null && AccountPrimaryContact.Entities.Count > 0)
                    {
                        foreach (var account in AccountPrimaryContact.Entities)
                        {
                            if (account.Attributes.ContainsKey("primarycontactid"))
                            {
                                parentContactAllAccounts.Add(account["accountid"].ToString());
                            }
                        }
                    }

                }
              
                // Loads the direct children of contactId, that is, contacts whose cp_parentcontact
                // equals it. There is no recursion, so grandchildren are not visited.
                EntityCollection ExistingContactChild = service.RetrieveMultiple(
                new QueryExpression
                {
                    Distinct = false,
                    EntityName = "contact",
                    ColumnSet = new ColumnSet(new string[] { "contactid", "parentcustomerid", "cp_parentcontact" }),
                    Criteria = new FilterExpression
                    {
                        FilterOperator = LogicalOperator.And,
                        Conditions =
                        {
                            new ConditionExpression("cp_parentcontact", ConditionOperator.Equal, contactId)
                        }
                    }
                });
                if (ExistingContactChild != null && ExistingContactChild.Entities.Count > 0)
                {
                    foreach (var entityContact in ExistingContactChild.Entities)
                    {
                        // The list is rebuilt for each child, so accounts from one child never
                        // enter another child's comparison.
                        List<string> subparentcontactAccounts = new List<string>();
                        string subcontactId = entityContact.Attributes["contactid"].ToString();
                        // Children without a parentcustomerid are skipped entirely and keep their
                        // current cp_parentcontact.
                        if (entityContact.Attributes.ContainsKey("parentcustomerid"))
                        {
                            subparentcontactAccounts.Add(Convert.ToString(((EntityReference)(entityContact.Attributes["parentcustomerid"])).Id));
                            // The first test uses only the child's parent customer account. A
                            // match with contactAllAccounts leaves the child linked and skips the
                            // query below. Example: contactAllAccounts [A1, A2] and a child with
                            // parentcustomerid A2 means the child is kept.
                            if(contactAllAccounts.Intersect(subparentcontactAccounts).ToList() == null || contactAllAccounts.Intersect(subparentcontactAccounts).ToList().Count == 0)
                            {
                                // Adds every account where the child is primary, then the test is
                                // repeated. A child that is primary on A2 is kept even though its
                                // parent customer is A3.
                                EntityCollection AccountPrimaryContactSub = service.RetrieveMultiple(
                                       new QueryExpression
                                       {
                                           Distinct = false,
                                           EntityName = "account",
                                           ColumnSet = new ColumnSet(new string[] { "accountid", "primarycontactid" }),
                                           Criteria = new FilterExpression
                                           {
                                               FilterOperator = LogicalOperator.Or,
                                               Conditions =
                                                {
                                                    new ConditionExpression("primarycontactid", ConditionOperator.Equal, subcontactId)
                                                }
                                           }
                                       });
                                // When the child is primary on no account, the list still holds
                                // only its parent customer account, which already failed the test.
                                // The else branch therefore makes the decision directly, with the
                                // same rules as this branch.
                                if (AccountPrimaryContactSub != null && AccountPrimaryContactSub.Entities.Count > 0)
                                {
                                    foreach (var account in AccountPrimaryContactSub.Entities)
                                    {
                                        subparentcontactAccounts.Add(account["accountid"].ToString());
                                    }
                                    if (contactAllAccounts.Intersect(subparentcontactAccounts).ToList() == null || contactAllAccounts.Intersect(subparentcontactAccounts).ToList().Count == 0)
                                    {
                                        // With the switch on and a parent contact known, a child
                                        // sharing any account with the parent contact is
                                        // re-pointed to that contact, one level up. A child that
                                        // shares none, or any child when the switch is off or no
                                        // parent contact exists, has cp_parentcontact cleared.
                                        // Example: parent accounts [A3] and child list [A3, A4]
                                        // mean the child now points at parentContactId.
                                        if (ChangeParentChildAccountFlag)
                                        {
                                            if (parentContactId != null && parentContactId.Trim() != "")
                                            {
                                                if (parentContactAllAccounts.Intersect(subparentcontactAccounts).ToList() == null || parentContactAllAccounts.Intersect(subparentcontactAccounts).ToList().Count == 0)
                                                {
                                                    // The null check lets the code skip the update call
                                                    // when the lookup is already empty.
                                                    bool cpParentcontactflag = entityContact.GetAttributeValue<EntityReference>("cp_parentcontact") == null;

                                                    if (!cpParentcontactflag)
                                                    {
                                                        entityContact.Attributes["cp_parentcontact"] = null;
                                                        // The update sends the whole retrieved child record:
                                                        // contactid, parentcustomerid with its loaded value,
                                                        // and the changed cp_parentcontact.
                                                        service.Update(entityContact);
                                                    }
                                                   
                                                }
                                                else
                                                {
                                                    // parentContactId is a Guid string produced by
                                                    // Convert.ToString, so new Guid can parse it back.
                                                    entityContact.Attributes["cp_parentcontact"] = new EntityReference("contact", new Guid(parentContactId));
                                                    service.Update(entityContact);
                                                }
                                            }
                                            else
                                            {
                                                bool cpParentcontactflag = entityContact.GetAttributeValue<EntityReference>("cp_parentcontact") == null;

                                                if (!cpParentcontactflag)
                                                {
                                                    entityContact.Attributes["cp_parentcontact"] = null;
                                                    service.Update(entityContact);
                                                }
                                               
                                            }
                                        }
                                        else
                                        {
                                            // With the switch off, no child is ever moved up; a
                                            // child that failed both account tests is only
                                            // unlinked.
                                            bool cpParentcontactflag = entityContact.GetAttributeValue<EntityReference>("cp_parentcontact") == null;

                                            if (!cpParentcontactflag)
                                            {
                                                entityContact.Attributes["cp_parentcontact"] = null;
                                                service.Update(entityContact);
                                            }
                                        }
                                    }
                                   
                                }
                                else
                                {
                                    // Same decision as above, made without the repeated test
                                    // because no further accounts were added for this child.
                                    if (ChangeParentChildAccountFlag)
                                    {
                                        if (parentContactId != null && parentContactId.Trim() != "")
                                        {
                                            if (parentContactAllAccounts.Intersect(subparentcontactAccounts).ToList() == null || parentContactAllAccounts.Intersect(subparentcontactAccounts).ToList().Count == 0)
                                            {
                                                bool cpParentcontactflag = entityContact.GetAttributeValue<EntityReference>("cp_parentcontact") == null;

                                                if (!cpParentcontactflag)
                                                {
                                                    entityContact.Attributes["cp_parentcontact"] = null;
                                                    service.Update(entityContact);
                                                }
                                            }
                                            else
                                            {
                                                // Re-points the child to the parent contact, because
                                                // it shares at least one account with it.
                                                entityContact.Attributes["cp_parentcontact"] = new EntityReference("contact", new Guid(parentContactId));
                                                service.Update(entityContact);
                                            }
                                        }
                                        else
                                        {
                                            bool cpParentcontactflag = entityContact.GetAttributeValue<EntityReference>("cp_parentcontact") == null;

                                            if (!cpParentcontactflag)
                                            {
                                                entityContact.Attributes["cp_parentcontact"] = null;
                                                service.Update(entityContact);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // With the switch off, a child that failed the account
                                        // test is unlinked here as well.
                                        bool cpParentcontactflag = entityContact.GetAttributeValue<EntityReference>("cp_parentcontact") == null;

                                        if (!cpParentcontactflag)
                                        {
                                            entityContact.Attributes["cp_parentcontact"] = null;
                                            service.Update(entityContact);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Rethrows the exception unchanged with its original stack trace, so the handlers
                // in Execute decide how it is reported. Service faults keep their FaultException
                // type and reach the first catch there.
                throw;
            }
           
        }
    }
}
