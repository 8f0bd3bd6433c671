/*
 * When a contact record arrives as the plug-in target with new_haveportalaccount set to true, the
 * code finds the contact's cp_contactaccess record and, unless its cp_name flag is true, sends the
 * contact an email built from a template. The template id comes from the first new_portalurl
 * record's cp_portaluseraccesstemplate column, or else from a template looked up by title. The
 * same new_portalurl record supplies the portal domain, which is written to the contact as a link
 * before the email is sent. Once the send returns a response, the cp_contactaccess record is
 * deleted. Errors leave as InvalidPluginExecutionException.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;

namespace SendCustomerAccessMail
{
    public class SendCustomerAccessMail : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // The plug-in only acts when Target is an Entity. For a target of any other type, such
            // as an EntityReference, it does nothing.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {

                IOrganizationServiceFactory factory = (IOrganizationServiceFactory)
                    serviceProvider.GetService(typeof(IOrganizationServiceFactory));

                // Service calls run as the user who triggered the event, so that user's privileges
                // apply, and the same id is used as the email sender.
                IOrganizationService service = factory.CreateOrganizationService(context.UserId);
                try
                {
                    Entity targetContact = (Entity)context.InputParameters["Target"];
                    // The indexer throws if contactid is missing from the target. The general
                    // catch below turns that into an InvalidPluginExecutionException.
                    string contactId = targetContact.Attributes["contactid"].ToString();
                    Guid ownerId = context.UserId;
                    string emailTemplateId = "";
                    // The flag is read only from the incoming target. If this request does not
                    // carry new_haveportalaccount, no email is considered.
                    if (targetContact.Attributes.Contains("new_haveportalaccount"))
                    {
                        bool new_haveportalaccount = Convert.ToBoolean(targetContact.Attributes["new_haveportalaccount"]);
                        if (new_haveportalaccount == true)
                        {
                            // This defaults to false, so an access record with no cp_name value
                            // still leads to a send.
                            bool cp_name = false;
                            // The query matches every cp_contactaccess record for this contact,
                            // but only the first one returned is used below.
                            QueryExpression contactaccess = new QueryExpression
                            {
                                Distinct = false,
                                EntityName = "cp_contactaccess",
                                ColumnSet = new ColumnSet
                            (
                                "cp_contactaccessid",
                                "cp_name",
                               "cp_contactid"
                            ),
                                Criteria =
                            {
                                Filters =
                                {
                                    new FilterExpression
                                    {
                                        FilterOperator = LogicalOperator.And,
                                        Conditions =
                                        {
                                            new ConditionExpression("cp_contactid", ConditionOperator.Equal, contactId),
                                        },
                                    },
                                },
                            },
                            };

                            DataCollection<Entity> contactAccessCollection = service.RetrieveMultiple(contactaccess).Entities;
                            // With no access record for the contact, nothing is sent.
                            if (contactAccessCollection != null && contactAccessCollection.Count > 0)
                            {
                                // The id is kept so that this exact record can be deleted after a
                                // successful send.
                                Guid guidContactAccessId = Guid.Parse(contactAccessCollection[0].Attributes["cp_contactaccessid"].ToString());

                                if (contactAccessCollection[0].Attributes.Contains("cp_name"))
                                {
                                    cp_name = Convert.ToBoolean(contactAccessCollection[0].Attributes["cp_name"]);
                                }
                                // A cp_name value of true stops the send for this contact.
                                if (cp_name == false)
                                {
                                    Guid recid = Guid.Parse(contactId.ToString());
                                    string portaldomain = "";
                                    // The sender activity party points at the triggering user. The
                                    // recipient party built below points at the contact.
                                    Entity[] from =
                                    {
                                        new Entity("activityparty")  
                                        { 
                                            Attributes =  
                                                { 
                                                    { 
                                                        "partyid",  
                                                        new EntityReference("systemuser", ownerId) 
                                                    }  
                                                } 
                                        }
                                    };
                                    Entity[] to =
                                    {
                                        new Entity("activityparty")
                                        { 
                                            Attributes =  
                                                { 
                                                    { 
                                                        "partyid",  
                                                        new EntityReference("contact", recid) 
                                                    }  
                                                } 
                                        }
                                    };
                                    Entity email = new Entity("email");

                                    email.LogicalName = "email";
                                    email["to"] = to;
                                    email["from"] = from;
                                    email.Attributes.Add("actualdurationminutes", 1);

                                    // The empty criteria return every new_portalurl record. No
                                    // ordering is set, so when several exist, whichever comes
                                    // first supplies the template and domain.
                                    QueryExpression portalURLSetting = new QueryExpression
                                    {
                                        EntityName = "new_portalurl",
                                        ColumnSet = new ColumnSet
                                        (
                                            "cp_portaluseraccesstemplate",
                                            "new_name"
                                        ),
                                        Criteria = new FilterExpression()
                                    };

                                    DataCollection<Entity> settingAccessCollection = service.RetrieveMultiple(portalURLSetting).Entities;
                                    // If no settings record exists, emailTemplateId and
                                    // portaldomain both stay empty. The template then comes from
                                    // the title lookup, and the link gets an empty href.
                                    if (settingAccessCollection.Count > 0)
                                    {
                                        if (settingAccessCollection[0].Attributes.Contains("cp_portaluseraccesstemplate"))
                                        {
                                            emailTemplateId = settingAccessCollection[0].Attributes["cp_portaluseraccesstemplate"].ToString();
                                        }

                                        if (settingAccessCollection[0].Attributes.Contains("new_name"))
                                        {
                                            portaldomain = settingAccessCollection[0].Attributes["new_name"].ToString();
                                        }
                                    }
                                    // The fallback runs only when the settings record gave no
                                    // template id.
                                    if (emailTemplateId == null || emailTemplateId == "")
                                    {
                                        
                                        //Fall back to the default customer portal access email template, looked up by its title
                                        QueryExpression queryTemplatecont = new QueryExpression();
                                        queryTemplatecont.EntityName = "template";
                                        queryTemplatecont.ColumnSet = new ColumnSet("templateid", "templatetypecode", "title");
                                        queryTemplatecont.Criteria = new FilterExpression();
                                        queryTemplatecont.Criteria.AddCondition("title", ConditionOperator.Equal, "Torvilia Customer Portal Access Template");
                                        EntityCollection entityColTemplatecont = service.RetrieveMultiple(queryTemplatecont);
                                        if (entityColTemplatecont.Entities.Count > 0)
                                        {
                                            // If several templates share the title, the first one
                                            // returned is used.
                                            emailTemplateId = entityColTemplatecont[0].Attributes["templateid"].ToString();
                                        }
                                    }


                                    // If neither lookup found a template, the contact is not
                                    // updated, no email is sent, and the access record remains, so
                                    // a later update with the flag set can try again.
                                    if (emailTemplateId != null && emailTemplateId != "")
                                    {


                                        // Only contactid and new_portalurl are retrieved, so the
                                        // update below writes back just the link column. For
                                        // example, a domain value D is stored as <a
                                        // target='_blank' href='D'>here</a>.
                                        Entity upContact = service.Retrieve("contact", recid, new ColumnSet("contactid", "new_portalurl"));
                                        upContact["new_portalurl"] = "<a target='_blank' href='" + portaldomain + "'>here</a>";

                                        // The contact is updated before the email request is
                                        // executed.
                                        service.Update(upContact);

                                        // Guid.Parse throws a FormatException if the stored
                                        // template value is not a GUID. That exception reaches the
                                        // general catch.
                                        Guid templateId = Guid.Parse(emailTemplateId);
                                        // The request builds the email body from the template for
                                        // the contact named as regarding. It takes the from and to
                                        // parties from the prepared email entity.
                                        Microsoft.Crm.Sdk.Messages.SendEmailFromTemplateRequest emailTemplateReq = new SendEmailFromTemplateRequest
                                        {
                                            Target = email,
                                            TemplateId = templateId,
                                            RegardingId = recid,
                                            RegardingType = "contact"
                                        };

                                        try
                                        {
                                            // A failure in the send call is rethrown unchanged.
                                            // The outer handlers then wrap it.
                                            SendEmailFromTemplateResponse emailUsingTemplateResp = (SendEmailFromTemplateResponse)service.Execute(emailTemplateReq);

                                            // The access record is deleted only after the send
                                            // returns a response. Later updates of this contact
                                            // then find no record and send nothing, so each access
                                            // record yields at most one email.
                                            if (emailUsingTemplateResp != null)
                                            {
                                                //checking the mail is sent or not
                                                service.Delete("cp_contactaccess", guidContactAccessId);
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            throw;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
                {
                    Entity acc = new Entity("account");
                    acc["name"] = "catch";
                    // Organization service faults are reported with a fixed message, and the fault
                    // is kept as the inner exception.
                    throw new InvalidPluginExecutionException("An error occurred in the  plug-in.", ex);
                }
                catch (Exception ex)
                {
                    Entity acc = new Entity("account");

                    // Any other exception is reported with its own message included and is kept as
                    // the inner exception.
                    throw new InvalidPluginExecutionException(String.Format("Handling custom exception : {0}", ex.Message), ex);
                }
            }
        }

    }

}
