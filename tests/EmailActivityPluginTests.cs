/*
 * Tests the email plug-in through the stub's Create, which runs it as a pre-operation step before
 * the record is stored. Each test registers a plug-in and creates a router-2 sender, then an email
 * whose from party points at that sender. It then reads back the router and applicability the
 * plug-in stamped.
 */
using CustomOutgoingProviderPlugins;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Stubs;
using System;
using System.Collections.Generic;
using Xunit;

namespace Tests
{
    public class EmailActivityPluginTests
    {
        private readonly InMemoryOrganizationService crm = new InMemoryOrganizationService();

        /// <summary>
        /// Creates an email from a new sender of router 2, with the plug-in registered as CRM registers it
        /// </summary>
        private Entity Send(string senderType, int approval, int delivery, string unsecureConfig = null)
        {
            // The plug-in is registered on every call, so calling Send twice in one test would run
            // two plug-ins on each email.
            crm.RegisterPlugin("email", new EmailActivityPlugin(unsecureConfig, null));
            Entity sender = new Entity(senderType);
            sender["new_emailrouter"] = new OptionSetValue(2);
            sender["emailrouteraccessapproval"] = new OptionSetValue(approval);
            sender["outgoingemaildeliverymethod"] = new OptionSetValue(delivery);
            Entity party = new Entity("activityparty");
            // The plug-in is registered only for email, so the sender is stored unchanged and its
            // new id becomes the party's partyid.
            party["partyid"] = new EntityReference(senderType, crm.Create(sender));
            Entity email = new Entity("email");
            email["from"] = new EntityCollection(new List<Entity> { party });
            return crm.Retrieve("email", crm.Create(email), new ColumnSet("new_emailrouter", "new_isrouterapplicable"));
        }

        [Fact]
        public void StampsEmailWithItsSendersRouter()
        {
            Entity email = Send("systemuser", 1, 2);
            Assert.Equal(2, email.GetAttributeValue<OptionSetValue>("new_emailrouter").Value);
            Assert.True(email.GetAttributeValue<bool>("new_isrouterapplicable"));
        }

        /// <summary>
        /// Traced by row: an approved queue delivering by router applies; an unapproved user does
        /// not, unless approval checks are turned off by the config; delivery method 1 fails even
        /// when approved.
        /// </summary>
        [Theory]
        [InlineData("queue", 1, 2, null, true)]
        [InlineData("systemuser", 2, 2, null, false)]
        [InlineData("systemuser", 2, 2, "EmailAddressApproval:No", true)]
        [InlineData("queue", 1, 1, null, false)]
        public void RouterAppliesWhenApprovedAndDeliveredByEmailRouter(string senderType, int approval, int delivery, string unsecureConfig, bool applicable)
        {
            Entity email = Send(senderType, approval, delivery, unsecureConfig);
            Assert.Equal(2, email.GetAttributeValue<OptionSetValue>("new_emailrouter").Value);
            Assert.Equal(applicable, email.GetAttributeValue<bool>("new_isrouterapplicable"));
        }

        [Fact]
        public void SenderNeitherUserNorQueueStopsTheWrite()
        {
            Assert.Throws<NotSupportedException>(() => Send("contact", 1, 2));
            // The stub runs plug-ins before storing, so an empty email table shows the plug-in's
            // exception stopped the write.
            Assert.Empty(crm.RetrieveMultiple(new QueryExpression("email")).Entities);
        }

        [Fact]
        public void EmailWithoutFromIsLeftUntouched()
        {
            crm.RegisterPlugin("email", new EmailActivityPlugin(null, null));
            // ColumnSet(true) returns every stored attribute, so a missing field means the plug-in
            // did not set it.
            Entity email = crm.Retrieve("email", crm.Create(new Entity("email")), new ColumnSet(true));
            Assert.False(email.Contains("new_emailrouter"));
            Assert.False(email.Contains("new_isrouterapplicable"));
        }
    }
}
