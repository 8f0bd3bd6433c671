/*
 * Runs two scheduled job activities with no message, stage or target, each twice, and checks what
 * they leave in the service. Because of the second run, the tests can confirm that work is not
 * repeated. One scheduler record must remain, the stored licence row must keep its values, and at
 * most one asyncoperation with the job name may be left. Without licence data, no job may be made
 * at all.
 */
using System.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace CustomerPortal.Tests
{
    public class JobTests : HostTest
    {
        private const string Product = "DynamicCRM-customer-portal-WordPress";
        private const string JobName = "DynamicCRM-customer-portal-WordPress Job";

        private void AddLicenceData()
        {
            // This row is matched by new_product; without it, ManageJobScheduler must make only
            // the scheduler record.
            Add("new_briritiadata", "new_product", Product, "new_value", "stored key", "new_tempdata", "stored temp");
        }

        [Fact]
        public void CheckerKeepsTheLicenceDataWhenNoLicenceServerAnswersAndMakesTheSchedulerOnce()
        {
            AddLicenceData();
            // These are user settings for the UserId that every Run uses, joined to the timezone
            // definition by the same timezonecode.
            Add("usersettings", "systemuserid", UserId.ToString(), "dateformatstring", "M/d/yyyy", "localeid", 1033, "timezonecode", 85);
            Add("timezonedefinition", "timezonecode", 85, "standardname", "GMT Standard Time");

            Run("JobCustomerPortal.Checker", null, 0, null);
            // The second run must not make a second scheduler or change the licence row.
            Run("JobCustomerPortal.Checker", null, 0, null);

            var licence = All("new_briritiadata").Single();
            Assert.Equal(new object[] { Product, "stored key", "stored temp" },
                new[] { licence["new_product"], licence["new_value"], licence["new_tempdata"] });
            Assert.Equal("Scheduler DynamicCRM-customer-portal-WordPress", All("new_briritiajobscheduler").Single()["new_name"]);
        }

        [Fact]
        public void ManageJobSchedulerLeavesExactlyOneWaitingBulkDeleteJobAfterTwoRuns()
        {
            AddLicenceData();
            // This existing job has the job name and another status; it must be deleted and
            // replaced.
            var succeeded = Add("asyncoperation", "name", JobName, "statuscode", new OptionSetValue(30));

            Run("JobCustomerPortal.ManageJobScheduler", null, 0, null);
            Run("JobCustomerPortal.ManageJobScheduler", null, 0, null);

            Assert.Null(Get("asyncoperation", succeeded));
            // After two runs only one job may remain, so the second run must not add another.
            var job = All("asyncoperation").Single();
            Assert.Equal(JobName, job["name"]);
            Assert.Equal(10, job.GetAttributeValue<OptionSetValue>("statuscode").Value);
            // The recurrence is in iCalendar RRULE form: daily frequency with an interval of 30,
            // so it repeats every 30 days.
            Assert.Equal("FREQ=DAILY;INTERVAL=30;", job["recurrencepattern"]);
            Assert.Single(All("new_briritiajobscheduler"));
        }

        [Fact]
        public void ManageJobSchedulerWithoutLicenceDataOnlyMakesTheScheduler()
        {
            Run("JobCustomerPortal.ManageJobScheduler", null, 0, null);

            // Without licence data, no job is made at all.
            Assert.Empty(All("asyncoperation"));
            Assert.Single(All("new_briritiajobscheduler"));
        }
    }
}
