/*
 * Exercises the approval and sign-up mailers. Each test seeds a new_portalurl settings record, a
 * template and contacts, runs a step on a new or updated approval or listing record, then reads
 * back each email and each contact's portal fields. Templates carry placeholders such as
 * {!contact:firstname;}, which the tests expect to be filled from the contact. The settings record
 * either names the template by id or leaves the step to find one by title. The credential tests
 * also decrypt the stored token to check that it names the contact.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace CustomerPortal.Tests
{
    public class ApprovalAndCredentialsTests : HostTest
    {
        private const string Portal = "https://portal.test";

        private Guid AddTemplate(string title)
        {
            // Each field uses one contact placeholder, so a test can see which one was filled:
            // firstname in the subject and new_portalurl in the body.
            return Add("template", "title", title, "subject", "Hello {!contact:firstname;}", "body", "Visit {!contact:new_portalurl;}");
        }

        private Guid AddContact()
        {
            // new_portalurl starts as before, so the approval test can tell whether the step left
            // it unchanged.
            return Add("contact", "firstname", "Ada", "lastname", "Lovelace", "new_username", "ada", "new_portalurl", "before");
        }

        private Entity MailTo(Guid contact)
        {
            // Finds the one mail whose single to party is the contact; Single throws if there are
            // none or several, so each contact must get exactly one mail.
            return All("email").Single(email => email.GetAttributeValue<Entity[]>("to").Single().GetAttributeValue<EntityReference>("partyid").Id == contact);
        }

        [Fact]
        public void EachApprovedContactIsMailedTheApprovalLinkAndKeepsItsPortalUrl()
        {
            var template = AddTemplate("Approval");
            Add("new_portalurl", "new_name", Portal, "cp_userapprovaltemplate", template.ToString());
            var first = AddContact();
            var second = AddContact();

            // The selected contacts arrive as one comma-joined string of ids, here with no
            // trailing comma.
            Run("PortalApprovalPlugin.PortalApprovalPlugin", "Create", 40, Record("new_contactapproval", Guid.Empty, "new_listofselectedcontacts", first + "," + second));

            foreach (var contact in new[] { first, second })
            {
                // The body placeholder must become a portal link carrying scp-approved=1, while
                // the contact's own new_portalurl still reads before.
                Assert.Equal("Visit <a target='_blank' href='" + Portal + "?scp-approved=1'>here</a>", MailTo(contact)["description"]);
                Assert.Equal(contact, MailTo(contact).GetAttributeValue<EntityReference>("regardingobjectid").Id);
                Assert.Equal("before", Get("contact", contact)["new_portalurl"]);
            }
        }

        [Fact]
        public void WithoutATemplateSettingTheApprovalTemplateIsFoundByTitle()
        {
            // The settings record below has no cp_userapprovaltemplate, so the step can reach the
            // template only by this title.
            AddTemplate("Torvilia Customer Portal User Approval Template");
            Add("new_portalurl", "new_name", Portal);
            var contact = AddContact();

            Run("PortalApprovalPlugin.PortalApprovalPlugin", "Create", 40, Record("new_contactapproval", Guid.Empty, "new_listofselectedcontacts", contact.ToString()));

            Assert.Equal("Hello Ada", MailTo(contact)["subject"]);
        }

        private void AssertSetPasswordLink(Guid contact)
        {
            var stored = Get("contact", contact);
            // The token stored on the contact is the value that must appear inside the stored
            // link.
            var token = (string)stored["new_forgotpasswordtoken"];
            Assert.False((bool)stored["new_ispasswordchanged"]);
            // The set-password link is written to the contact's new_portalurl, and the mail body
            // then shows that stored value through the template placeholder.
            Assert.Equal("<a target='_blank' href='" + Portal + "?scp_setpwd_token=" + token + "'>here</a>", stored["new_portalurl"]);
            Assert.Equal("Visit " + stored["new_portalurl"], MailTo(contact)["description"]);
            // The sender must be the UserId that every HostTest.Run puts on the context.
            Assert.Equal(UserId, MailTo(contact).GetAttributeValue<Entity[]>("from").Single().GetAttributeValue<EntityReference>("partyid").Id);
        }

        [Fact]
        public void ANewContactListingMailsEachContactASetPasswordLink()
        {
            var template = AddTemplate("Sign-up");
            Add("new_portalurl", "new_name", Portal, "cp_signupbycrmorparenttemplate", template.ToString());
            var first = AddContact();
            var second = AddContact();

            // This id list ends with a comma, so the step must cope with an empty last entry.
            Run("PortalPlugin.PortalPlugin", "Create", 40, Record("new_contactlisting", Guid.Empty, "new_listofselectedcontacts", first + "," + second + ","));

            AssertSetPasswordLink(first);
            AssertSetPasswordLink(second);
        }

        [Fact]
        public void WithoutASignUpTemplateAPlainMailCarriesTheUsernameAndAnEncryptedToken()
        {
            Add("new_portalurl", "new_name", Portal);
            var contact = AddContact();

            Run("PortalPlugin.PortalPlugin", "Create", 40, Record("new_contactlisting", Guid.Empty, "new_listofselectedcontacts", contact + ","));

            var stored = Get("contact", contact);
            var email = MailTo(contact);
            // With no sign-up template, the mail is built with a fixed subject, and the stored
            // link is appended after the username.
            Assert.Equal("Portal Credentials", email["subject"]);
            Assert.Equal(3, email.GetAttributeValue<OptionSetValue>("statuscode").Value);
            Assert.EndsWith("Username : ada<br/>Set Password: Set your password by clicking on this link: " + stored["new_portalurl"], (string)email["description"]);
            // The decrypted token must hold a ContactId field with this contact's id.
            Assert.Contains("\"ContactId\":\"" + contact + "\"", Decrypt((string)stored["new_forgotpasswordtoken"], "<ENCRYPTION_PASSPHRASE>"));
        }

        [Fact]
        public void AnUpdatedContactListingMailsEachContactASetPasswordLink()
        {
            // No template id is set in the settings record, so the sign-up template must be found
            // by this title.
            var template = AddTemplate("Torvilia Customer Portal Sign-Up By CRM/Parent Template");
            Add("new_portalurl", "new_name", Portal);
            var contact = AddContact();
            var listing = Add("new_contactlisting", "new_listofselectedcontacts", contact + ",");

            // The Update target carries only new_name, so the contact list must come from the
            // stored listing added above.
            Run("PortalPlugin.PortalPluginUpdate", "Update", 40, Record("new_contactlisting", listing, "new_name", "Listing"));

            AssertSetPasswordLink(contact);
        }

        /// <summary>
        /// Base64-decodes the token and decrypts it with AES. The key is the SHA-256 hash of the
        /// passphrase's ASCII bytes, which gives a 32-byte key. Aes.Create uses its defaults of CBC
        /// mode and PKCS7 padding, and the plain text is read back as ASCII.
        /// </summary>
        private static string Decrypt(string token, string passphrase)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(passphrase));
                aes.IV = new byte[16];
                var cipher = Convert.FromBase64String(token);
                return Encoding.ASCII.GetString(aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }
    }
}
