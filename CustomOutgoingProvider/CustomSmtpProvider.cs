/*
 * Pulls outgoing email records from the CRM service in buffered batches and gives them to the
 * polling SMTP send base class one at a time. RetrieveNextMessageInternal reads from a BatchEmails
 * buffer. When the buffer runs out, it refills it under a static lock through GetPendingEmails,
 * which issues BackgroundSendEmailRequest queries. Every refill asks for never-attempted emails.
 * At most once every five minutes, it also asks for already-attempted emails with status code 7 or
 * 6 that have gone unmodified for a configured delay. The SmtpClient is built lazily, cached, and
 * disposed whenever a refill returns nothing.
 */
using Microsoft.Crm;
using Microsoft.Crm.Tools.Email.Providers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Diagnostics;
using System.Globalization;

namespace CustomOutgoingProvider
{
    /// <summary>
    /// Overrides client creation and message retrieval of the polling provider, and keeps the
    /// current batch and the client between calls.
    /// </summary>
    public class CustomSmtpProvider : SmtpPollingSendEmailProvider
    {
        #region Overriden Methods
        public CustomSmtpProvider
            (
                ProviderConfiguration providerConfiguration,
                System.Threading.ManualResetEvent shutdownEvent
            )
            :
            base(providerConfiguration, shutdownEvent)
        {
            // Starting from MinValue makes the first GetPendingEmails call exceed the five-minute
            // gap, so the retry queries run at startup.
            _delayedEmailsRetrieved = DateTime.MinValue;
        }

        /// <summary>
        /// Returns the cached client, which is built on first use and again after
        /// RetrieveNextMessageInternal disposes it.
        /// </summary>
        protected override SmtpClient RetrieveConfiguredSmtpClient()
        {
            /// Return cached SmtpClient instance or create a new one.
            return this.ConfiguredSmtpClient;
        }

        /// <summary>
        /// Returns the next buffered email, refilling the buffer only when it is exhausted, and
        /// returns null when a refill also finds nothing.
        /// </summary>
        protected override Entity RetrieveNextMessageInternal()
        {
            Entity nextEmail = null;

            if (null != _emails)
            {
                nextEmail = _emails.RetrieveNext();
                if (null != nextEmail)
                {
                    // CurrentHasAttachment reads at the index that RetrieveNext just advanced, so
                    // this must follow RetrieveNext to match the returned email.
                    this.HasAttachments = _emails.CurrentHasAttachment;
                    return nextEmail;
                }
                // An exhausted batch is dropped so a fresh one is built and queried below.
                _emails = null;
            }
            // The query methods append into _emails, so the new buffer must exist before they run.
            _emails = new BatchEmails();

            // lockObj is static, so refill queries from all instances of this provider in the
            // process run one at a time.
            lock (lockObj)
            {
                /// Read pending email entities which are still in
                /// pending-send and sending state
                GetPendingEmails();
            }

            nextEmail = _emails.RetrieveNext();
            if (null != _emails)
            {
                if (null != nextEmail)
                {
                    this.HasAttachments = _emails.CurrentHasAttachment;
                    return nextEmail;
                }
                // Clearing the buffer makes the next call query again instead of reading an empty
                // batch.
                _emails = null;
            }

            // With nothing left to send, the client is released, and the ConfiguredSmtpClient
            // property rebuilds it from RetrieveSmtpConfiguration on the next send.
            if (null != configuredSmtpClient)
            {
                ConfiguredSmtpClient.Dispose();
                configuredSmtpClient = null;
            }

            return null;
        }
        #endregion
        #region Private Methods

        /// <summary>
        /// Retrieve email entities which are flagged for this router
        /// </summary>
        private void GetPendingEmails()
        {
            // On the first call, the gap from MinValue is huge, so both retry queries run. Calls
            // within five minutes of that skip them. If a query throws, the timestamp is not
            // updated, so the next refill tries them again. Retry results are added before new
            // emails, so they are handed out first.
            if (DateTime.UtcNow.Subtract(_delayedEmailsRetrieved).TotalMinutes > 5)
            {
                /// Read older email entities which are in sending state
                GetSendingStateEmails();

                /// Read older email entities which are in pending-send state
                GetPendingSendStateEmails();
                _delayedEmailsRetrieved = DateTime.UtcNow;
            }

            this.ServiceLogger.Log(EventLogEntryType.Information,
                LogLevel.Verbose,
                "Retrieving new Emails",
                31431);
            /// Read pending email entities which are in pending-send state
            GetNewEmails();
        }

        /// <summary>
        /// Gets the new pending emails.
        /// </summary>
        private void GetNewEmails()
        {
            // Each query requests only the first page of 25 records, so one refill adds at most 75
            // emails.
            QueryExpression query = new QueryExpression("email");
            query.PageInfo.Count = 25;
            query.PageInfo.PageNumber = 1;

            /// Selecting the columns to be returned.
            query.ColumnSet = new ColumnSet("from", "to", "cc", "bcc", "subject", 
                "description", "prioritycode", "activityid", "modifiedon");
            FilterExpression FilterExp = new FilterExpression();

            FilterExp.AddCondition("new_isrouterapplicable", ConditionOperator.Equal, true);
            // EmailRouter is read from the provider configuration with default 1 and range 0 to
            // Int32.MaxValue. Only emails tagged with this router number and flagged as
            // router-applicable are picked up.
            int emailRouter = this.ProviderConfiguration.ConfigNodeReader.GetCheckedIntValue
                ("EmailRouter", 1, 0,
                Int32.MaxValue, true);
            FilterExp.AddCondition("new_emailrouter", ConditionOperator.Equal, emailRouter);
            // Zero delivery attempts separates new emails from the retry queries, which require
            // attempts greater than 0, so the result sets do not overlap.
            FilterExp.AddCondition("deliveryattempts", ConditionOperator.Equal, 0);
            FilterExp.AddCondition("statuscode", ConditionOperator.Equal, 6);
            
            query.Criteria = FilterExp;
            
            BackgroundSendEmailRequest req = new BackgroundSendEmailRequest();
            req.Query = query;
            // The response pairs an entity collection with a parallel attachment-flag array, and
            // AddRange requires both to have the same length.
            BackgroundSendEmailResponse response = (BackgroundSendEmailResponse)GetCrmService().Execute(req);
            if(null != response)
            {
                _emails.AddRange(response.EntityCollection, response.HasAttachments);
            }
        }

        private void GetPendingSendStateEmails()
        {
            QueryExpression query = new QueryExpression("email");
            query.PageInfo.Count = 25;
            query.PageInfo.PageNumber = 1;

            /// Selecting the columns to be returned.
            query.ColumnSet = new ColumnSet("from", "to", "cc", "bcc", "subject", 
                                       "description", "prioritycode", "activityid", "modifiedon");
            FilterExpression FilterExp = new FilterExpression();

            FilterExp.AddCondition("new_isrouterapplicable", ConditionOperator.Equal, true);
            int emailRouter = this.ProviderConfiguration.ConfigNodeReader.GetCheckedIntValue
                ("EmailRouter", 1, 0,
                Int32.MaxValue, true);
            FilterExp.AddCondition("new_emailrouter", ConditionOperator.Equal, emailRouter);
            // Only emails already attempted at least once and still at status code 6 are retried
            // here.
            FilterExp.AddCondition("deliveryattempts", ConditionOperator.GreaterThan, 0);
            FilterExp.AddCondition("statuscode", ConditionOperator.Equal, 6);
            // The cutoff is formatted with the invariant "u" universal sortable pattern. An email
            // qualifies only if its last modification is older than the cutoff from
            // GetPendingDelay.
            FilterExp.AddCondition("modifiedon", ConditionOperator.LessThan, GetPendingDelay().ToString("u", CultureInfo.InvariantCulture));      
            query.Criteria = FilterExp;
            
            BackgroundSendEmailRequest req = new BackgroundSendEmailRequest();
            req.Query = query;
            BackgroundSendEmailResponse response = (BackgroundSendEmailResponse)GetCrmService().Execute(req);
            if(null != response)
            {
                _emails.AddRange(response.EntityCollection, response.HasAttachments);
            }
        }

        private void GetSendingStateEmails()
        {
            QueryExpression query = new QueryExpression("email");
            query.PageInfo.Count = 25;
            query.PageInfo.PageNumber = 1;
            
            /// Selecting the columns to be returned.
            query.ColumnSet = new ColumnSet("from", "to", "cc", "bcc", "subject", 
                                       "description", "prioritycode", "activityid", "modifiedon");
            FilterExpression FilterExp = new FilterExpression();
            FilterExp.AddCondition("new_isrouterapplicable", ConditionOperator.Equal, true);
            int emailRouter = this.ProviderConfiguration.ConfigNodeReader.GetCheckedIntValue
                ("EmailRouter", 1, 0,
                Int32.MaxValue, true);
            FilterExp.AddCondition("new_emailrouter", ConditionOperator.Equal, emailRouter);
            FilterExp.AddCondition("deliveryattempts", ConditionOperator.GreaterThan, 0);
            // Same shape as the pending-send retry query, but it selects status code 7 and uses
            // the SendingStatusDelay cutoff.
            FilterExp.AddCondition("statuscode", ConditionOperator.Equal, 7);
            FilterExp.AddCondition("modifiedon", ConditionOperator.LessThan, GetSendingDelay().ToString("u", CultureInfo.InvariantCulture));       
            query.Criteria = FilterExp;
            
            BackgroundSendEmailRequest req = new BackgroundSendEmailRequest();
            req.Query = query;
            BackgroundSendEmailResponse response = (BackgroundSendEmailResponse)GetCrmService().Execute(req);
            if(null != response)
            {
                _emails.AddRange(response.EntityCollection, response.HasAttachments);
            }
        }

        /// <summary>
        /// The delay is in milliseconds with a floor of 1200000 (20 minutes). For example, a
        /// configured 600000 is raised to 1200000, giving a cutoff 20 minutes before now.
        /// </summary>
        private DateTime GetPendingDelay()
        {
            int delay = this.ProviderConfiguration.ConfigNodeReader.GetCheckedIntValue
                ("PendingStatusDelay", 1200000, 0, Int32.MaxValue, true);
            if (delay < 1200000)
            {
                delay = 1200000;
            }

            return DateTime.UtcNow.AddMilliseconds(-1 * delay);
        }

        /// <summary>
        /// The default is 1800000 ms (30 minutes) with no floor. A configured 0 puts the cutoff at
        /// the current time.
        /// </summary>
        private DateTime GetSendingDelay()
        {
            int delay = this.ProviderConfiguration.ConfigNodeReader.GetCheckedIntValue
                ("SendingStatusDelay", 1800000, 0, Int32.MaxValue, true);

            return DateTime.UtcNow.AddMilliseconds(-1 * delay);
        }

        #endregion

        #region Member Variables
        /// <summary>
        /// Null until first use and after disposal in RetrieveNextMessageInternal.
        /// </summary>
        private SmtpClient configuredSmtpClient;
        private static object lockObj = new object();
        #endregion
        #region Private Properties

        /// <summary>
        ///  Provider Configured  SmtpClient Object
        /// </summary>
        private SmtpClient ConfiguredSmtpClient
        {
            // Copies host, port, timeout, SSL and delivery method from the configuration. Explicit
            // credentials are assigned only when default credentials are off.
            get
            {
                if (null == configuredSmtpClient)
                {
                    SmtpConfiguration config = this.RetrieveSmtpConfiguration();
                    this.configuredSmtpClient = new SmtpClient();
                    configuredSmtpClient.Host = config.ServerName;
                    configuredSmtpClient.Port = config.ServerPort;
                    configuredSmtpClient.Timeout = config.ConnectionTimeout;
                    configuredSmtpClient.UseDefaultCredentials = config.UseDefaultCredentials;
                    configuredSmtpClient.EnableSsl = config.UseSsl;
                    configuredSmtpClient.DeliveryMethod = config.DeliverUsing;
                    if (!configuredSmtpClient.UseDefaultCredentials)
                    {
                        configuredSmtpClient.Credentials = config.Credentials;
                    }
                }
                return configuredSmtpClient;
            }
        }
        /// <summary>
        /// Initialised to MinValue here as well as in the constructor, and updated only after both
        /// retry queries succeed.
        /// </summary>
        DateTime _delayedEmailsRetrieved = DateTime.MinValue;
        /// <summary>
        /// Null between batches, and replaced on each refill.
        /// </summary>
        private BatchEmails _emails;
        #endregion

    }

    /// <summary>
    /// Email Helper class which wraps an Entity Collection for easy incremental
    /// lookup
    /// Note, this class is not thread safe
    /// </summary>
    internal class BatchEmails
    {
        #region CTOR
        /// <summary>
        /// An index of -1 means nothing has been read yet, so the first RetrieveNext returns
        /// element 0.
        /// </summary>
        public BatchEmails()
        {
            this.index = -1;
            this.emails = new List<Entity>(15);
            this.hasAttachments = new List<bool>(15);
        }
        #endregion

        #region Public Members
        /// <summary>
        /// Keeps emails and hasAttachments index-aligned. If either input is null, nothing is
        /// added. A length mismatch throws before anything is added, so a partial append cannot
        /// misalign the lists.
        /// </summary>
        public void AddRange(EntityCollection emailCollection, bool[] emailHasAttachments)
        {
            if (null != emailCollection && null != emailHasAttachments)
            {
                if (emailCollection.Entities.Count != emailHasAttachments.Length)
                {
                    throw new CrmArgumentException("The size of both inputs should be same");
                }

                foreach (Entity email in emailCollection.Entities)
                {
                    emails.Add(email);
                }
                hasAttachments.AddRange(emailHasAttachments);
            }
        }

        public Entity RetrieveNext()
        {
            // Example: with 3 emails and an index of 2, 3 < 3 fails, so the method returns null
            // and leaves the index unchanged. Repeated calls keep returning null.
            if ((1 + this.index) < this.emails.Count)
            {
                return this.emails[++index];
            }
            else
            {
                return null;

            }
        }
        #endregion

        #region Public Properties
        public int CurrentIndex
        {
            get { return this.index; }
        }

        public bool CurrentHasAttachment
        {
            // This is valid only after RetrieveNext has returned an email. At index -1 the list
            // lookup throws.
            get { return this.hasAttachments[this.CurrentIndex]; }
        }
        #endregion

        #region Member Variables
        List<Entity> emails;
        List<bool> hasAttachments;
        int index;
        #endregion
    }
}
