/*
 * Checks two delete validators against the in-memory service. The account validator must refuse an
 * account that has a contact under it or a primary contact, and must let an empty account be
 * deleted. The role validator must move a deleted role's contacts to the default role, and must
 * refuse to delete a default role. Each refusal is compared with the exact message thrown, and a
 * record's survival is checked afterwards with Get.
 */
using Microsoft.Xrm.Sdk;
using Xunit;

namespace CustomerPortal.Tests
{
    public class AccountAndRoleTests : HostTest
    {
        private const string DeleteAccountValidation = "DeleteAccountValidationPlugin.DeleteAccountValidationClass";
        private const string RoleDeleteValidation = "RoleDeleteValidationPlugin.RoleDeleteValidationClass";
        /// <summary>
        /// Both refused account deletes must throw this exact text, whether the account has a child
        /// contact or a primary contact.
        /// </summary>
        private const string AccountRefusal = "An account linked with multiple contacts you can not delete this account.";

        [Fact]
        public void AnAccountWithContactsUnderItIsNotDeleted()
        {
            var account = Add("account", "name", "Contoso");
            Add("contact", "parentcustomerid", Ref("account", account));

            // The only link to the account is the contact's parentcustomerid, so that link alone
            // must be enough to block the delete.
            Assert.Equal(AccountRefusal, Refused(DeleteAccountValidation, "Delete", 10, Ref("account", account)));
            Assert.NotNull(Get("account", account));
        }

        [Fact]
        public void AnAccountIsDeletedOnlyWithoutPrimaryContact()
        {
            var withPrimary = Add("account", "primarycontactid", Ref("contact", Add("contact")));
            var empty = Add("account", "name", "Empty");

            Assert.Equal(AccountRefusal, Refused(DeleteAccountValidation, "Delete", 10, Ref("account", withPrimary)));
            Run(DeleteAccountValidation, "Delete", 10, Ref("account", empty));

            // A null Get shows the record is gone from Service.Records.
            Assert.Null(Get("account", empty));
        }

        [Fact]
        public void DeletingARoleMovesItsContactsToTheDefaultRole()
        {
            var defaultRole = Add("new_role", "new_name", "Default", "new_isdefault", true);
            var sales = Add("new_role", "new_name", "Sales", "new_isdefault", false);
            var contact = Add("contact", "new_rolecodelookup", Ref("new_role", sales));

            Run(RoleDeleteValidation, "Delete", 20, Ref("new_role", sales));

            Assert.Null(Get("new_role", sales));
            // The contact pointed at Sales, and after the delete it must point at the role whose
            // new_isdefault is true.
            Assert.Equal(defaultRole, Get("contact", contact).GetAttributeValue<EntityReference>("new_rolecodelookup").Id);
        }

        [Fact]
        public void TheDefaultRoleCannotBeDeleted()
        {
            // A role is held to be the default in two ways, tried separately: by the lowercase
            // name default with the flag off, or by another name with new_isdefault on.
            var byName = Add("new_role", "new_name", "default", "new_isdefault", false);
            var byFlag = Add("new_role", "new_name", "Support", "new_isdefault", true);

            foreach (var role in new[] { byName, byFlag })
            {
                // The message is compared exactly, including its double space, so any change to
                // the thrown text breaks this test.
                Assert.Equal("Handling custom exception : You can't delete  'Defult' role.", Refused(RoleDeleteValidation, "Delete", 20, Ref("new_role", role)));
                Assert.NotNull(Get("new_role", role));
            }
            // No account was ever added, so this confirms that the refused deletes created none.
            Assert.Empty(All("account"));
        }
    }
}
