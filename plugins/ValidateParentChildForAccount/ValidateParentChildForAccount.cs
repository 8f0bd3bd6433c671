/*
 * Enforces a rule when contact data arrives: a contact and the contact in its cp_parentcontact
 * field must share an account, and it rewires or detaches the contact's own children when its
 * accounts change. Execute reads one setting from new_portalurl, the contact's stored values, its
 * stored parent's values and the accounts where either one is primary contact. It then compares
 * these with the parentcustomerid and cp_parentcontact values carried in the Target. It throws
 * InvalidPluginExecutionException when they share no account. Where an account change applies, it
 * calls MatchingChildsAccounts, which keeps, reassigns or clears each child's cp_parentcontact.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using System.Linq;
using System.ServiceModel;

namespace ValidateParentChildForAccount
{
  /// <summary>
  /// Stateless apart from what each Execute call builds, so one instance can serve many calls;
  /// every value lives in locals or parameters.
  /// </summary>
  public  class ValidateParentChildForAccount :IPlugin
    {
        /// <summary>
        /// Runs the whole check in one pass and writes nothing unless MatchingChildsAccounts
        /// updates a child contact. Validation failures throw, and those throws pass through the
        /// generic catch at the end, which rewraps them.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
           
            // Only messages whose Target is a full Entity are handled; any other input returns
            // without doing anything.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

                // Queries and updates run as the user who started the operation, so that user's
                // read and write rights limit what is found and changed.
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);



                try
                {

                    // The Target holds only the attributes sent in this operation, so the code
                    // tests which keys it contains to tell "field set", "field cleared" (key
                    // present, value null) and "field untouched" (key absent) apart.
                    Entity contactEntity = (Entity)context.InputParameters["Target"];
                    // Ids are kept as Guid strings in the default format, and all later matching
                    // is string equality against other Guid.ToString() values.
                    string contactId = contactEntity.Id.ToString();
                    // An empty string stands for "no value" in every string id below. Later steps
                    // test against "" rather than null.
                    string contactParentId = "";
                    string contactAccountId = "";


                    // Accounts whose primary contact is this contact; the WithOwn variant also
                    // holds the contact's own stored parentcustomerid.
                    List<string> contactAllAccountId = new List<string>();
                    List<string> contactAllAccountIdWithOwn = new List<string>();
                    string contactParentAccountId = "";


                    string contactParentChildContactId = "";

                    // The same two lists built for the stored parent contact: accounts it is
                    // primary contact of, and that set plus its own parentcustomerid.
                    List<string>contactParentAllAccountId = new List<string>();
                    List<string> contactParentAllAccountIdWithOwn = new List<string>();

                    // Stored cp_portaluseractionmanagement of the contact; when true, the
                    // contact's account may not be cleared unless it is primary contact of some
                    // account.
                    bool PortalUserActionManagement = false;

                    string UpdatedParentAccountId = "";

                    string UpdatedParentChildContactId = "";

                    // Stored cp_accountupdateidflag value; an account id equal to it is dropped
                    // from the contact's primary-account list below.
                    string accountFlag = "";

                    // Read from settings; chooses whether a child that no longer shares an account
                    // is moved to this contact's parent (true) or just detached (false).
                    bool ChangeParentChildAccountFlag = false;


                    // The NotNull condition on the primary key matches every new_portalurl record,
                    // so in effect all settings rows are read and only the first one returned is
                    // used.
                    QueryExpression queryExpressionSetting = new QueryExpression
                    {
                        Distinct = false,
                        EntityName = "new_portalurl",
                        ColumnSet = new ColumnSet("cp_updatechildonparentchange"),
                        Criteria = {
	  Filters = {
	  new FilterExpression{
	  FilterOperator = LogicalOperator.And,
	  Conditions = {
	    new ConditionExpression("new_portalurlid", ConditionOperator.NotNull),
            }
        }
    }
    }
};
                    DataCollection<Entity> Settingcollection = service.RetrieveMultiple(queryExpressionSetting).Entities;
                    if (Settingcollection != null && Settingcollection.Count > 0)
                    {


                        if (Settingcollection[0].Attributes.ContainsKey("cp_updatechildonparentchange"))
                        {
                            // The value is turned into text and then parsed, so a stored boolean
                            // becomes "True"/"False" and converts back; text that is not a boolean
                            // makes Convert.ToBoolean throw.
                            ChangeParentChildAccountFlag = Convert.ToBoolean(Settingcollection[0].Attributes["cp_updatechildonparentchange"].ToString());
                        }

                    }

                    // Reads the contact's stored record by id. This gives the values held by the
                    // service, which can differ from what the Target is setting now.
                    QueryExpression queryExpression = new QueryExpression
                    {
                        Distinct = false,
                        EntityName = "contact",
                        ColumnSet = new ColumnSet("cp_parentcontact", "parentcustomerid", "cp_portaluseractionmanagement","cp_accountupdateidflag"),
                        Criteria = {
	  Filters = {
	  new FilterExpression{
	  FilterOperator = LogicalOperator.And,
	  Conditions = {
	    new ConditionExpression("contactid", ConditionOperator.Equal,contactId),
            }
        }
    }
    }
};



                    DataCollection<Entity> Contactcollection = service.RetrieveMultiple(queryExpression).Entities;
                    if (Contactcollection != null && Contactcollection.Count > 0)
                    {

                        if (Contactcollection[0].Attributes.ContainsKey("parentcustomerid"))
                        {
                            // parentcustomerid is read as an EntityReference and only its Id is
                            // kept, so the referenced entity's type is not looked at.
                            contactAccountId = Convert.ToString(((EntityReference)Contactcollection[0].Attributes["parentcustomerid"]).Id);

                        }
                        if (Contactcollection[0].Attributes.ContainsKey("cp_parentcontact"))
                        {
                            contactParentId = Convert.ToString(((EntityReference)Contactcollection[0].Attributes["cp_parentcontact"]).Id);
                        }
                        if (Contactcollection[0].Attributes.ContainsKey("cp_portaluseractionmanagement"))
                        {
                            // Missing attribute leaves the flag false.
                            PortalUserActionManagement = Convert.ToBoolean(Contactcollection[0].Attributes["cp_portaluseractionmanagement"]);
                        }

                        if (Contactcollection[0].Attributes.ContainsKey("cp_accountupdateidflag"))
                        {
                            // Kept as the attribute's string form so it can be compared with
                            // account id strings later.
                            accountFlag =  Contactcollection[0].Attributes["cp_accountupdateidflag"].ToString();
                        }

                     
                    }




                  
             
                    // The stored parent contact is looked up only when one exists; otherwise
                    // contactParentAccountId stays "".
                    if (contactParentId != "")
                    {
                        QueryExpression queryExpressionParent = new QueryExpression
                        {
                            Distinct = false,
                            EntityName = "contact",
                            ColumnSet = new ColumnSet("cp_parentcontact", "parentcustomerid"),
                            Criteria = {
	  Filters = {
	  new FilterExpression{
	  FilterOperator = LogicalOperator.And,
	  Conditions = {
	    new ConditionExpression("contactid", ConditionOperator.Equal,contactParentId),
            }
        }
    }
    }
};



                        DataCollection<Entity> ContactcollectionParent = service.RetrieveMultiple(queryExpressionParent).Entities;
                        if (ContactcollectionParent != null && ContactcollectionParent.Count > 0)
                        {

                            if (ContactcollectionParent[0].Attributes.ContainsKey("parentcustomerid"))
                            {
                                // The parent's own account, later added to
                                // contactParentAllAccountIdWithOwn.
                                contactParentAccountId = Convert.ToString(((EntityReference)ContactcollectionParent[0].Attributes["parentcustomerid"]).Id);

                            }
                            if (ContactcollectionParent[0].Attributes.ContainsKey("cp_parentcontact"))
                            {
                                contactParentChildContactId = Convert.ToString(((EntityReference)ContactcollectionParent[0].Attributes["cp_parentcontact"]).Id);
                            }

                        }
                    }
                    




                    //retrieve Account Records
                    QueryExpression queryExpressionAccount = new QueryExpression
                    {
                        Distinct = false,
                        EntityName = "account",
                        ColumnSet = new ColumnSet("accountid", "primarycontactid"),
                        Criteria =
                    {
                        FilterOperator= LogicalOperator.Or,
                             Filters =
                            {
                                  new FilterExpression
                                  {
                                      // One query covers both contacts: the outer and inner
                                      // filters are both Or, so each condition added to Filters[0]
                                      // widens the match.
                                      FilterOperator = LogicalOperator.Or,
                                      Conditions =
                                      {
                                         new ConditionExpression("primarycontactid",ConditionOperator.Equal,contactId),
                                              }
                                                                 }



                                                               }

                                                             }

                    };

                    // With a stored parent, the query also returns accounts where the parent is
                    // primary contact; without one, only the contact's accounts come back.
                    if (contactParentId != "")
                    {
                        queryExpressionAccount.Criteria.Filters[0].Conditions.Add(new ConditionExpression("primarycontactid", ConditionOperator.Equal, contactParentId));
                    }
                    // Each returned account is routed by comparing its primary contact id with the
                    // two ids as strings.
                    DataCollection<Entity> Accountcollection = service.RetrieveMultiple(queryExpressionAccount).Entities;
                    if (Accountcollection != null && Accountcollection.Count > 0)
                    {
                        foreach (var item in Accountcollection)
                        {
                            if (item.Attributes.Contains("primarycontactid"))
                            {
                                string PrimaryContactId = ((EntityReference)item.Attributes["primarycontactid"]).Id.ToString();
                                // Checked before the parent id, so if both ids were equal every
                                // account would go to the contact's list only.
                                if (PrimaryContactId.Equals(contactId))
                                {
                                    // Example: contact C is primary on A1 and A2, and parent P is
                                    // primary on A3, giving contactAllAccountId = [A1, A2] and
                                    // contactParentAllAccountId = [A3].
                                    contactAllAccountId.Add(item.Attributes["accountid"].ToString());
                                }
                                else if (PrimaryContactId.Equals(contactParentId))
                                {
                                    contactParentAllAccountId.Add(item.Attributes["accountid"].ToString());
                                }
                               

                            }
                        }
                    }


                    if (accountFlag != null && accountFlag!="")
                    {
                        // Removes the first entry equal to accountFlag. When no entry matches,
                        // FirstOrDefault gives null and Remove changes nothing. With [A1, A2] and
                        // flag A2 the list becomes [A1].
                        contactAllAccountId.Remove(contactAllAccountId.Where(id => id.Equals(accountFlag)).FirstOrDefault());
                    }
                    // The WithOwn list is a separate copy, built after the flag removal, so it
                    // never holds the flagged account unless it is also the contact's own account.
                    contactAllAccountIdWithOwn.AddRange(contactAllAccountId);
                    // Adds the stored account only if it is set and not already listed. Example:
                    // [A1] with own account A4 becomes [A1, A4]; with own account A1 it stays
                    // [A1].
                    if (contactAccountId != "" && !contactAllAccountIdWithOwn.Contains(contactAccountId))
                    {
                        contactAllAccountIdWithOwn.Add(contactAccountId);
                    }
                    contactParentAllAccountIdWithOwn.AddRange(contactParentAllAccountId);
                    // Same merge for the parent: [A3] plus parent's account A5 gives [A3, A5].
                    if (contactParentAccountId != "" && !contactParentAllAccountIdWithOwn.Contains(contactParentAccountId))
                    {
                        contactParentAllAccountIdWithOwn.Add(contactParentAccountId);
                    }

                    if(PortalUserActionManagement)
                    {
                        // Fires only when the Target explicitly clears parentcustomerid (key
                        // present, value null), not when the field is left out.
                        if (contactEntity.Attributes.ContainsKey("parentcustomerid")  && contactEntity.Attributes["parentcustomerid"] == null)
                        {
                            // contactAllAccountId here has already had the flagged account
                            // removed, so a contact whose only primary account is the flagged one
                            // is also rejected.
                            if(contactAllAccountId==null || contactAllAccountId.Count==0)
                            {
                                throw new InvalidPluginExecutionException("There must be account associated to grant Extended Permission.");
                            }
                        }
                    }


                    // The first branch runs unless all three hold: a stored parent exists, the
                    // parent's account set is non-empty and the contact's account set is
                    // non-empty. Example: parent P with [A3, A5] and contact with [A1, A4] takes
                    // the else branch further down.
                    if (!((contactParentId!="")  && contactParentAllAccountIdWithOwn.Count != 0 && contactAllAccountIdWithOwn.Count != 0))

                    {
                        // Both parts of this test need cp_parentcontact and differ only on
                        // parentcustomerid, so in effect it asks whether the Target carries
                        // cp_parentcontact at all.
                        if ((contactEntity.Attributes.ContainsKey("cp_parentcontact") && contactEntity.Attributes.ContainsKey("parentcustomerid")) ||

                            (contactEntity.Attributes.ContainsKey("cp_parentcontact") && !contactEntity.Attributes.ContainsKey("parentcustomerid")
                            ))
                        {




                            // A new account is taken from the Target only when the key is present
                            // with a non-null value; a cleared or absent account leaves
                            // UpdatedParentAccountId as "".
                            if (contactEntity.Attributes.ContainsKey("parentcustomerid"))
                            {
                                if (contactEntity.Attributes["parentcustomerid"] != null && Convert.ToString(contactEntity.Attributes["parentcustomerid"]).Trim() != "")
                                {
                                    UpdatedParentAccountId = Convert.ToString(((EntityReference)contactEntity.Attributes["parentcustomerid"]).Id);
                                }
                            }
                            // The new parent contact requested by this operation; "" when the
                            // Target clears it.
                            if (contactEntity.Attributes.ContainsKey("cp_parentcontact"))
                            {
                                if (contactEntity.Attributes["cp_parentcontact"] != null && Convert.ToString(contactEntity.Attributes["cp_parentcontact"]).Trim() != "")
                                {
                                    UpdatedParentChildContactId = Convert.ToString(((EntityReference)contactEntity.Attributes["cp_parentcontact"]).Id);
                                }
                            }


                            // Clearing the parent contact skips all parent validation in this
                            // branch.
                            if (UpdatedParentChildContactId != "")
                            {
                                List<string> RetrievedAccountId = new List<string>();
                             
                                List<string> contactUpdatedParentId = new List<string>();


                                if (contactEntity.Attributes.ContainsKey("parentcustomerid"))
                                {
                                    // contactUpdatedParentId is the same list object as
                                    // contactAllAccountId, so this Add also grows
                                    // contactAllAccountId. When the Target clears the account, the
                                    // value added is "".
                                    contactUpdatedParentId = contactAllAccountId;
                                    contactUpdatedParentId.Add(UpdatedParentAccountId);
                                }
                                else
                                {
                                    // Without a new account in the Target, the stored account
                                    // stands in, so the candidate set is primary accounts plus the
                                    // stored account.
                                    contactUpdatedParentId = contactAllAccountIdWithOwn;
                                }

                             
                                // Accounts where the requested new parent contact is primary
                                // contact; a shared one passes the check.
                                QueryExpression queryExpressionUpdatedParentChild = new QueryExpression
                                {
                                    Distinct = false,
                                    EntityName = "account",
                                    ColumnSet = new ColumnSet("accountid"),
                                    Criteria = {
	  Filters = {
	  new FilterExpression{
	  FilterOperator = LogicalOperator.And,
	  Conditions = {
	    new ConditionExpression("primarycontactid", ConditionOperator.Equal,UpdatedParentChildContactId),
            }
        }
    }
    }
};

                                // Every returned row must carry accountid, as the indexer throws
                                // on a missing key; the query asks for that column.
                                DataCollection<Entity> AccountcollectionUpdatedParentChild = service.RetrieveMultiple(queryExpressionUpdatedParentChild).Entities;
                                if (AccountcollectionUpdatedParentChild != null && AccountcollectionUpdatedParentChild.Count > 0)
                                {
                                    foreach (var item in AccountcollectionUpdatedParentChild)
                                    {


                                        RetrievedAccountId.Add(item.Attributes["accountid"].ToString());
                                    }
                                }



                              




                                // An empty intersection means the new parent is primary on none of
                                // the contact's candidate accounts. Only then does the code look
                                // at the new parent's own account and, further on, the children.
                                if (contactUpdatedParentId.Intersect(RetrievedAccountId).ToList() == null || contactUpdatedParentId.Intersect(RetrievedAccountId).ToList().Count == 0)
                                {
                                    // Second chance: reads the new parent contact's own
                                    // parentcustomerid so that sharing that single account also
                                    // counts as a match.
                                    QueryExpression queryExpressionChildParent = new QueryExpression
                                    {
                                        Distinct = false,
                                        EntityName = "contact",
                                        ColumnSet = new ColumnSet("cp_parentcontact", "parentcustomerid"),
                                        Criteria = {
	  Filters = {
	  new FilterExpression{
	  FilterOperator = LogicalOperator.And,
	  Conditions = {
	    new ConditionExpression("contactid", ConditionOperator.Equal,UpdatedParentChildContactId),
            }
        }
    }
    }
};



                                    DataCollection<Entity> ContactcollectionChildParent = service.RetrieveMultiple(queryExpressionChildParent).Entities;
                                    if (ContactcollectionChildParent != null && ContactcollectionChildParent.Count > 0)
                                    {
                                        if (ContactcollectionChildParent[0].Attributes.Contains("parentcustomerid"))
                                        {
                                            // Appended to the same RetrievedAccountId list, so the
                                            // recheck compares against the parent's primary
                                            // accounts plus its own account.
                                            RetrievedAccountId.Add(Convert.ToString(((EntityReference)ContactcollectionChildParent[0].Attributes["parentcustomerid"]).Id));
                                        }



                                    }
                                  




                                    if (contactUpdatedParentId.Intersect(RetrievedAccountId).ToList() == null || contactUpdatedParentId.Intersect(RetrievedAccountId).ToList().Count == 0)
                                    {
                                        // Example: candidates [A1, A4], new parent primary on [A7]
                                        // with own account A8, so there is no common id and the
                                        // operation is rejected.
                                        throw new InvalidPluginExecutionException("Child and parent must belong to same account.");
                                    }


                                    // Children are realigned only when this operation also sends
                                    // parentcustomerid. The list passed as the parent's accounts
                                    // belongs to the stored parent contact, not to the new one.
                                    if (contactEntity.Attributes.ContainsKey("parentcustomerid"))
                                    {
                                        // mathching childs accounts
                                        MatchingChildsAccounts(contactParentAllAccountIdWithOwn, contactUpdatedParentId, contactParentId, contactId, ChangeParentChildAccountFlag, service);

                                    }




                                }

                      

                            }

                        }
                        else if (contactEntity.Attributes.ContainsKey("parentcustomerid") && !contactEntity.Attributes.ContainsKey("cp_parentcontact"))
                        {
                            // Only parentcustomerid is in the Target here, so the stored parent
                            // relationship stays and no parent check is made in this branch.
                            if (contactEntity.Attributes.ContainsKey("parentcustomerid"))
                            {
                                if (contactEntity.Attributes["parentcustomerid"] != null && Convert.ToString(contactEntity.Attributes["parentcustomerid"]).Trim() != "")
                                {
                                    UpdatedParentAccountId = Convert.ToString(((EntityReference)contactEntity.Attributes["parentcustomerid"]).Id);
                                }
                            }





                            List<string> contactUpdatedParentId = new List<string>();
                            // Same shared-list pattern as above: additions to
                            // contactUpdatedParentId also land in contactAllAccountId.
                            contactUpdatedParentId = contactAllAccountId;

                            // UpdatedParentAccountId starts as "" and is never set to null, so
                            // this append runs every time, adding "" when the Target clears the
                            // account.
                            if (UpdatedParentAccountId != null)
                            {
                                contactUpdatedParentId.Add(UpdatedParentAccountId);
                            }










                            // Children are realigned against the contact's primary accounts plus
                            // its new account, with no parent check first.
                            MatchingChildsAccounts(contactParentAllAccountIdWithOwn, contactUpdatedParentId, contactParentId, contactId, ChangeParentChildAccountFlag, service);










                        }
                    }


                    else

                    {


                        // Same test as the first branch: true whenever the Target carries
                        // cp_parentcontact. The steps up to the children realignment repeat the
                        // first branch, with both the stored parent's and the contact's accounts
                        // known to be non-empty.
                        if ((contactEntity.Attributes.ContainsKey("cp_parentcontact") && contactEntity.Attributes.ContainsKey("parentcustomerid")) ||

                           (contactEntity.Attributes.ContainsKey("cp_parentcontact") && !contactEntity.Attributes.ContainsKey("parentcustomerid")
                           )
                            )
                        {

                            if (contactEntity.Attributes.ContainsKey("parentcustomerid"))
                            {
                                if (contactEntity.Attributes["parentcustomerid"] != null && Convert.ToString(contactEntity.Attributes["parentcustomerid"]).Trim() != "")
                                {
                                    UpdatedParentAccountId = Convert.ToString(((EntityReference)contactEntity.Attributes["parentcustomerid"]).Id);
                                }
                            }
                            if (contactEntity.Attributes.ContainsKey("cp_parentcontact"))
                            {
                                if (contactEntity.Attributes["cp_parentcontact"] != null && Convert.ToString(contactEntity.Attributes["cp_parentcontact"]).Trim() != "")
                                {
                                    UpdatedParentChildContactId = Convert.ToString(((EntityReference)contactEntity.Attributes["cp_parentcontact"]).Id);
                                }
                            }


                            // As above, a cleared parent contact skips validation. The cleared
                            // case is handled by the both-cleared check below.
                            if (UpdatedParentChildContactId != "")
                            {
                                List<string> RetrievedAccountId = new List<string>();
                              
                                List<string> contactUpdatedParentId = new List<string>();


                                if (contactEntity.Attributes.ContainsKey("parentcustomerid"))
                                {
                                    // Shares the list object with contactAllAccountId, as in the
                                    // first branch.
                                    contactUpdatedParentId = contactAllAccountId;
                                    contactUpdatedParentId.Add(UpdatedParentAccountId);
                                }
                                else
                                {
                                    contactUpdatedParentId = contactAllAccountIdWithOwn;
                                }

                         
                                QueryExpression queryExpressionUpdatedParentChild = new QueryExpression
                                {
                                    Distinct = false,
                                    EntityName = "account",
                                    ColumnSet = new ColumnSet("accountid"),
                                    Criteria = {
	  Filters = {
	  new FilterExpression{
	  FilterOperator = LogicalOperator.And,
	  Conditions = {
	    new ConditionExpression("primarycontactid", ConditionOperator.Equal,UpdatedParentChildContactId),
            }
        }
    }
    }
};

                                DataCollection<Entity> AccountcollectionUpdatedParentChild = service.RetrieveMultiple(queryExpressionUpdatedParentChild).Entities;
                                if (AccountcollectionUpdatedParentChild != null && AccountcollectionUpdatedParentChild.Count > 0)
                                {
                                    foreach (var item in AccountcollectionUpdatedParentChild)
                                    {


                                        RetrievedAccountId.Add(item.Attributes["accountid"].ToString());
                                    }
                                }



                             


                                // No common account with the new parent's primary accounts, so the
                                // new parent's own account is tried next.
                                if (contactUpdatedParentId.Intersect(RetrievedAccountId).ToList() == null || contactUpdatedParentId.Intersect(RetrievedAccountId).ToList().Count == 0)
                                {
                                    QueryExpression queryExpressionChildParent = new QueryExpression
                                    {
                                        Distinct = false,
                                        EntityName = "contact",
                                        ColumnSet = new ColumnSet("cp_parentcontact", "parentcustomerid"),
                                        Criteria = {
	  Filters = {
	  new FilterExpression{
	  FilterOperator = LogicalOperator.And,
	  Conditions = {
	    new ConditionExpression("contactid", ConditionOperator.Equal,UpdatedParentChildContactId),
            }
        }
    }
    }
};



                                    DataCollection<Entity> ContactcollectionChildParent = service.RetrieveMultiple(queryExpressionChildParent).Entities;
                                    if (ContactcollectionChildParent != null && ContactcollectionChildParent.Count > 0)
                                    {
                                        if (ContactcollectionChildParent[0].Attributes.Contains("parentcustomerid"))
                                        {
                                            RetrievedAccountId.Add(Convert.ToString(((EntityReference)ContactcollectionChildParent[0].Attributes["parentcustomerid"]).Id));
                                        }



                                    }
                                

 



                                    if (contactUpdatedParentId.Intersect(RetrievedAccountId).ToList() == null || contactUpdatedParentId.Intersect(RetrievedAccountId).ToList().Count == 0)
                                    {
                                        // Same rejection as in the first branch, rewrapped by the
                                        // generic catch before it reaches the caller.
                                        throw new InvalidPluginExecutionException("Child and parent must belong to same account.");
                                    }

                                    // Realign children only when the account is also being changed
                                    // in this operation.
                                    if (contactEntity.Attributes.ContainsKey("parentcustomerid"))
                                    {
                                        // mathching childs accounts
                                        MatchingChildsAccounts(contactParentAllAccountIdWithOwn, contactUpdatedParentId, contactParentId, contactId, ChangeParentChildAccountFlag, service);

                                    }




                                }

                          

                            }
                            
                            
                            // Tracks whether this operation removes both links of the contact at
                            // once, which is the only other case in this branch that reaches
                            // MatchingChildsAccounts.
                            bool targetHasBothParents = false;
                            bool bothParentsCleared = false;

                            // Both keys must be present; a Target that clears only one of the two
                            // fields does not set these flags.
                            if (contactEntity.Attributes.ContainsKey("cp_parentcontact") && contactEntity.Attributes.ContainsKey("parentcustomerid"))
                            {

                                targetHasBothParents = true;

                            

                                    // Each field counts as cleared when it is null or its string
                                    // form trims to empty.
                                    if ((contactEntity.Attributes["cp_parentcontact"] == null || Convert.ToString(contactEntity.Attributes["cp_parentcontact"]).Trim() == "")
                                        && (contactEntity.Attributes["parentcustomerid"] == null || Convert.ToString(contactEntity.Attributes["parentcustomerid"]).Trim() == ""))
                                    {

                                        bothParentsCleared = true;

                                    }


                              
                                

                            }


                            // When both are cleared, UpdatedParentChildContactId is "", so the
                            // validation block above was skipped and contactAllAccountId has not
                            // been extended.
                            if  (targetHasBothParents && bothParentsCleared)
                                {



                                    // The contact's account set is just its primary accounts
                                    // (flagged one removed), without its own account, because the
                                    // Target removes that account.
                                    MatchingChildsAccounts(contactParentAllAccountIdWithOwn, contactAllAccountId, contactParentId, contactId, ChangeParentChildAccountFlag, service);


                                }



                            }

                        else if (contactEntity.Attributes.ContainsKey("parentcustomerid") && !contactEntity.Attributes.ContainsKey("cp_parentcontact"))
                        {



                            // Unlike the first branch, a cleared account resets
                            // UpdatedParentAccountId to "" explicitly and the empty value is never
                            // appended.
                            if (contactEntity.Attributes.ContainsKey("parentcustomerid"))
                            {
                                if (contactEntity.Attributes["parentcustomerid"] != null && Convert.ToString(contactEntity.Attributes["parentcustomerid"]).Trim() != "")
                                {

                                    UpdatedParentAccountId = Convert.ToString(((EntityReference)contactEntity.Attributes["parentcustomerid"]).Id);
                                }

                                else
                                {
                                    UpdatedParentAccountId = "";
                                }

                            }


                        

                            List<string> contactUpdatedParentId = new List<string>();

                            // Again the same list object as contactAllAccountId.
                            contactUpdatedParentId = contactAllAccountId;
                            
                            if (UpdatedParentAccountId != "")
                            {
                                // The duplicate check keeps the list free of repeats when the new
                                // account is already one of the contact's primary accounts.
                                if (!contactUpdatedParentId.Contains(UpdatedParentAccountId))
                                {
                                    contactUpdatedParentId.Add(UpdatedParentAccountId);
                                }
                            }

                            // The contact, with its new account, must share an account with the
                            // stored parent's set (primary accounts plus own). Example: contact
                            // [A1] with new account A9 against parent [A3, A5] is rejected.
                            if (contactUpdatedParentId.Intersect(contactParentAllAccountIdWithOwn).ToList() == null || contactUpdatedParentId.Intersect(contactParentAllAccountIdWithOwn).ToList().Count == 0)
                            {
                                throw new InvalidPluginExecutionException("Child and parent must belong to same account.");
                            }


                            // Reached only after the shared-account check passes, so children are
                            // realigned against the updated account set.
                            MatchingChildsAccounts(contactParentAllAccountIdWithOwn, contactUpdatedParentId, contactParentId, contactId, ChangeParentChildAccountFlag, service);



                        }







                    }

                }
                catch (FaultException<OrganizationServiceFault> ex)
                {

                    Entity e = new Entity("account");
                    e["name"] = "catch";
                    e["description"] = ex.InnerException?.Message;
                    e["description"] = ex.ToString();

                    // Service faults are rewrapped with a "Fault Exception:" prefix and the
                    // original fault kept as the inner exception.
                    throw new InvalidPluginExecutionException(

string.Format("Fault Exception:{0}", ex.Message), ex);

                }

                catch (Exception ex)
                {
                    Entity e = new Entity("account");
                    e["name"] = "final catch";

                    // Every other exception, including the InvalidPluginExecutionException thrown
                    // by the checks above, is rewrapped here. The caller therefore sees messages
                    // such as "Exception: Child and parent must belong to same account."
                    throw new InvalidPluginExecutionException(

    string.Format("Exception: {0}", ex.Message), ex);
                }
                
            }
        }




        /// <summary>
        /// For each contact whose cp_parentcontact points at contactId, it decides whether that
        /// child still shares an account with the contact. If not, depending on
        /// ChangeParentChildAccountFlag and the parent's accounts, it either points the child at
        /// contactParentId or clears its parent link. Children that still share an account are left
        /// untouched. contactAllAccountId is only read here.
        /// </summary>
        public void MatchingChildsAccounts(List<string> contactParentAllAccountId, List<string> contactAllAccountId, string contactParentId, string contactId,bool ChangeParentChildAccountFlag, IOrganizationService service)
        {

            try
            {

            
                // Selects the direct children only; grandchildren are not visited by this method.
                QueryExpression queryExpressionChildsOfContact = new QueryExpression
                {
                    Distinct = false,
                    EntityName = "contact",
                    ColumnSet = new ColumnSet("contactid", "parentcustomerid", "cp_parentcontact"),
                    Criteria = {
	  Filters = {
	  new FilterExpression{
	  FilterOperator = LogicalOperator.And,
	  Conditions = {
	    new ConditionExpression("cp_parentcontact", ConditionOperator.Equal,contactId),
            }
        }
    }
    }
};



                // Each child is decided on its own, and updates are sent one at a time, so a
                // failure part-way leaves earlier children already updated.
                DataCollection<Entity> ContactcollectionChildsOfContact = service.RetrieveMultiple(queryExpressionChildsOfContact).Entities;
                if (ContactcollectionChildsOfContact != null && ContactcollectionChildsOfContact.Count > 0)
                {
                    foreach (var Item in ContactcollectionChildsOfContact)
                    {
                        // Starts from the child's own account. Primary accounts are added only if
                        // this first comparison fails, which saves a query for children whose own
                        // account already matches.
                        List<string> children_PrimaryAccounts = new List<string>();
                        string PersonalizedChildId;
                        if (Item.Attributes.ContainsKey("parentcustomerid"))
                        {

                            children_PrimaryAccounts.Add(Convert.ToString(((EntityReference)Item.Attributes["parentcustomerid"]).Id));
                        }
                        // contactid is requested in the column set and is needed later only as the
                        // filter value for the child's primary accounts.
                        PersonalizedChildId = Item.Attributes["contactid"].ToString();




                        // Example: contact accounts [A1, A9] and child account A9 share an id, so
                        // the child keeps its parent and no further query runs.
                        if (contactAllAccountId.Intersect(children_PrimaryAccounts).ToList() == null || contactAllAccountId.Intersect(children_PrimaryAccounts).ToList().Count == 0)
                        {
                            // The And outer filter wraps a single Or filter with one condition, so
                            // this returns exactly the accounts where the child is primary
                            // contact.
                            QueryExpression queryExpressionAccountOfChild = new QueryExpression
                            {
                                Distinct = false,
                                EntityName = "account",
                                ColumnSet = new ColumnSet("accountid", "primarycontactid"),
                                Criteria =
                    {
                        FilterOperator= LogicalOperator.And,
                             Filters =
                            {
                                  new FilterExpression
                                  {
                                      FilterOperator = LogicalOperator.Or,
                                      Conditions =
                                      {
                                         new ConditionExpression("primarycontactid",ConditionOperator.Equal,PersonalizedChildId),
                                              }
                                                                 }



                                                               }

                                                             }

                            };



                            DataCollection<Entity> AccountCollectionOfChild = service.RetrieveMultiple(queryExpressionAccountOfChild).Entities;
                            if (AccountCollectionOfChild != null && AccountCollectionOfChild.Count > 0)
                            {
                                foreach (var item in AccountCollectionOfChild)
                                {

                                    // Appended after the child's own account, so the list holds
                                    // the own account (if any) followed by all primary accounts.
                                    children_PrimaryAccounts.Add(item.Attributes["accountid"].ToString());

                                }


                                // Still no common account even with the primary accounts, so the
                                // child's link to this contact must change.
                                if (contactAllAccountId.Intersect(children_PrimaryAccounts).ToList() == null || contactAllAccountId.Intersect(children_PrimaryAccounts).ToList().Count == 0)
                                {



                                 

                                    // When false, the child is always detached; when true, it may
                                    // be moved up to the contact's parent.
                                    if(ChangeParentChildAccountFlag)
                                    {
                                        // Without a parent id there is nowhere to move the child,
                                        // so it is detached instead.
                                        if (contactParentId!=null &&  contactParentId.Trim() != "")
                                        {
                                            // The child is moved only if it shares an account with
                                            // the contact's parent (that parent's primary accounts
                                            // plus its own account); otherwise it is detached.
                                            if (contactParentAllAccountId.Intersect(children_PrimaryAccounts).ToList() == null || contactParentAllAccountId.Intersect(children_PrimaryAccounts).ToList().Count == 0)
                                            {
                                             
                                                // Update is skipped when the link is already empty,
                                                // which avoids a needless write.
                                                bool check = Item.GetAttributeValue<EntityReference>("cp_parentcontact") == null;
                                                if (!check)
                                                {
                                                    Item.Attributes["cp_parentcontact"] = null;
                                                    service.Update(Item);
                                                }
                                            }
                                            else
                                            {
                                                // Points the child at the contact's parent. The Guid
                                                // is parsed from the string id, which came from
                                                // Guid.ToString and so parses back. Update also
                                                // sends the other retrieved columns with their read
                                                // values.
                                                Item.Attributes["cp_parentcontact"] = new EntityReference("contact", new Guid(contactParentId));
                                                service.Update(Item);
                                            }


                                        }
                                        else
                                        {
                                            // No parent to move to, so the child is detached if it
                                            // still has a link.
                                            bool check = Item.GetAttributeValue<EntityReference>("cp_parentcontact") == null;
                                            if (!check)
                                            {
                                                Item.Attributes["cp_parentcontact"] = null;
                                                service.Update(Item);
                                            }
                                        }

                                       
                                    }
                                    else
                                    {
                                        // Setting is off, so a child with no common account is
                                        // simply detached.
                                        bool check = Item.GetAttributeValue<EntityReference>("cp_parentcontact") == null;
                                        if (!check)
                                        {
                                            Item.Attributes["cp_parentcontact"] = null;
                                            service.Update(Item);
                                        }
                                    }
                                   

                                  


                                }






                            }
                            else
                            {

                                // Here the child is primary on no account, so only its own account
                                // (if any) is in children_PrimaryAccounts. The same decision as
                                // above is made on that smaller set.
                                if(ChangeParentChildAccountFlag)
                                {

                                    if (contactParentId!=null && contactParentId.Trim() != "")
                                    {
                                        // Example: parent accounts [A3, A5] and child account A5
                                        // match, so the child is moved under contactParentId; with
                                        // child account A8 it would be detached.
                                        if (contactParentAllAccountId.Intersect(children_PrimaryAccounts).ToList() == null || contactParentAllAccountId.Intersect(children_PrimaryAccounts).ToList().Count == 0)
                                        {
                                            bool check = Item.GetAttributeValue<EntityReference>("cp_parentcontact") == null;
                                            if (!check)
                                            {
                                                Item.Attributes["cp_parentcontact"] = null;
                                                service.Update(Item);
                                            }
                                 
                                        }
                                        else
                                        {
                                         
                                            // Same move as above: the child's parent link becomes
                                            // the contact's parent, and the whole retrieved child
                                            // record is written back.
                                            Item.Attributes["cp_parentcontact"] = new EntityReference("contact", new Guid(contactParentId));
                                            service.Update(Item);
                                        }


                                    }
                                    else
                                    {
                                        // No parent id, so the child is detached if linked.
                                        bool check = Item.GetAttributeValue<EntityReference>("cp_parentcontact") == null;
                                        if (!check)
                                        {
                                            Item.Attributes["cp_parentcontact"] = null;
                                            service.Update(Item);
                                        }
                                    }
                                   

                                  }
                                  else
                                  {

                                      // Setting off: the child is detached, with the same skip
                                      // when the link is already empty.
                                      bool check = Item.GetAttributeValue<EntityReference>("cp_parentcontact") == null;
                                      if (!check)
                                      {
                                          Item.Attributes["cp_parentcontact"] = null;
                                          service.Update(Item);
                                      }
                                }



                            }











                        }
                    }
                }



            }

            catch(Exception)
            {
                // Rethrows with the original stack. The exception then reaches Execute's catch
                // blocks, which wrap it with a message prefix.
                throw;
            }



        }



    }
}
