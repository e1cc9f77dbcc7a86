/// Stand-in for the Dynamics CRM Email Router, the host program that loads outgoing
/// e-mail providers: its provider framework (configuration, logging, SMTP settings and
/// the polling send loop) with only the members that CustomSmtpProvider calls.
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading;
using System.Xml.Linq;

namespace Microsoft.Crm
{
    public class CrmArgumentException : ArgumentException
    {
        public CrmArgumentException(string message) : base(message) { }
    }
}

namespace Microsoft.Crm.Tools.Email.Providers
{
    public enum LogLevel { Off, Low, Medium, Verbose }

    /// <summary>
    /// Writes the router's service log to standard output
    /// </summary>
    public class ServiceLogger
    {
        public void Log(EventLogEntryType entryType, LogLevel level, string message, int eventId)
        {
            Console.WriteLine("{0} {1} [{2}] {3}", entryType, level, eventId, message);
        }
    }

    /// <summary>
    /// The provider's element of the router's configuration file and the CRM connection
    /// the router was set up with
    /// </summary>
    public class ProviderConfiguration
    {
        public ProviderConfiguration(XElement element, IOrganizationService crmService)
        {
            this.Element = element;
            this.CrmService = crmService;
            this.ConfigNodeReader = new ConfigNodeReader(element);
        }

        public XElement Element { get; private set; }
        public IOrganizationService CrmService { get; private set; }
        public ConfigNodeReader ConfigNodeReader { get; private set; }
    }

    public class ConfigNodeReader
    {
        public ConfigNodeReader(XElement element)
        {
            this.element = element;
        }

        /// <summary>
        /// Reads the integer held by the child element of that name
        /// </summary>
        public int GetCheckedIntValue(string name, int defaultValue, int minValue, int maxValue, bool optional)
        {
            XElement node = element.Element(name);
            if (null == node)
            {
                if (optional)
                {
                    return defaultValue;
                }
                throw new CrmArgumentException(string.Format("The setting {0} is missing", name));
            }
            int value;
            if (!int.TryParse(node.Value.Trim(), out value) || value < minValue || value > maxValue)
            {
                throw new CrmArgumentException(string.Format("The setting {0} must be an integer from {1} to {2}", name, minValue, maxValue));
            }
            return value;
        }

        private XElement element;
    }

    public class SmtpConfiguration
    {
        public string ServerName { get; set; }
        public int ServerPort { get; set; }
        public int ConnectionTimeout { get; set; }
        public bool UseDefaultCredentials { get; set; }
        public bool UseSsl { get; set; }
        public SmtpDeliveryMethod DeliverUsing { get; set; }
        public ICredentialsByHost Credentials { get; set; }
    }

    /// <summary>
    /// Base of the outgoing providers: the router polls the provider for emails and sends them
    /// </summary>
    public abstract class SmtpPollingSendEmailProvider
    {
        protected SmtpPollingSendEmailProvider(ProviderConfiguration providerConfiguration, ManualResetEvent shutdownEvent)
        {
            this.ProviderConfiguration = providerConfiguration;
            this.shutdownEvent = shutdownEvent;
            this.ServiceLogger = new ServiceLogger();
        }

        protected abstract SmtpClient RetrieveConfiguredSmtpClient();
        protected abstract Entity RetrieveNextMessageInternal();

        protected bool HasAttachments { get; set; }
        protected ServiceLogger ServiceLogger { get; private set; }
        protected ProviderConfiguration ProviderConfiguration { get; private set; }

        protected IOrganizationService GetCrmService()
        {
            return this.ProviderConfiguration.CrmService;
        }

        protected SmtpConfiguration RetrieveSmtpConfiguration()
        {
            XElement element = this.ProviderConfiguration.Element;
            string userName = (string)element.Element("UserName");
            return new SmtpConfiguration
            {
                ServerName = (string)element.Element("ServerName"),
                ServerPort = this.ProviderConfiguration.ConfigNodeReader.GetCheckedIntValue("ServerPort", 25, 1, 65535, true),
                ConnectionTimeout = this.ProviderConfiguration.ConfigNodeReader.GetCheckedIntValue("ConnectionTimeout", 100000, 0, Int32.MaxValue, true),
                UseSsl = (bool?)element.Element("UseSsl") ?? false,
                UseDefaultCredentials = null == userName,
                Credentials = null == userName ? null : new NetworkCredential(userName, (string)element.Element("Password")),
                DeliverUsing = SmtpDeliveryMethod.Network
            };
        }

        /// <summary>
        /// One polling pass: sends each email the provider hands on and marks it sent in CRM
        /// </summary>
        public void Run()
        {
            Entity email;
            while (!shutdownEvent.WaitOne(0) && null != (email = RetrieveNextMessageInternal()))
            {
                try
                {
                    using (MailMessage message = new MailMessage())
                    {
                        message.From = new MailAddress(Addresses(email, "from")[0]);
                        Array.ForEach(Addresses(email, "to"), message.To.Add);
                        Array.ForEach(Addresses(email, "cc"), message.CC.Add);
                        Array.ForEach(Addresses(email, "bcc"), message.Bcc.Add);
                        message.Subject = email.GetAttributeValue<string>("subject");
                        message.Body = email.GetAttributeValue<string>("description");
                        message.IsBodyHtml = true;
                        if (this.HasAttachments)
                        {
                            QueryExpression query = new QueryExpression("activitymimeattachment") { ColumnSet = new ColumnSet("filename", "body") };
                            query.Criteria.AddCondition("objectid", ConditionOperator.Equal, email.Id);
                            foreach (Entity attachment in GetCrmService().RetrieveMultiple(query).Entities)
                            {
                                message.Attachments.Add(new Attachment(new MemoryStream(Convert.FromBase64String(attachment.GetAttributeValue<string>("body"))),
                                    attachment.GetAttributeValue<string>("filename")));
                            }
                        }
                        RetrieveConfiguredSmtpClient().Send(message);
                    }
                    Entity sent = new Entity(email.LogicalName, email.Id);
                    sent["statecode"] = new OptionSetValue(1);
                    sent["statuscode"] = new OptionSetValue(3);
                    GetCrmService().Update(sent);
                }
                catch (Exception e)
                {
                    this.ServiceLogger.Log(EventLogEntryType.Error, LogLevel.Low, string.Format("Sending email {0} failed: {1}", email.Id, e.Message), 31432);
                }
            }
        }

        private static string[] Addresses(Entity email, string field)
        {
            EntityCollection parties = email.GetAttributeValue<EntityCollection>(field);
            return null == parties ? new string[0] : parties.Entities.Select(p => p.GetAttributeValue<string>("addressused")).ToArray();
        }

        private ManualResetEvent shutdownEvent;
    }
}
