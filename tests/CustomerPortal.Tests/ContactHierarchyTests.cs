/*
 * Tests the plug-ins that keep cp_parentcontact links in step with contacts' parentcustomerid
 * accounts, for four actions: deleting a contact, changing its role, replacing an account's
 * primary contact, and moving a contact to another account. Most tests first add a settings record
 * whose two flags switch the delete and role handling on or off. AddContact fixes a contact's
 * account and parent. A step then runs, and each child's parent, role or account is read back.
 * accountA and accountB are bare ids used only inside references; no account record is added for
 * them.
 */
using System;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace CustomerPortal.Tests
{
    public class ContactHierarchyTests : HostTest
    {
        private const string ChangeParentWhileContactRemove = "ChangeParentWhileContactRemove.ChangeParentWhileContactRemoveClass";
        private const string ChangeRoleOfChild = "ChangeRoleOfChildValidationPlugin.ChangeRoleOfChildValidationClass";
        private const string ValidateAccountPrimaryContact = "ValidateAccountPrimaryContactPlugin.ValidateAccountPrimaryContactClass";
        private const string ValidateParentChild = "ValidateParentChildForAccount.ValidateParentChildForAccount";

        /// <summary>
        /// These are new random ids for each test class instance, so tests never share accounts.
        /// </summary>
        private readonly Guid accountA = Guid.NewGuid();
        private readonly Guid accountB = Guid.NewGuid();

        private void AddSettings(bool on)
        {
            // One call sets cp_updatechildonparentchange and cp_changeroleofchild to the same
            // value, so no test mixes them.
            Add("new_portalurl", "new_name", "https://portal.test", "cp_updatechildonparentchange", on, "cp_changeroleofchild", on);
        }

        private Guid AddContact(Guid? account, Guid? parent, params object[] attributes)
        {
            // The extra attributes are set on creation. The account and parent go in a second
            // write through Service.Update, and a missing id writes null to that attribute.
            var id = Add("contact", attributes);
            Service.Update(Record("contact", id, "parentcustomerid", account == null ? null : Ref("account", account.Value),
                "cp_parentcontact", parent == null ? null : Ref("contact", parent.Value)));
            return id;
        }

        [Fact]
        public void DeletingAContactHandsItsChildrenThatShareAnAccountToItsOwnParent()
        {
            AddSettings(true);
            var grandparent = AddContact(accountA, null);
            var removed = AddContact(accountA, grandparent);
            // grandparent is the primary contact of this second account, so a child placed there
            // shares an account with grandparent through primarycontactid rather than
            // parentcustomerid.
            var grandparentsAccount = Add("account", "primarycontactid", Ref("contact", grandparent));
            var sameAccountChild = AddContact(accountA, removed);
            var grandparentsAccountChild = AddContact(grandparentsAccount, removed);
            var otherAccountChild = AddContact(accountB, removed);

            Run(ChangeParentWhileContactRemove, "Delete", 20, Ref("contact", removed));

            Assert.Null(Get("contact", removed));
            Assert.Equal(grandparent, ParentOf(sameAccountChild));
            Assert.Equal(grandparent, ParentOf(grandparentsAccountChild));
            // This child is in accountB, which grandparent has no link to, so it keeps the deleted
            // contact's id as its parent.
            Assert.Equal(removed, ParentOf(otherAccountChild));
        }

        [Fact]
        public void DeletingAContactWithTheSettingOffLeavesItsChildren()
        {
            AddSettings(false);
            var grandparent = AddContact(accountA, null);
            var removed = AddContact(accountA, grandparent);
            var child = AddContact(accountA, removed);

            Run(ChangeParentWhileContactRemove, "Delete", 20, Ref("contact", removed));

            // With the flag off, the child must keep the deleted contact as its parent.
            Assert.Equal(removed, ParentOf(child));
        }

        [Fact]
        public void ChangingARoleGivesTheChildrenTheSameRoleAndClearingItClearsTheirs()
        {
            AddSettings(true);
            var role = Add("new_role", "new_name", "Sales");
            var otherRole = Ref("new_role", Add("new_role", "new_name", "Support"));
            var changed = AddContact(null, null);
            var child = AddContact(null, changed);
            // other has its own role and no parent link to changed, so its role must survive both
            // updates.
            var other = AddContact(null, null, "new_rolecodelookup", otherRole);

            Run(ChangeRoleOfChild, "Update", 40, Record("contact", changed, "new_rolecodelookup", Ref("new_role", role)));
            Assert.Equal(role, Get("contact", child).GetAttributeValue<EntityReference>("new_rolecodelookup").Id);
            Assert.Equal(otherRole, Get("contact", other)["new_rolecodelookup"]);

            // Clearing the role on changed must remove the attribute from the child entirely, not
            // just store null there.
            Run(ChangeRoleOfChild, "Update", 40, Record("contact", changed, "new_rolecodelookup", null));
            Assert.False(Get("contact", child).Contains("new_rolecodelookup"));
            Assert.Equal(otherRole, Get("contact", other)["new_rolecodelookup"]);

            // A fresh log captures only the third run's writes.
            Service.Log = new System.IO.StringWriter();
            Run(ChangeRoleOfChild, "Update", 40, Record("contact", changed, "new_rolecodelookup", null));
            // Clearing a role that is already cleared must write nothing to the child.
            Assert.DoesNotContain("update contact " + child, Service.Log.ToString());
        }

        [Fact]
        public void ChangingARoleWithTheSettingOffLeavesTheChildren()
        {
            AddSettings(false);
            var role = Add("new_role", "new_name", "Sales");
            var changed = AddContact(null, null);
            var child = AddContact(null, changed);

            Run(ChangeRoleOfChild, "Update", 40, Record("contact", changed, "new_rolecodelookup", Ref("new_role", role)));

            // With the flag off, the child must not even get the attribute.
            Assert.False(Get("contact", child).Contains("new_rolecodelookup"));
        }

        [Fact]
        public void ReplacingAPrimaryContactReMatchesItsChildrenAndClearsItsFlag()
        {
            AddSettings(true);
            var oldPrimary = AddContact(null, null, "cp_portaluseractionmanagement", true);
            var newPrimary = AddContact(null, null);
            var account = Add("account", "primarycontactid", Ref("contact", oldPrimary));
            // oldPrimary is the primary contact of both accounts, and only the first account is
            // replaced, so oldPrimary stays primary on keptAccount.
            var keptAccount = Add("account", "primarycontactid", Ref("contact", oldPrimary));
            var leavingChild = AddContact(account, oldPrimary);
            var keptChild = AddContact(keptAccount, oldPrimary);
            // A fresh log lets the test find the cp_accountupdateidflag write made during the
            // step, even though the flag is gone by the end.
            Service.Log = new System.IO.StringWriter();

            Run(ValidateAccountPrimaryContact, "Update", 20, Record("account", account, "primarycontactid", Ref("contact", newPrimary)));

            // The flag must be written with the account's id while the step runs, and then removed
            // before it ends.
            Assert.Contains("cp_accountupdateidflag=" + account, Service.Log.ToString());
            Assert.False(Get("contact", oldPrimary).Contains("cp_accountupdateidflag"));
            // The contact is still primary on keptAccount, so it keeps its permission flag.
            Assert.True((bool)Get("contact", oldPrimary)["cp_portaluseractionmanagement"]);
            // leavingChild sits in the account that lost oldPrimary, so its parent link must be
            // cleared; keptChild sits in keptAccount, so it keeps its link.
            Assert.Null(ParentOf(leavingChild));
            Assert.Equal(oldPrimary, ParentOf(keptChild));
            // The account must end with newPrimary as its primary contact.
            Assert.Equal(newPrimary, Get("account", account).GetAttributeValue<EntityReference>("primarycontactid").Id);
        }

        [Fact]
        public void APrimaryContactThatKeepsNoAccountLosesExtendedPermission()
        {
            AddSettings(true);
            var oldPrimary = AddContact(null, null, "cp_portaluseractionmanagement", true);
            var account = Add("account", "primarycontactid", Ref("contact", oldPrimary));

            Run(ValidateAccountPrimaryContact, "Update", 20, Record("account", account, "primarycontactid", Ref("contact", AddContact(null, null))));

            // The only account it was primary on now has another primary contact, so the
            // permission flag must turn false.
            Assert.False((bool)Get("contact", oldPrimary)["cp_portaluseractionmanagement"]);
        }

        [Fact]
        public void AReplacedPrimaryContactsChildInItsParentsAccountMovesToThatParent()
        {
            AddSettings(true);
            var grandparent = AddContact(null, null);
            var grandparentAccount = Add("account", "primarycontactid", Ref("contact", grandparent));
            var oldPrimary = AddContact(null, grandparent);
            var account = Add("account", "primarycontactid", Ref("contact", oldPrimary));
            // child sits in the grandparent's account, not in the account being changed, so it
            // must move up to grandparent.
            var child = AddContact(grandparentAccount, oldPrimary);

            Run(ValidateAccountPrimaryContact, "Update", 20, Record("account", account, "primarycontactid", Ref("contact", AddContact(null, null))));

            Assert.Equal(grandparent, ParentOf(child));
        }

        [Fact]
        public void MovingAContactToAnotherAccountReMatchesItsChildren()
        {
            AddSettings(true);
            var moved = AddContact(accountA, null);
            // followingChild is already in accountB, where moved is going, so it keeps moved as
            // its parent; leftChild stays in accountA and loses it.
            var followingChild = AddContact(accountB, moved);
            var leftChild = AddContact(accountA, moved);

            Run(ValidateParentChild, "Update", 20, Record("contact", moved, "parentcustomerid", Ref("account", accountB)));

            Assert.Equal(accountB, Get("contact", moved).GetAttributeValue<EntityReference>("parentcustomerid").Id);
            Assert.Equal(moved, ParentOf(followingChild));
            Assert.Null(ParentOf(leftChild));
        }

        [Fact]
        public void AParentMustShareAnAccountWithItsChild()
        {
            AddSettings(true);
            var child = AddContact(accountA, null);
            var sameAccountParent = AddContact(accountA, null);
            // One message covers two cases: a parent in another account, and a move away from the
            // parent's account.
            const string refusal = "Exception: Child and parent must belong to same account.";

            // The proposed parent is a new contact in accountB, while child is in accountA.
            Assert.Equal(refusal, Refused(ValidateParentChild, "Update", 20, Record("contact", child, "cp_parentcontact", Ref("contact", AddContact(accountB, null)))));
            // The refused parent must not have been stored.
            Assert.Null(ParentOf(child));

            Run(ValidateParentChild, "Update", 20, Record("contact", child, "cp_parentcontact", Ref("contact", sameAccountParent)));
            Assert.Equal(sameAccountParent, ParentOf(child));

            // child now has a parent in accountA, so moving child to accountB breaks the rule and
            // must be refused.
            Assert.Equal(refusal, Refused(ValidateParentChild, "Update", 20, Record("contact", child, "parentcustomerid", Ref("account", accountB))));
            Assert.Equal(accountA, Get("contact", child).GetAttributeValue<EntityReference>("parentcustomerid").Id);
        }

        [Fact]
        public void AContactWhoseParentHasNoAccountMayMoveToAnotherAccount()
        {
            AddSettings(true);
            // moved's parent has no account, so moving moved breaks no parent rule; its child
            // stays in accountA and must lose its parent link.
            var moved = AddContact(accountA, AddContact(null, null));
            var child = AddContact(accountA, moved);

            Run(ValidateParentChild, "Update", 20, Record("contact", moved, "parentcustomerid", Ref("account", accountB)));

            Assert.Equal(accountB, Get("contact", moved).GetAttributeValue<EntityReference>("parentcustomerid").Id);
            Assert.Null(ParentOf(child));
        }

        [Fact]
        public void ExtendedPermissionNeedsAnAccount()
        {
            // No settings record is added here. The refusal comes from clearing the account of a
            // contact whose cp_portaluseractionmanagement is true.
            var contact = AddContact(accountA, null, "cp_portaluseractionmanagement", true);

            Assert.Equal("Exception: There must be account associated to grant Extended Permission.",
                Refused(ValidateParentChild, "Update", 20, Record("contact", contact, "parentcustomerid", null)));
        }
    }
}
