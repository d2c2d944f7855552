/*
 * Decides, from a package context's collect type and its optional JSON "Collect" entry, which
 * collectors run, and reads sfb target accounts and the trace duration from the same JSON.
 * Diagnostic packages enable every collector except the VDA CEIP and storefront ones, and apply
 * per-collector switches when "Collect" is present. CEIP packages enable only the header collector
 * and, on a machine with the VDA role, the VDA CEIP collector. Every method that reads "Collect"
 * deserializes it again into CollectorParameters, so nothing is cached between calls.
 */
using System;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Linq;
using Telemetry.HeaderGeneration;

namespace Telemetry.Collection
{
    public static class CollectorParameterParser
    {
        internal static bool IsVdaCeipCollector(string collectorId)
        {

            // Both the legacy "sysinfo" id and "VdaCEIP" count as the VDA CEIP collector; the
            // match is exact and case-sensitive.
            return (new string[] { "sysinfo" /* backward compatibility */, "VdaCEIP" }).Any(s => s == collectorId);
        }

        internal static bool IsStoreFrontCeipCollector(string collectorId)
        {
            return collectorId == "storefront";
        }

        public static bool IsCollectorEnabled(string collectorId, PackageContext context)
        {
            // Any collect type other than Diagnostic goes to the else branch, where only Ceip can
            // enable anything.
            if (context.CollectType == CollectTypeEnum.Diagnostic)
            {
                // CEIP-only collectors never run in a diagnostic package, whatever the "Collect"
                // JSON says.
                if (IsVdaCeipCollector(collectorId) || IsStoreFrontCeipCollector(collectorId))
                {
                    return false;
                }

                if (!context.ContainsKey("Collect"))
                {
                    // by default, collect everything except sfb, which needs target accounts.
                    if (collectorId == "sfb")
                    {
                        return false;
                    }
                    return true;
                }
                else
                {
                    JavaScriptSerializer deserializer = new JavaScriptSerializer();

                    // The JSON is parsed again on every call; a parameter section missing from it
                    // reads as disabled, except trace and file, which default to enabled below.
                    var parameters = deserializer.Deserialize<CollectorParameters>(context["Collect"]);

                    // Ids are matched exactly and case-sensitively; an id not listed here falls to
                    // the default case and is enabled.
                    switch (collectorId)
                    {

                        case "wmi":
                            return parameters.wmi.enabled;

                        case "process":
                            return parameters.process.enabled;

                        case "registry":
                            return parameters.registry.enabled;

                        case "crashreport":
                            return parameters.crashreport.enabled;

                        case "header":
                            return parameters.header.enabled;

                        case "trace":
                            return parameters.trace == null || parameters.trace.enabled;

                        case "localdata":
                            return parameters.localdata.enabled;

                        case "sitedata":
                            return parameters.sitedata.enabled;

                        case "msi":
                            return parameters.msi.enabled;

                        case "file":
                            return parameters.file == null || parameters.file.enabled;

                        case "sfb":
                            // sfb needs its section, its switch and at least one target, either a
                            // single account or an account list, which is the same data
                            // GetRtopLogTargetUsers reads later.
                            return parameters.sfb != null && parameters.sfb.enabled
                                   && (parameters.sfb.account != null || parameters.sfb.accounts != null);

                        case "vcu":
                            return parameters.vcu.enabled;

                        case "tooltelemetry":
                            return parameters.tooltelemetry.enabled;

                        default:
                            return true;

                    }

                }

            }
            else
            {
                // Any collect type other than Ceip yields false here.
                return context.CollectType == CollectTypeEnum.Ceip && IsCeipCollector(collectorId);
            }
        }

        /// <summary>
        /// Because of short-circuit evaluation, "header" never triggers a VDA role probe; for any
        /// other id a new XenDesktopVdaCollector checks the role on every call.
        /// </summary>
        internal static bool IsCeipCollector(string collectorId)
        {
            // ceip data collecting is available on VDA only
            return collectorId == "header" || (new XenDesktopVdaCollector().GetIsRolePresent() && IsVdaCeipCollector(collectorId));
        }

        /// <summary>
        /// Returns an empty list when "Collect" is missing, sfb is absent or disabled, or neither
        /// account field is set.
        /// </summary>
        public static List<string> GetRtopLogTargetUsers(PackageContext context)
        {
            var targetList = new List<string>();

            if (context.ContainsKey("Collect"))
            {
                JavaScriptSerializer deserializer = new JavaScriptSerializer();

                SfbParameter sfbConfig = deserializer.Deserialize<CollectorParameters>(context["Collect"]).sfb;

                if (sfbConfig != null && sfbConfig.enabled)
                {
                    // A single account wins over the list: when both are set, only account is
                    // used.
                    if (sfbConfig.account != null)
                    {
                        targetList.Add(sfbConfig.account);
                    }
                    else if (sfbConfig.accounts != null)
                    {
                        targetList = sfbConfig.accounts;
                    }
                }
            }

            return targetList.Select(account => account.StartsWith(".") ? System.Net.Dns.GetHostName() + account.Substring(1) : account).ToList<string>();
            
        }

        /// <summary>
        /// Returns the trace section's durationSeconds, or 0 when "Collect" or its trace section is
        /// absent, so callers cannot tell an absent section from an explicit 0.
        /// </summary>
        public static int GetTraceDuration(PackageContext context)
        {
            if (context.ContainsKey("Collect"))
            {
                JavaScriptSerializer deserializer = new JavaScriptSerializer();

                var parameters = deserializer.Deserialize<CollectorParameters>(context["Collect"]);

                if (parameters.trace != null)
                {
                    return parameters.trace.durationSeconds;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                return 0;
            }
        }
    }
}
