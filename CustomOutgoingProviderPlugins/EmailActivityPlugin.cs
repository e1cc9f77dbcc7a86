/*
 * Sets two routing attributes on an email record that passes through the plugin, based on who
 * sends it. Execute takes the first sender party, which must be a system user or a queue, and
 * reads three option values from that record. It copies new_emailrouter onto the email as it is.
 * It sets new_isrouterapplicable to true only when the approval value is 1 and the delivery method
 * is 2. The constructor reads the unsecure config before any call, and that config can switch off
 * the approval check for every later Execute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CustomOutgoingProviderPlugins
{
    public class EmailActivityPlugin : IPlugin
    {
      /// <summary>
      /// Starts as true and changes only when the config reads exactly EmailAddressApproval:No,
      /// ignoring case.
      /// </summary>
      private bool _checkEmailAddressApproval;
      public EmailActivityPlugin(string unSecureConfig, string secureConfig)
      {
        _checkEmailAddressApproval = true;
        //string unSecureConfig: This string should have 'key:value'.
        if (!string.IsNullOrWhiteSpace(unSecureConfig))
        {
          // "EmailAddressApproval:No" splits into two parts. "a:b:c" gives three parts and is
          // ignored. Spaces are not trimmed, so "EmailAddressApproval: No" leaves the check on.
          string[] arrConfig = unSecureConfig.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
          if (arrConfig != null && arrConfig.Length == 2)
          {
            if (string.Equals("EmailAddressApproval", arrConfig[0], StringComparison.OrdinalIgnoreCase)
              && string.Equals("No", arrConfig[1], StringComparison.OrdinalIgnoreCase))
            {
              _checkEmailAddressApproval = false;
            }
          }
        }
      }

      public void Execute(IServiceProvider serviceProvider)
      {
        ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
        tracingService.Trace("Start of Email Activity plugin.");

        IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
        // A missing Target, or one that is not an Entity, ends the plugin with no change.
        if (!context.InputParameters.Contains("Target")
            || !(context.InputParameters["Target"] is Entity))
        {
          return;
        }

        Entity emailActivity = (Entity)context.InputParameters["Target"];
        // This comparison is case-sensitive, unlike the other name checks here.
        if (!string.Equals(emailActivity.LogicalName, "email"))
        {
          return;
        }

        tracingService.Trace("Target is email activity");

        EntityCollection fromCollection = emailActivity.Attributes.Contains("from")
          ? (EntityCollection)emailActivity["from"] : null;

        if (null == fromCollection)
        {
          tracingService.Trace("From field is null for this activity and hence returning.");
          return;
        }

        IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
        // Retrieves run as the context user, so the sender lookup depends on that user's access.
        IOrganizationService orgService = serviceFactory.CreateOrganizationService(context.UserId);


        OptionSetValue emailRouter = null;
        // These defaults are the same values that the check at the end treats as applicable, so a
        // sender that lacks either attribute still counts as approved or as using the router.
        int emailRouterAccessApproval = 1;
        int outgoingEmailDeliveryMethod = 2;
        // Only the first party in the from list is used.
        EntityReference from = (EntityReference)fromCollection[0]["partyid"];

        if (string.Equals(from.LogicalName, "systemuser", StringComparison.OrdinalIgnoreCase))
        {
          tracingService.Trace("From is System user");
          Entity systemUser = orgService.Retrieve("systemuser", from.Id,
            new ColumnSet("new_emailrouter", "outgoingemaildeliverymethod", "emailrouteraccessapproval"));
          emailRouter = systemUser.Attributes.Contains("new_emailrouter") ? (OptionSetValue)systemUser["new_emailrouter"] : null;
          emailRouterAccessApproval = systemUser.Attributes.Contains("emailrouteraccessapproval") ? ((OptionSetValue)systemUser["emailrouteraccessapproval"]).Value : 1;
          outgoingEmailDeliveryMethod = systemUser.Attributes.Contains("outgoingemaildeliverymethod") ? ((OptionSetValue)systemUser["outgoingemaildeliverymethod"]).Value : 2;
        }
        else
        {
          if (string.Equals(from.LogicalName, "queue", StringComparison.OrdinalIgnoreCase))
          {
            tracingService.Trace("From is Queue");
            Entity queue = orgService.Retrieve("queue", from.Id, new ColumnSet("new_emailrouter", "outgoingemaildeliverymethod", "emailrouteraccessapproval"));
            emailRouter = queue.Attributes.Contains("new_emailrouter") ? (OptionSetValue)queue["new_emailrouter"] : null;
            emailRouterAccessApproval = queue.Attributes.Contains("emailrouteraccessapproval") ? ((OptionSetValue)queue["emailrouteraccessapproval"]).Value : 1;
            outgoingEmailDeliveryMethod = queue.Attributes.Contains("outgoingemaildeliverymethod") ? ((OptionSetValue)queue["outgoingemaildeliverymethod"]).Value : 2;
          }
          else
          {
            tracingService.Trace("Sender is not SystemUser or Queue. LogicalName: {0}", from.LogicalName);
            // Any other sender type throws instead of leaving the email unchanged.
            throw new NotSupportedException();
          }
        }

        if (emailActivity.Attributes.Contains("new_emailrouter"))
        {
          // emailRouter can be null here, which writes null over any value already on the email.
          emailActivity["new_emailrouter"] = emailRouter;
        }
        else
        {
          emailActivity.Attributes.Add("new_emailrouter", emailRouter);
        }

        // With the check off, approval is forced to 1, so only the delivery method decides.
        if (!_checkEmailAddressApproval)
        {
          emailRouterAccessApproval = 1;
        }

        // For example, approval 0 with the check on gives false. With the check off it becomes 1,
        // so delivery method 2 gives true.
        if (emailActivity.Attributes.Contains("new_isrouterapplicable"))
        {
          emailActivity["new_isrouterapplicable"] = (emailRouterAccessApproval == 1
                && outgoingEmailDeliveryMethod == 2);
        }
        else
        {
          emailActivity.Attributes.Add("new_isrouterapplicable", (emailRouterAccessApproval == 1
                && outgoingEmailDeliveryMethod == 2));
        }
      }
    }
}
