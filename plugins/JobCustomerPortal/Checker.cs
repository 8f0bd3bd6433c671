/*
 * Workflow step that refreshes the stored license for the customer-portal product and makes sure
 * its scheduler record exists. It reads the product's row from new_briritiadata, looks up the
 * calling user's time zone name, and sends the row's values and that name to the license service
 * over SOAP. The JSON reply is parsed into GetTrialPluginResponse and, on success, written back
 * into the same row, so the next run sends the refreshed values. Failures in the license exchange
 * are swallowed, so the scheduler check at the end runs either way.
 */
using System;
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Text;
namespace JobCustomerPortal
{
    public sealed class Checker : CodeActivity
    {
        protected override void Execute(CodeActivityContext executionContext)
        {
            IWorkflowContext workflowContext = executionContext.GetExtension<IWorkflowContext>();
            IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
            // The organization service acts as the user the workflow runs for, so every query and
            // update below is subject to that user's privileges.
            IOrganizationService orgService = serviceFactory.CreateOrganizationService(workflowContext.UserId);
            string key = "";
            string sku = "";

            #region insert plugin data in jetty data entity
            if (workflowContext.InputParameters.Contains("Target") && workflowContext.InputParameters["Target"] is Entity)
            {
                var e = (Entity)workflowContext.InputParameters["Target"];
            }
            // Only rows whose new_product equals the product string are read; the exchange below
            // uses just the first match, result[0].
            var query = new QueryExpression()
            {
                Distinct = false,
                EntityName = "new_briritiadata",
                ColumnSet = new ColumnSet(new string[] { "new_product", "new_value", "new_tempdata" }),
                Criteria = new FilterExpression
                {
                    Conditions =
                {
                    new ConditionExpression("new_product", ConditionOperator.Equal, "DynamicCRM-customer-portal-WordPress")
                }
                }
            };
            var Query = query;
            var result = orgService.RetrieveMultiple(Query).Entities;
            if (result.Count > 0)
            {
                ChannelFactory<DCRMPluginLicenseIService> channelFactory = null;
                DCRMPluginLicenseIService client = null;
                try
                {
                    var User = workflowContext.UserId.ToString();
                    // timezone starts as the user id text and is replaced by a time zone standard
                    // name only when all three user settings are present and non-null and a
                    // definition is found, so the service may receive either form.
                    string timezone = workflowContext.UserId.ToString();
                    if (User.Contains("{"))
                    {
                        User = User.Substring(1, User.Length - 2);
                    }
                    query = new QueryExpression()
                    {
                        EntityName = "usersettings",
                        ColumnSet = new ColumnSet(new string[] { "dateformatstring", "localeid", "timezonecode" }),
                        Criteria = new FilterExpression
                        {
                            Conditions =
                {
                    new ConditionExpression("systemuserid", ConditionOperator.Equal, User)
                }
                        }
                    };
                    var Query1 = query;
                    var Result = orgService.RetrieveMultiple(Query1).Entities;
                    if (Result[0].Attributes.Contains("dateformatstring") && Result[0].Attributes["dateformatstring"] != null && Result[0].Attributes.Contains("localeid") && Result[0].Attributes["localeid"] != null && Result[0].Attributes.Contains("timezonecode") && Result[0].Attributes["timezonecode"] != null)
                    {
                        var localeid = Convert.ToString(Result[0].Attributes["localeid"]);
                        var timezonecode = Convert.ToInt32(Result[0].Attributes["timezonecode"]);
                        QueryExpression qsys = new QueryExpression("timezonedefinition");
                        qsys.ColumnSet = new ColumnSet("standardname");
                        qsys.Criteria.AddCondition("timezonecode", ConditionOperator.Equal, timezonecode);
                        EntityCollection results = orgService.RetrieveMultiple(qsys);
                        // Zero or several definitions for the code leave timezone as the user id
                        // text.
                        if (results.Entities.Count == 1)
                        {
                            timezone = results.Entities[0]["standardname"].ToString();
                        }
                    }

                    #region client handling
                    // These attributes are read with the indexer, so a row missing one of them
                    // throws and the exchange ends in the catch below.
                    Guid id = new Guid(result[0].Attributes["new_briritiadataid"].ToString());
                    key = result[0].Attributes["new_value"].ToString();
                    var sku1 = result[0].Attributes["new_product"].ToString();
                    var encryptedData = "";
                    if (result[0].Attributes.Contains("new_tempdata") && result[0].Attributes["new_tempdata"] != null)
                    {
                        encryptedData = Convert.ToString(result[0].Attributes["new_tempdata"]);
                    }
                    sku = sku1;
                    EndpointAddress address = new EndpointAddress("https://license.example/DCRMPluginLicense.svc");
                    // Keep-alive is turned off, so the HTTPS connection is not held open for reuse
                    // after the call.
                    HttpsTransportBindingElement _element = new HttpsTransportBindingElement() { KeepAliveEnabled = false };
                    CustomBinding binding = new CustomBinding(_element);
                    channelFactory = new ChannelFactory<DCRMPluginLicenseIService>(binding, address);
                    client = channelFactory.CreateChannel();
                    // The arguments fill the contract's encryptedData, templicensekey and
                    // crmzoneid in that order: the stored new_value, the new_tempdata text (empty
                    // when absent) and the time zone name.
                    var strReturn = client.AddPluginLicenseKey(key, encryptedData, timezone);
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(GetTrialPluginResponse));
                    // The reply string is a JSON document; its UTF-8 bytes are read into
                    // GetTrialPluginResponse, whose property names must match the JSON keys.
                    MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(strReturn));
                    var _Response = (GetTrialPluginResponse)ser.ReadObject(stream); ;
                    // Only a successful reply rewrites the row: EncryptedData goes to new_value,
                    // SKU to new_product and LicenseKey to new_tempdata, so a returned SKU other
                    // than the product string stops the query above from finding this row next
                    // time.
                    if(_Response.IsSuccess==true)
                    {
                        var entity = orgService.Retrieve("new_briritiadata", id, new ColumnSet(new string[] { "new_product", "new_value", "new_tempdata" }));
                        entity["new_value"] = _Response.EncryptedData;
                        entity["new_product"] = _Response.SKU;
                        entity["new_tempdata"] = _Response.LicenseKey;
                        orgService.Update(entity);
                    }
                    #endregion

                }
                catch (Exception ex)
                {
                    // Any failure in the lookup, the call or the parsing ends here without
                    // rethrowing, so the workflow continues to the scheduler check.
                    channelFactory?.Abort();
                }
                finally
                {
                    channelFactory?.Close();
                }
            }

            #endregion
            #region Insert Schedular



            var query1 = new QueryExpression()
            {
                Distinct = false,
                EntityName = "new_briritiajobscheduler",
                ColumnSet = new ColumnSet(new string[] { "new_briritiajobschedulerid", "new_name" }),
                Criteria = new FilterExpression
                {
                    Conditions =
                {
                    new ConditionExpression("new_name", ConditionOperator.Equal, "Scheduler DynamicCRM-customer-portal-WordPress")
                }
                }
            };
            var Query2 = query1;
            var result1 = orgService.RetrieveMultiple(Query2).Entities;
            // Creates the named scheduler row only when none exists, so repeated runs add no
            // duplicates.
            if (result1.Count <= 0)
            {
                Entity entity3 = new Entity("new_briritiajobscheduler");
                entity3["new_name"] = "Scheduler DynamicCRM-customer-portal-WordPress";
                Guid _entity3Id = orgService.Create(entity3);
            }
            #endregion
        }
    }
}
