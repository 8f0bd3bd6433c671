/*
 * Workflow step that keeps one recurring bulk-delete job for the customer-portal product. It first
 * ensures the named scheduler row exists, then, only when a product row is stored in
 * new_briritiadata, clears earlier system jobs carrying the job name: status 30 jobs are deleted,
 * status 10 jobs are set to status 32 with state 3, and status 32 jobs with a recurrence pattern
 * are then deleted. Finally it submits a new bulk-delete request that removes the scheduler row
 * every 30 days, starting now.
 */
using System;
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using System.Globalization;
namespace JobCustomerPortal
{
    public sealed class ManageJobScheduler : CodeActivity
    {
        protected override void Execute(CodeActivityContext executionContext)
        {
            // Days between runs of the recurring bulk delete; it feeds the recurrence pattern
            // built below.
            int jobIntervalInDays = 30;
            IWorkflowContext workflowContext = executionContext.GetExtension<IWorkflowContext>();
            IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
            // Queries, deletes and the bulk-delete request all run as the workflow's user.
            IOrganizationService orgService = serviceFactory.CreateOrganizationService(workflowContext.UserId);

            #region Insert Schedular



            var query = new QueryExpression()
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
            var Query = query;
            var result = orgService.RetrieveMultiple(Query).Entities;
            // Creates the scheduler row only when none has the name, so the bulk delete below has
            // a matching row to target and repeated runs add no duplicates.
            if (result.Count <= 0)
            {
                Entity entity3 = new Entity("new_briritiajobscheduler");
                entity3["new_name"] = "Scheduler DynamicCRM-customer-portal-WordPress";
                Guid _entity3Id = orgService.Create(entity3);
            }


            #endregion
            #region delete data where plugin is expired
            // The product rows are read only to test whether any exist; their values are not used.
            var query1 = new QueryExpression()
            {
                Distinct = false,
                EntityName = "new_briritiadata",
                ColumnSet = new ColumnSet(new string[] { "new_briritiadataid", "new_product", "new_value" }),
                Criteria = new FilterExpression
                {
                    Conditions =
                    {
                        new ConditionExpression("new_product", ConditionOperator.Equal, "DynamicCRM-customer-portal-WordPress")
                    }
                }
            };
            var Query1 = query1;
            var result1 = orgService.RetrieveMultiple(Query1).Entities;
            // Without a stored product row nothing below runs, so no jobs are cleared or
            // scheduled.
            if (result1.Count > 0)
            {
                // Matches system jobs by the same text later used as JobName for the bulk-delete
                // request; those with status 30 are deleted outright.
                query1 = new QueryExpression()
                {
                    EntityName = "asyncoperation",
                    ColumnSet = new ColumnSet(new string[] { "asyncoperationid", "name" }),
                    Criteria =
                    {
                        Conditions =
                        {
                            new ConditionExpression("statuscode", ConditionOperator.Equal, 30), new ConditionExpression("name", ConditionOperator.Equal, "DynamicCRM-customer-portal-WordPress Job")
                        }
                    }
                };
                var _queryJobAsync = query1;
                var results1 = orgService.RetrieveMultiple(_queryJobAsync);
                if (results1.Entities.Count > 0)
                {
                    foreach (Entity entity in results1.Entities)
                    {
                        orgService.Delete("asyncoperation", new Guid(entity["asyncoperationid"].ToString()));
                    }
                }

                query1 = new QueryExpression()
                {
                    EntityName = "asyncoperation",
                    ColumnSet = new ColumnSet(new string[] { "asyncoperationid", "name" }),
                    Criteria =
                    {
                        Conditions =
                        {
                            new ConditionExpression("statuscode", ConditionOperator.Equal, 10), new ConditionExpression("name", ConditionOperator.Equal, "DynamicCRM-customer-portal-WordPress Job")
                        }
                    }
                };
                var _queryJobAsync2 = query1;
                var results2 = orgService.RetrieveMultiple(_queryJobAsync2);
                if (results2.Entities.Count > 0)
                {
                    // One entity instance is reused: each pass sets a new id and sends only status
                    // 0x20 (32) and state 3 for that job.
                    Entity entity = new Entity("asyncoperation");
                    foreach (Entity entity2 in results2.Entities)
                    {
                        entity["asyncoperationid"] = new Guid(entity2["asyncoperationid"].ToString());
                        OptionSetValue value = new OptionSetValue(0x20);
                        OptionSetValue value2 = new OptionSetValue(3);
                        entity["statuscode"] = value;
                        entity["statecode"] = value2;
                        orgService.Update(entity);
                    }
                }

                // Runs after the update above, so jobs just moved to status 32 are found here too;
                // of those, only jobs with a recurrence pattern are deleted.
                query1 = new QueryExpression()
                {
                    EntityName = "asyncoperation",
                    ColumnSet = new ColumnSet(new string[] { "asyncoperationid", "name" }),
                    Criteria =
                    {
                        Conditions =
                        {
                            new ConditionExpression("statuscode", ConditionOperator.Equal, 0x20), new ConditionExpression("name", ConditionOperator.Equal, "DynamicCRM-customer-portal-WordPress Job"), new ConditionExpression("recurrencepattern", ConditionOperator.NotNull)
                        }
                    }
                };
                var _queryRecurrencePatternAsync = query1;
                var results3 = orgService.RetrieveMultiple(_queryRecurrencePatternAsync);
                if (results3.Entities.Count > 0)
                {
                    foreach (Entity entity2 in results3.Entities)
                    {
                        orgService.Delete("asyncoperation", new Guid(entity2["asyncoperationid"].ToString()));
                    }
                }

                string jobName = "DynamicCRM-customer-portal-WordPress Job";
                var interval = jobIntervalInDays;
                // InvariantCulture keeps the number in plain digits; with 30 days the pattern
                // reads FREQ=DAILY;INTERVAL=30;.
                var recurrencePattern = String.Format(CultureInfo.InvariantCulture, "FREQ=DAILY;INTERVAL={0};", interval);
                try
                {
                    // The query handed to the bulk delete selects scheduler rows by name, so each
                    // recurrence deletes the row that this step and Checker create when missing.
                    query1 = new QueryExpression()
                    {
                        EntityName = "new_briritiajobscheduler",
                        ColumnSet = new ColumnSet(new string[] { "new_name" }),

                        Criteria = new FilterExpression
                        {
                            Conditions =
                    {
                        new ConditionExpression()
                        {
                            AttributeName = "new_name",
                            Operator = ConditionOperator.Equal,
                            Values =
                            {
                                "Scheduler DynamicCRM-customer-portal-WordPress"
                            }
                        }
                    }
                        }
                    };


                    // Starts immediately and repeats by the pattern; no email is sent, though the
                    // running user is listed as recipient.
                    var bulkDeleteRequest = new BulkDeleteRequest
                    {
                        JobName = jobName,
                        QuerySet = new QueryExpression[] { query1 },
                        StartDateTime = DateTime.UtcNow,

                        RecurrencePattern = recurrencePattern,

                        SendEmailNotification = false,
                        ToRecipients = new Guid[] { workflowContext.UserId },
                        CCRecipients = new Guid[] { }
                    };
                    orgService.Execute(bulkDeleteRequest);
                }
                catch (Exception ex)
                {
                    // Wraps any failure so the workflow step fails with the message text and keeps
                    // the original as inner exception.
                    throw new InvalidPluginExecutionException($"Handling custom exception : {ex.Message}", ex);
                }

            }
            #endregion


        }
    }
}
