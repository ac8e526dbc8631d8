/*
 * Adds and deletes Windows Firewall allow rules for a program through the firewall COM objects,
 * which are created from their ProgIDs. Rules are matched by name: creation stores the given name,
 * and removal deletes by that same name. Both methods log and swallow every exception, so callers
 * get no signal of failure.
 */
namespace Telsavex.Core.Services.Connect
{
    using Telsavex.Core.Utils;
    using NetFwTypeLib;
    using System;

    public static class Firewall
    {
        public static void CreateApplicationFirewallRule(string applicationName, string applicationFilePath, string description)
        {
            try
            {
                Type ruleType = Type.GetTypeFromProgID("HNetCfg.FWRule");
                Type policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                INetFwRule fwRule = (INetFwRule)Activator.CreateInstance(ruleType);
                INetFwPolicy2 policy = (INetFwPolicy2)Activator.CreateInstance(policyType);


                // The rule's ApplicationName holds the executable path, which limits the allow
                // action to that program; a null display name is stored as an empty string.
                fwRule.ApplicationName = applicationFilePath;
                fwRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;

                fwRule.Description = description;
                fwRule.Enabled = true;
                fwRule.InterfaceTypes = "All";
                fwRule.Name = applicationName ?? "";

                // The rule affects the firewall only once it is added to the policy's rule
                // collection.
                policy.Rules.Add(fwRule);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log(ex.Message);
            }

        }

        public static void RemoveApplicationFirewallRule(string applicationName)
        {
            try
            {
                Type ruleType = Type.GetTypeFromProgID("HNetCfg.FWRule");
                Type policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                INetFwRule fwRule = (INetFwRule)Activator.CreateInstance(ruleType);
                INetFwPolicy2 policy = (INetFwPolicy2)Activator.CreateInstance(policyType);

                foreach (INetFwRule rule in policy.Rules)
                {
                    // A rule with a null Name throws here, and the exception is caught and logged
                    // below. Remove is given the name rather than the rule object, so the deletion
                    // is done by name.
                    if (rule.Name.Equals(applicationName))
                    {
                        policy.Rules.Remove(applicationName);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log(ex.Message);
            }

        }
    }
}
