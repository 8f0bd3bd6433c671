/*
 * A plug-in that emails approval notices to each contact listed in a comma-separated field on the
 * triggering record. For each contact ID it builds an email from the calling user to that contact.
 * It finds a template ID on the first portal-URL record, or else by a fixed template title. It
 * then puts a link into the contact's portal-URL field so the template can render it, sends the
 * email from the template, and puts the old field value back. Errors are rethrown as plug-in
 * execution exceptions.
 */
using System;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace PortalApprovalPlugin
{
    public class PortalApprovalPlugin : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracingService =
                (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context =
                (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Only entity targets are handled; any other message shape returns without doing
            // anything.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                IOrganizationServiceFactory serviceFactory =
                    (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Calls made through this service run as the user who triggered the plug-in.
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

                try
                {
                    Entity entity = (Entity)context.InputParameters["Target"];
                    Guid id = entity.Id;
                    // The list is processed only when the attribute is present, non-null and not
                    // an empty string.
                    if (entity.Attributes.Contains("new_listofselectedcontacts") && entity.Attributes["new_listofselectedcontacts"] != null && Convert.ToString(entity.Attributes["new_listofselectedcontacts"]) != "")
                    {
                        {

                       
                            String selectedContacts = Convert.ToString(entity.Attributes["new_listofselectedcontacts"]);
                            // Each entry must be a GUID. An empty entry, such as the one after a
                            // trailing comma, makes Guid.Parse throw, and the general handler
                            // below turns that into a plug-in exception.
                            String[] conts = selectedContacts.Split(',');
                            var loggedInUserId = context.UserId;

                            for (int i = 0; i < conts.Length; i++)
                            {
                                Guid contactId = Guid.Parse(conts[i]);

                                // The sender party is the calling user and the recipient party is
                                // the current contact. Each email has exactly one of each.
                                Entity fromparty = new Entity("activityparty");
                                fromparty["partyid"] = new EntityReference("systemuser", loggedInUserId);

                                Entity toparty = new Entity("activityparty");
                                toparty["partyid"] = new EntityReference("contact", contactId);

                                Entity email = new Entity("email");
                                email.LogicalName = "email";
                                email["to"] = new Entity[] { toparty };
                                email["from"] = new Entity[] { fromparty };
                                email["actualdurationminutes"] = 1;


                                // This query has no conditions and is rerun for every contact, and
                                // only the first returned record is read.
                                QueryExpression qExp = new QueryExpression
                                {
                                    EntityName = "new_portalurl",
                                    ColumnSet = new ColumnSet("cp_userapprovaltemplate", "new_name"),
                                    Criteria = new FilterExpression()
                                };
                                DataCollection<Entity> enc = service.RetrieveMultiple(qExp).Entities;
                                // Both values are reset on each pass. With no portal-URL record,
                                // the template falls back to the title lookup and the link's href
                                // is just the query string.
                                string portalname = string.Empty;
                                string templateid = "";

                                if (enc.Count > 0)
                                {
                                    if (enc[0].Attributes.Contains("new_name"))
                                    {
                                        portalname = enc[0].Attributes["new_name"].ToString();
                                    }
                                    if (enc[0].Attributes.Contains("cp_userapprovaltemplate"))
                                    {
                                        templateid = enc[0].Attributes["cp_userapprovaltemplate"].ToString();
                                    }

                                }

                                // This fallback applies when the portal-URL record has no template
                                // value or there is no such record.
                                if (templateid == null || templateid == "")
                                {
                                    qExp = new QueryExpression
                                    {
                                        EntityName = "template",
                                        ColumnSet = new ColumnSet("templateid", "templatetypecode", "title"),
                                        Criteria = new FilterExpression()
                                    };
                                    qExp.Criteria.AddCondition("title", ConditionOperator.Equal, "Torvilia Customer Portal User Approval Template");
                                    EntityCollection ents = service.RetrieveMultiple(qExp);
                                    if (ents.Entities.Count > 0)
                                    {
                                        templateid = ents[0].Attributes["templateid"].ToString();
                                    }
                                }




                                // When no template is found either way, this contact is skipped
                                // and gets no email and no field change.
                                if (templateid != null && templateid != "")
                                {
                                    //Get Contact Portal Url and update it with template variable
                                    Entity oContact = service.Retrieve("contact", contactId, new ColumnSet("contactid", "new_portalurl"));
                                    // The original field value is saved so it can be restored
                                    // after sending. A missing attribute is restored as an empty
                                    // string.
                                    string oportalurl = "";
                                    if (oContact.Attributes.Contains("new_portalurl"))
                                    {
                                        oportalurl = Convert.ToString(oContact.Attributes["new_portalurl"]);
                                    }
                                    // For example, a new_name of "portal" gives an href of
                                    // "portal?scp-approved=1".
                                    portalname = portalname + "?scp-approved=1";
                                    oContact["new_portalurl"] = "<a target='_blank' href='" + portalname + "'>here</a>";
                                    // The link has to be saved on the contact before sending,
                                    // because the template is rendered against the contact named
                                    // as the regarding record.
                                    service.Update(oContact);

                                    //Now Send Email
                                    Guid retTemplateId = new Guid(templateid);
                                    SendEmailFromTemplateRequest sendEmail = new SendEmailFromTemplateRequest
                                    {
                                        Target = email,
                                        TemplateId = retTemplateId,
                                        RegardingId = contactId,
                                        RegardingType = "contact"
                                    };
                                    // This step needs both the saved link and a template ID parsed
                                    // as a GUID. A value that is not a GUID makes the constructor
                                    // above throw.
                                    service.Execute(sendEmail);

                                    //Reset contact portal url
                                    try
                                    {
                                        // This restore is reached only when the send succeeds. It
                                        // writes back whatever the contact held before the link
                                        // was set.
                                        oContact["new_portalurl"] = oportalurl;
                                        service.Update(oContact);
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
               
                catch (FaultException<OrganizationServiceFault> e)
                {
                    // Service faults are wrapped without tracing, so that they surface to the
                    // caller as a plug-in error.
                    throw new InvalidPluginExecutionException("An error occurred in the Approval plug-in.", e);
                }

                catch (Exception ex)
                {
                    // Other exceptions, including GUID parse failures, are traced before being
                    // wrapped with their message.
                    tracingService.Trace("sending email process: {0}", ex.ToString());

                    throw new InvalidPluginExecutionException(string.Format("Handling custom exception : {0}", ex.Message), ex);
                }
            }
        }
    }
}
