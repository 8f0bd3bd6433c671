using System;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace CustomerPortal.Tests
{
    public class ArticleTests : HostTest
    {
        private void Associate(string type, string relationship, EntityReference article)
        {
            var context = new ExecutionContext("Associate", 20, Ref("new_role", Add("new_role", "new_name", "Sales"))) { UserId = UserId };
            context.InputParameters["Relationship"] = new Relationship(relationship);
            context.InputParameters["RelatedEntities"] = new EntityReferenceCollection { article };
            PluginHost.Run(Service, type, context);
        }

        private int StateOf(string logicalName, Guid id)
        {
            return Get(logicalName, id).GetAttributeValue<OptionSetValue>("statecode").Value;
        }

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
        public void AnArchivedKnowledgeArticleCannotBeAddedToARole()
        {
            var article = Add("knowledgearticle", "title", "Old setup", "statecode", new OptionSetValue(5));

            var refusal = Assert.Throws<InvalidPluginExecutionException>(() =>
                Associate("PortalPublishRoleKBArticles.PortalPublishRoleKBArticles", "cp_new_role_knowledgearticle", Ref("knowledgearticle", article)));

            Assert.Equal("Customer Portal: Can't add Article 'Old setup' as it is already Archived", refusal.Message);
            Assert.Equal(5, StateOf("knowledgearticle", article));
        }
    }
}
