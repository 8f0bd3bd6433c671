/*
 * Runs when records are associated and, for the role and knowledge article relationship only,
 * moves each linked knowledge article through two state updates. The relationship and related
 * references come from the message's input parameters, and each article is read and then written
 * back through one organization service. An article whose state is 5 stops the whole association
 * with an error naming its title. Every failure leaves as an InvalidPluginExecutionException whose
 * message starts with "Customer Portal:".
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel;



namespace PortalPublishRoleKBArticles
{
    public class PortalPublishRoleKBArticles : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            

            ITracingService tracingService =
                    (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            IPluginExecutionContext context =
                (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            IOrganizationServiceFactory serviceFactory =
                (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
           
            // Because the service is created for context.UserId, every retrieve and update runs
            // with the calling user's permissions.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

            if (context.MessageName == "Associate")
            {
                if (context.InputParameters.Contains("Relationship"))
                {
                    if (context.InputParameters["Relationship"] is Relationship)
                    {
                        try
                        {
                            Relationship rs = context.InputParameters["Relationship"] as Relationship;

                            // The schema name is lowercased before the comparison, so a
                            // differently cased name in the message still matches.
                            if (rs.SchemaName.ToLower() == "cp_new_role_knowledgearticle")
                            {
                                if (context.InputParameters.Contains("RelatedEntities"))
                                {
                                    EntityReferenceCollection KbArticles = context.InputParameters["RelatedEntities"] as EntityReferenceCollection;
                                    // References of any other entity type are skipped. The loop
                                    // stops at the first article that throws, after the earlier
                                    // articles have already been updated.
                                    foreach (EntityReference KbArticle in KbArticles)
                                    if (KbArticle.LogicalName == "knowledgearticle")
                                    {
                                        Guid KbArticleId = KbArticle.Id;
                                        ColumnSet kbArticleColumns = new ColumnSet(new String[] { "statecode", "title" });
                                        Entity kbArticle = service.Retrieve("knowledgearticle", KbArticleId, kbArticleColumns);

                                        int state = ((OptionSetValue)kbArticle.Attributes["statecode"]).Value;
                                        // The error text calls state 5 Archived. Such an article
                                        // is never updated.
                                        if (state == 5)
                                        {
                                            string title = Convert.ToString(kbArticle.Attributes["title"]);
                                            throw new InvalidPluginExecutionException(string.Format("Can't add Article '{0}' as it is already Archived", title));
                                        }

                                        // The retrieved entity is written back twice, first with
                                        // state 1 and then with state 3. Each update also resends
                                        // the retrieved title.
                                        kbArticle["statecode"] = new OptionSetValue(1);
                                        service.Update(kbArticle);

                                        kbArticle["statecode"] = new OptionSetValue(3);
                                        service.Update(kbArticle);


                                    }
                                }
                            }
                        }
                        catch (FaultException<OrganizationServiceFault> ex)
                        {
                            throw new InvalidPluginExecutionException(string.Format("Customer Portal: {0}", ex.Message));
                        }
                        catch (Exception ex)
                        {
                            // The archived-article exception thrown above is caught here too, so
                            // its message reaches the user with the "Customer Portal:" prefix.
                            throw new InvalidPluginExecutionException(string.Format("Customer Portal: {0}", ex.Message));
                        }

                    }

                }
            }
        }
    }
}
