/*
 * Covers the portal access plug-ins that run on contact updates. They record a cp_contactaccess
 * row when portal access is switched on, refuse to change an approval already granted, register a
 * new_contactapproval for an approved portal sign-up, and mail the access link once. A
 * cp_contactaccess row holds a contact id as text and a text flag in cp_name. With False, the mail
 * is sent and the row removed; with True, nothing is mailed.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace CustomerPortal.Tests
{
    public class PortalAccessTests : HostTest
    {
        private const string GetCustomerAccessData = "GetCustomerAccessData.GetCustomerAccessData";
        private const string PreventApprovalStatus = "PortalPreventApprovalStatus.PortalPreventApprovalStatus";
        private const string SingleApproval = "PortalSingleApprovalPlugin.PortalSingleApprovalPlugin";
        private const string SendCustomerAccessMail = "SendCustomerAccessMail.SendCustomerAccessMail";
        private static readonly OptionSetValue Approved = new OptionSetValue(100000102);
        private static readonly OptionSetValue Rejected = new OptionSetValue(100000101);

        private Entity PortalAccessOn(Guid contact)
        {
            // An Update target carries only the changed field, so whatever else the step checks
            // about the contact has to come from the stored record.
            return Record("contact", contact, "new_haveportalaccount", true);
        }

        [Fact]
        public void GrantingPortalAccessToAVerifiedApprovedUserRecordsTheAccess()
        {
            // The stored contact is verified, approved and has a username; the next test drops
            // only the username and expects no row.
            var contact = Add("contact", "new_haveportalaccount", false, "new_isverified", true, "new_approval", Approved, "new_username", "ada");

            Run(GetCustomerAccessData, "Update", 20, PortalAccessOn(contact));

            // The row stores the contact id as a string in cp_contactid rather than as a
            // reference, and cp_name must start as False.
            var access = All("cp_contactaccess").Single();
            Assert.Equal("False", access["cp_name"]);
            Assert.Equal(contact.ToString(), access["cp_contactid"]);
            Assert.True((bool)Get("contact", contact)["new_haveportalaccount"]);
        }

        [Fact]
        public void AContactWithoutAUsernameGetsNoAccessRecord()
        {
            var contact = Add("contact", "new_haveportalaccount", false, "new_isverified", true, "new_approval", Approved);

            Run(GetCustomerAccessData, "Update", 20, PortalAccessOn(contact));

            Assert.Empty(All("cp_contactaccess"));
        }

        [Fact]
        public void AnApprovedPortalUserCannotBeRejected()
        {
            var contact = Add("contact", "new_haveportalaccount", true, "new_approval", Approved);

            // The stored approval is Approved and portal access is on, so a change to Rejected
            // must throw this exact text.
            Assert.Equal("Customer Portal Plugin: You can not change the approval status. You can directly disable portal access from enable portal field.",
                Refused(PreventApprovalStatus, "Update", 20, Record("contact", contact, "new_approval", Rejected)));
            // The refused update must leave the stored value as it was.
            Assert.Equal(Approved.Value, Get("contact", contact).GetAttributeValue<OptionSetValue>("new_approval").Value);
        }

        [Fact]
        public void AContactNotYetApprovedCanBeRejected()
        {
            // The stored approval here is a value other than Approved, so a change to Rejected
            // must be allowed.
            var contact = Add("contact", "new_haveportalaccount", true, "new_approval", new OptionSetValue(100000100));

            Run(PreventApprovalStatus, "Update", 20, Record("contact", contact, "new_approval", Rejected));

            Assert.Equal(Rejected.Value, Get("contact", contact).GetAttributeValue<OptionSetValue>("new_approval").Value);
        }

        [Fact]
        public void ApprovingAPortalSignUpRegistersAnApproval()
        {
            // The contact has new_fromportal true; only the approval value in the target differs
            // between this test and the next.
            var contact = Add("contact", "new_fromportal", true);

            Run(SingleApproval, "Update", 40, Record("contact", contact, "new_approval", Approved));

            // The approval row holds the single contact id as text in new_listofselectedcontacts,
            // the same field the approval mailer reads as a comma-joined list.
            Assert.Equal(contact.ToString(), All("new_contactapproval").Single()["new_listofselectedcontacts"]);
        }

        [Fact]
        public void RejectingAPortalSignUpRegistersNoApproval()
        {
            var contact = Add("contact", "new_fromportal", true);

            Run(SingleApproval, "Update", 40, Record("contact", contact, "new_approval", Rejected));

            Assert.Empty(All("new_contactapproval"));
        }

        /// <summary>
        /// Seeds the access template, a settings row naming it by id, a contact with portal access
        /// off, and an access row whose cp_name is the given text, False or True.
        /// </summary>
        private Guid AddAccessMailRecords(string accessGranted)
        {
            var template = Add("template", "title", "Torvilia Customer Portal Access Template", "subject", "Portal access", "body", "Sign in {!contact:new_portalurl;}");
            Add("new_portalurl", "new_name", "https://portal.test", "cp_portaluseraccesstemplate", template.ToString());
            var contact = Add("contact", "new_haveportalaccount", false);
            Add("cp_contactaccess", "cp_name", accessGranted, "cp_contactid", contact.ToString());
            return contact;
        }

        [Fact]
        public void GrantedPortalAccessIsMailedOnceWithThePortalLink()
        {
            var contact = AddAccessMailRecords("False");

            Run(SendCustomerAccessMail, "Update", 40, PortalAccessOn(contact));

            var email = All("email").Single();
            Assert.Equal(contact, email.GetAttributeValue<Entity[]>("to").Single().GetAttributeValue<EntityReference>("partyid").Id);
            // The body placeholder must become a link whose href is the settings record's
            // new_name.
            Assert.Equal("Sign in <a target='_blank' href='https://portal.test'>here</a>", email["description"]);
            Assert.Equal(3, email.GetAttributeValue<OptionSetValue>("statuscode").Value);
            // The access row must be gone once the mail is made.
            Assert.Empty(All("cp_contactaccess"));
        }

        [Fact]
        public void AnAccessAlreadyMailedIsNotMailedAgain()
        {
            var contact = AddAccessMailRecords("True");

            Run(SendCustomerAccessMail, "Update", 40, PortalAccessOn(contact));

            Assert.Empty(All("email"));
            // With True, the access row is left as it was.
            Assert.Single(All("cp_contactaccess"));
        }

        [Fact]
        public void AnAccessMailThatCannotBeSentIsRefused()
        {
            var contact = AddAccessMailRecords("False");
            // Removing every template makes the mail impossible, so the step must throw and the
            // access row must survive.
            Service.Records.RemoveAll(record => record.LogicalName == "template");

            // The generic message is compared exactly, including its double space.
            Assert.Equal("An error occurred in the  plug-in.", Refused(SendCustomerAccessMail, "Update", 40, PortalAccessOn(contact)));
            Assert.Single(All("cp_contactaccess"));
        }
    }
}
