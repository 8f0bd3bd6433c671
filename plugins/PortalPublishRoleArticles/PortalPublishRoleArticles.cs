/*
 * Handles an Associate message: when the relationship is cp_new_role_kbarticle, each kbarticle
 * among the related records has its statecode read and is stepped forward to state 3, passing
 * through state 2 if it starts at 1. Reads and updates run through an organization service acting
 * as the calling user. Any failure is rethrown as an InvalidPluginExecutionException with a
 * "Customer Portal" prefix.
 */
using System;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace PortalPublishRoleArticles
{
    public class PortalPublishRoleArticles : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracer =
                (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context =
                (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory =
                (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // The service is created for context.UserId, so the retrieves and updates below
                // run with the calling user's permissions.
                IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

            if (context.MessageName == "Associate" && context.InputParameters.Contains("Relationship") &&
                    context.InputParameters["Relationship"] is Relationship)
            {
                try
                {
                    Relationship relationship = context.InputParameters["Relationship"] as Relationship;
                    // ToLower makes the schema-name check case-insensitive, and RelatedEntities
                    // must be present before it is read and cast.
                    if (relationship.SchemaName.ToLower() == "cp_new_role_kbarticle" &&
                        context.InputParameters.Contains("RelatedEntities")){

                        EntityReferenceCollection relatedEntities = context.InputParameters["RelatedEntities"] as EntityReferenceCollection;
                        // Records of any other entity type in the collection are skipped.
                        foreach (EntityReference entityReference in relatedEntities)
                        if (entityReference.LogicalName == "kbarticle")
                        {
                            Guid id = entityReference.Id;
                            // Only statecode is fetched, and the same entity object is reused for
                            // the updates, so each update sends just its id and statecode.
                            ColumnSet columns = new ColumnSet("statecode");
                            Entity kbarticle = service.Retrieve("kbarticle", id, columns);
                            int stateCode = ((OptionSetValue)kbarticle.Attributes["statecode"]).Value;

                            // A record at state 1 takes two updates, 1 to 2 and then 2 to 3, while
                            // one at state 2 takes a single update. State 3 or any other value is
                            // left unchanged.
                            if (stateCode == 1)
                            {
                                kbarticle["statecode"] = new OptionSetValue(2);
                                service.Update(kbarticle);
                                kbarticle["statecode"] = new OptionSetValue(3);
                                service.Update(kbarticle);
                            }
                            else if(stateCode == 2)
                            {
                                kbarticle["statecode"] = new OptionSetValue(3);
                                service.Update(kbarticle);
                            }
                            
                        }
                    }
                }
                catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
                {
                    // Both catch blocks prefix the message the same way and rethrow it as the
                    // plugin exception type.
                    throw new InvalidPluginExecutionException(string.Format("Customer Portal: {0}", ex.Message));
                }
                catch (Exception ex)
                {
                    throw new InvalidPluginExecutionException(string.Format("Customer Portal: {0}", ex.Message));
                }
            }            
        }
    }
}
