/*
 * Checks the two role-article plug-ins on the Associate message. Each call links a newly added
 * role to the given articles, and the test then reads back each article's statecode. Articles in
 * the tested starting states must end at 3. A kbarticle that does not exist, or a knowledgearticle
 * in state 5, must make the step throw, and the refused article keeps its state.
 */
using System;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace CustomerPortal.Tests
{
    public class ArticleTests : HostTest
    {
        private void Associate(string type, string relationship, params EntityReference[] articles)
        {
            // Builds the context by hand rather than through HostTest.Run, because Associate needs
            // the Relationship and RelatedEntities input parameters. The target is a freshly added
            // role, so every call uses a different role.
            var context = new ExecutionContext("Associate", 20, Ref("new_role", Add("new_role", "new_name", "Sales"))) { UserId = UserId };
            context.InputParameters["Relationship"] = new Relationship(relationship);
            context.InputParameters["RelatedEntities"] = new EntityReferenceCollection(articles);
            PluginHost.Run(Service, type, context);
        }

        private int StateOf(string logicalName, Guid id)
        {
            // Get gives null for a missing record, and GetAttributeValue gives null for an unset
            // statecode; either one makes .Value throw NullReferenceException.
            return Get(logicalName, id).GetAttributeValue<OptionSetValue>("statecode").Value;
        }

        /// <summary>
        /// Both starting states, 1 and 2, must reach 3.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void AKbArticleAddedToARoleIsPublished(int state)
        {
            var article = Add("kbarticle", "title", "Setup", "statecode", new OptionSetValue(state));

            Associate("PortalPublishRoleArticles.PortalPublishRoleArticles", "cp_new_role_kbarticle", Ref("kbarticle", article));

            Assert.Equal(3, StateOf("kbarticle", article));
        }

        [Fact]
        public void AKnowledgeArticleAddedToARoleIsPublished()
        {
            var article = Add("knowledgearticle", "title", "Setup", "statecode", new OptionSetValue(0));

            Associate("PortalPublishRoleKBArticles.PortalPublishRoleKBArticles", "cp_new_role_knowledgearticle", Ref("knowledgearticle", article));

            Assert.Equal(3, StateOf("knowledgearticle", article));
        }

        [Fact]
        public void EveryArticleAddedToARoleInOneGoIsPublished()
        {
            var kbArticles = new[] { Add("kbarticle", "statecode", new OptionSetValue(1)), Add("kbarticle", "statecode", new OptionSetValue(2)) };
            var knowledgeArticles = new[] { Add("knowledgearticle", "statecode", new OptionSetValue(0)), Add("knowledgearticle", "statecode", new OptionSetValue(0)) };

            // All the articles travel in one RelatedEntities collection, so every entry must be
            // handled, not just the first.
            Associate("PortalPublishRoleArticles.PortalPublishRoleArticles", "cp_new_role_kbarticle", Array.ConvertAll(kbArticles, id => Ref("kbarticle", id)));
            Associate("PortalPublishRoleKBArticles.PortalPublishRoleKBArticles", "cp_new_role_knowledgearticle", Array.ConvertAll(knowledgeArticles, id => Ref("knowledgearticle", id)));

            Assert.All(kbArticles, id => Assert.Equal(3, StateOf("kbarticle", id)));
            Assert.All(knowledgeArticles, id => Assert.Equal(3, StateOf("knowledgearticle", id)));
        }

        [Fact]
        public void AKbArticleThatCannotBePublishedIsNotAddedToARole()
        {
            var refusal = Assert.Throws<InvalidPluginExecutionException>(() =>
                Associate("PortalPublishRoleArticles.PortalPublishRoleArticles", "cp_new_role_kbarticle", Ref("kbarticle", Guid.NewGuid())));

            // Only the start of the message is fixed by this test.
            Assert.StartsWith("Customer Portal: kbarticle With Id", refusal.Message);
        }

        [Fact]
        public void AnArchivedKnowledgeArticleCannotBeAddedToARole()
        {
            var article = Add("knowledgearticle", "title", "Old setup", "statecode", new OptionSetValue(5));

            var refusal = Assert.Throws<InvalidPluginExecutionException>(() =>
                Associate("PortalPublishRoleKBArticles.PortalPublishRoleKBArticles", "cp_new_role_knowledgearticle", Ref("knowledgearticle", article)));

            Assert.Equal("Customer Portal: Can't add Article 'Old setup' as it is already Archived", refusal.Message);
            // The state must still be 5, so the refusal left the article unchanged.
            Assert.Equal(5, StateOf("knowledgearticle", article));
        }
    }
}
