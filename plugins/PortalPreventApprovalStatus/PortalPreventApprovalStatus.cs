/*
 * Stops a contact update from setting new_approval to option 100000101 when the stored contact
 * already has new_haveportalaccount true and new_approval at 100000102. The incoming Target
 * supplies the new value, and a Retrieve supplies the stored values, so the comparison only sees
 * the old state if the plug-in runs before the change is saved. Every failure is rethrown as
 * InvalidPluginExecutionException, which the platform shows to the user in place of completing the
 * request.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.ServiceModel;

namespace PortalPreventApprovalStatus
{
    public class PortalPreventApprovalStatus : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            //Extract the tracing service for use in debugging sandboxed plug-ins.
            ITracingService tracingService =
                (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // Obtain the execution context service from the service provider.
            IPluginExecutionContext context = (IPluginExecutionContext)
                serviceProvider.GetService(typeof(IPluginExecutionContext));

            // Obtain the organization service reference.
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)
                serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service acts as context.UserId, so the Retrieve below is bounded by that user's
            // read privileges.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            // The InputParameters collection contains all the data passed in the message request.
            if (context.InputParameters.Contains("Target") &&
                context.InputParameters["Target"] is Entity)
            {
                try
                {
                    Entity currentContact = (Entity)context.InputParameters["Target"];

                    // Target only carries the attributes being sent, so if new_approval is absent,
                    // null or any other option, nothing is checked.
                    if (currentContact.Attributes.Contains("new_approval") && currentContact.Attributes["new_approval"] != null && ((OptionSetValue)currentContact.Attributes["new_approval"]).Value == 100000101)
                    {
                        ColumnSet contactColumns = new ColumnSet();
                        contactColumns.AddColumn("new_haveportalaccount");
                        contactColumns.AddColumn("new_approval");

                        // Only the two columns tested below are fetched.
                        Entity retrievedContact = service.Retrieve("contact", currentContact.Id, contactColumns);

                        // Example: stored portal flag true and stored approval 100000102, with
                        // incoming 100000101, throws; a stored flag of false or any other stored
                        // approval lets the update through.
                        if (retrievedContact.Attributes.Contains("new_haveportalaccount") && retrievedContact.Attributes["new_haveportalaccount"] != null && Convert.ToBoolean(retrievedContact.Attributes["new_haveportalaccount"]) && retrievedContact.Attributes.Contains("new_approval") && retrievedContact.Attributes["new_approval"] != null && ((OptionSetValue)retrievedContact.Attributes["new_approval"]).Value == 100000102)
                        {
                            throw new InvalidPluginExecutionException("You can not change the approval status. You can directly disable portal access from enable portal field.");
                        }
                    }
                }
                catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
                {
                    throw new InvalidPluginExecutionException("An error occurred in the single Approval plug-in.", ex);
                }
                catch (Exception ex)
                {
                    // The exception thrown above also lands here, so the user sees its text after
                    // the "Customer Portal Plugin: " prefix, and the inner exception is not kept.
                    throw new InvalidPluginExecutionException(String.Format("Customer Portal Plugin: {0}", ex.Message));
                }
            }
        }
    }
}
