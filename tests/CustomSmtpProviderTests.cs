/*
 * Tests the outgoing provider end to end against the in-memory CRM and a loopback SMTP server. No
 * plug-in is registered, so each test seeds emails already stamped with a router and
 * applicability. It then runs router 1 once through RunRouter and checks which subjects arrived
 * and which statuses CRM holds. xUnit builds a new instance for each test, so every test gets a
 * fresh store and server, and Dispose stops the server.
 */
using CustomOutgoingProvider;
using Microsoft.Crm.Tools.Email.Providers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using netDumbster.smtp;
using Stubs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    public class CustomSmtpProviderTests : IDisposable
    {
        private readonly InMemoryOrganizationService crm = new InMemoryOrganizationService();
        private readonly SimpleSmtpServer smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();

        public void Dispose()
        {
            smtp.Dispose();
        }

        /// <summary>
        /// Stores an email as the plug-in stamps it
        /// </summary>
        private Guid Email(string subject, int router, bool applicable, int status = 6, int attempts = 0, int minutesAgo = 0)
        {
            Entity party = new Entity("activityparty");
            party["addressused"] = "user@example.com";
            Entity email = new Entity("email");
            // One party object serves as both sender and recipient and has no partyid, which is
            // enough because no plug-in reads the sender here.
            email["from"] = email["to"] = new EntityCollection(new List<Entity> { party });
            email["subject"] = subject;
            email["description"] = "<p>" + subject + "</p>";
            email["new_emailrouter"] = new OptionSetValue(router);
            email["new_isrouterapplicable"] = applicable;
            email["statuscode"] = new OptionSetValue(status);
            email["deliveryattempts"] = attempts;
            // The stub's Create keeps a modifiedon it is given, so minutesAgo backdates the record
            // for the staleness test.
            email["modifiedon"] = DateTime.UtcNow.AddMinutes(-minutesAgo);
            return crm.Create(email);
        }

        /// <summary>
        /// Runs router 1 once, as the Email Router runs its provider, and gives the subjects that arrived
        /// </summary>
        private string[] RunRouter(params XElement[] settings)
        {
            XElement element = new XElement("ProviderConfiguration", new XElement("EmailRouter", 1),
                new XElement("ServerName", "localhost"), new XElement("ServerPort", smtp.Configuration.Port), settings);
            new CustomSmtpProvider(new ProviderConfiguration(element, crm), new ManualResetEvent(false)).Run();
            // Sorted so the assertions do not depend on send order.
            return smtp.ReceivedEmail.Select(m => m.Subject).OrderBy(s => s).ToArray();
        }

        private int Status(Guid id)
        {
            return crm.Retrieve("email", id, new ColumnSet("statuscode")).GetAttributeValue<OptionSetValue>("statuscode").Value;
        }

        [Fact]
        public void SendsOnlyTheEmailsStampedForThisRouter()
        {
            Guid first = Email("first", 1, true), second = Email("second", 1, true);
            Guid otherRouter = Email("other router", 2, true), notApplicable = Email("not applicable", 1, false);
            Entity attachment = new Entity("activitymimeattachment");
            attachment["objectid"] = new EntityReference("email", second);
            attachment["filename"] = "report.txt";
            attachment["body"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("quarterly report"));
            crm.Create(attachment);

            Assert.Equal(new[] { "first", "second" }, RunRouter());
            // Run queries attachments only when the provider sets HasAttachments, so the file name
            // in the raw message shows the flag was set for the second email.
            Assert.Contains("report.txt", smtp.ReceivedEmail.Single(m => m.Subject == "second").Data);
            // 3 comes from Run's Update after a send; the two emails left out keep the 6 they were
            // created with.
            Assert.Equal(new[] { 3, 3, 6, 6 }, new[] { first, second, otherRouter, notApplicable }.Select(Status));
        }

        [Fact]
        public void RetriesOnlyEmailsStaleBeyondTheirDelay()
        {
            // Each has one attempt; with the delay taken as 20 minutes, only records last modified
            // 25 and 40 minutes ago are old enough, whether pending (6) or sending (7).
            Email("stale pending", 1, true, 6, 1, 25);
            Email("recent pending", 1, true, 6, 1, 10);
            Email("stale sending", 1, true, 7, 1, 40);
            Email("recent sending", 1, true, 7, 1, 10);

            /// A PendingStatusDelay of one minute counts as 20 minutes
            Assert.Equal(new[] { "stale pending", "stale sending" }, RunRouter(new XElement("PendingStatusDelay", 60000)));
        }
    }
}
