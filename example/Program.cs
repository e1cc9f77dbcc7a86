/*
 * Runs the whole flow once on sample data: an in-memory CRM with the email plug-in registered
 * stamps three pending emails, two from router-1 senders and one from a router-2 sender.
 * CustomSmtpProvider, configured as router 1, then sends what it is handed to a loopback SMTP
 * server. The order matters: the plug-in is registered before any email is created, because the
 * stub runs plug-ins only at write time. The mail server is also read inside its using block,
 * before it is disposed. Finally each email is read back to print its stamped router,
 * applicability and status.
 */
using CustomOutgoingProvider;
using CustomOutgoingProviderPlugins;
using Microsoft.Crm.Tools.Email.Providers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using netDumbster.smtp;
using Stubs;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Xml.Linq;

namespace Example
{
    /// <summary>
    /// Does the hosts' part: CRM runs EmailActivityPlugin on each new email, and the Email Router
    /// runs CustomSmtpProvider as router 1 against a mail server on loopback
    /// </summary>
    public class Program
    {
        /// <summary>
        /// The one store shared by the plug-in, the provider (through ProviderConfiguration) and
        /// the readback at the end.
        /// </summary>
        private static InMemoryOrganizationService crm = new InMemoryOrganizationService();

        public static void Main()
        {
            // Per EmailActivityPluginTests, this setting lets a system user whose approval is 2
            // still count as applicable.
            crm.RegisterPlugin("email", new EmailActivityPlugin("EmailAddressApproval:No", null));
            // Bob is on router 2, so his email is stamped for a router this run does not serve and
            // is expected to stay pending.
            EntityReference alice = Sender("systemuser", 1), support = Sender("queue", 1), bob = Sender("systemuser", 2);
            List<Guid> emails = new List<Guid>
            {
                Email(alice, "alice@example.com", "Quarterly report"),
                Email(support, "support@example.com", "Your ticket"),
                Email(bob, "bob@example.com", "Lunch")
            };

            using (SimpleSmtpServer smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build())
            {
                XElement element = new XElement("ProviderConfiguration", new XElement("EmailRouter", 1),
                    new XElement("ServerName", "localhost"), new XElement("ServerPort", smtp.Configuration.Port));
                // The event is never signalled, so Run's check before each email never stops it;
                // Run returns once no further email is handed on.
                new CustomSmtpProvider(new ProviderConfiguration(element, crm), new ManualResetEvent(false)).Run();

                Console.WriteLine("Arrived at the mail server:");
                foreach (SmtpMessage message in smtp.ReceivedEmail)
                {
                    Console.WriteLine("  from {0} to {1}: {2}", message.FromAddress, message.ToAddresses[0], message.Subject);
                }
            }

            Console.WriteLine("In CRM:");
            foreach (Guid id in emails)
            {
                Entity email = crm.Retrieve("email", id, new ColumnSet("subject", "new_emailrouter", "new_isrouterapplicable", "statuscode"));
                Console.WriteLine("  {0}: router {1}, applicable {2}, status {3}", email["subject"],
                    email.GetAttributeValue<OptionSetValue>("new_emailrouter").Value, email["new_isrouterapplicable"],
                    email.GetAttributeValue<OptionSetValue>("statuscode").Value);
            }
        }

        /// <summary>
        /// A system user or queue of that router, delivering by Email Router, its access not yet approved
        /// </summary>
        private static EntityReference Sender(string entityName, int router)
        {
            Entity sender = new Entity(entityName);
            sender["new_emailrouter"] = new OptionSetValue(router);
            sender["emailrouteraccessapproval"] = new OptionSetValue(2);
            sender["outgoingemaildeliverymethod"] = new OptionSetValue(2);
            return new EntityReference(entityName, crm.Create(sender));
        }

        private static EntityCollection Party(EntityReference party, string address)
        {
            Entity activityParty = new Entity("activityparty");
            activityParty["partyid"] = party;
            activityParty["addressused"] = address;
            return new EntityCollection(new List<Entity> { activityParty });
        }

        /// <summary>
        /// An email pending send, created through the service so that the plug-in stamps it
        /// </summary>
        private static Guid Email(EntityReference from, string fromAddress, string subject)
        {
            Entity email = new Entity("email");
            email["from"] = Party(from, fromAddress);
            // The recipient has only an address, which is all Run reads to build the To list.
            email["to"] = Party(null, "customer@example.com");
            email["subject"] = subject;
            email["description"] = "<p>" + subject + "</p>";
            email["statuscode"] = new OptionSetValue(6);
            email["deliveryattempts"] = 0;
            return crm.Create(email);
        }
    }
}
