/*
 * Creates a contact approval record when a contact comes from the portal and its approval choice
 * has one specific value. The plug-in takes the contact id from the Target entity, re-reads the
 * two flag columns from the stored contact, and creates one new_contactapproval record only when
 * both checks pass. Any failure is wrapped in an InvalidPluginExecutionException.
 */
using System;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
namespace PortalSingleApprovalPlugin
{
    public class PortalSingleApprovalPlugin : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service runs as context.UserId, so the retrieve and the create use that user's
            // permissions.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
            // Targets that are not a full Entity, such as an EntityReference, skip all work.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                try
                {
                    Entity contact = (Entity)context.InputParameters["Target"];
                    ColumnSet columns = new ColumnSet();
                    columns.AddColumn("new_fromportal");
                    columns.AddColumn("new_approval");
                    // The stored record is read because the Target can hold only the changed
                    // attributes.
                    Entity contactRecord = service.Retrieve("contact", contact.Id, columns);
                    // Each missing or null attribute short-circuits the check before the cast.
                    if (contactRecord.Attributes.Contains("new_fromportal") && contactRecord.Attributes["new_fromportal"] != null
                        && Convert.ToBoolean(contactRecord.Attributes["new_fromportal"])
                        && contactRecord.Attributes.Contains("new_approval") && contactRecord.Attributes["new_approval"] != null
                        && ((OptionSetValue)contactRecord.Attributes["new_approval"]).Value == 100000102)
                    {
                        Entity record = new Entity("new_contactapproval");
                        // The id is stored as text in a field that holds a list of contacts.
                        record["new_listofselectedcontacts"] = contact.Id.ToString();
                        service.Create(record);
                    }
                }
                catch (FaultException<OrganizationServiceFault> ex)
                {
                    // Platform faults are rethrown with a fixed message and are not traced.
                    throw new InvalidPluginExecutionException("An error occurred in the single Approval plug-in.", ex);
                }
                catch (Exception exception)
                {
                    // Other errors are traced first, then rethrown with their message.
                    tracer.Trace("sending email process: {0}", exception.ToString());
                    throw new InvalidPluginExecutionException($"Handling custom exception : {exception.Message}", exception);
                }
            }          
        }
    }
}
