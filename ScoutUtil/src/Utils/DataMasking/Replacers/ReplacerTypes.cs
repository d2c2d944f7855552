/*
 * Lists the kinds of value replaced when masking data. Each member carries a Description that
 * drops the Replacer suffix, for example DomainReplacer gives "Domain"; it is read through
 * reflection, not by ToString.
 */
using System.ComponentModel;

namespace ScoutUtil.Utils.DataMasking.Replacers;

public enum ReplacerTypes
{
    [Description("Username")]
    UserNameReplacer,
    [Description("WorkGroup")]
    WorkGroupReplacer,
    [Description("Domain")]
    DomainReplacer,
    [Description("Server")]
    ServerReplacer,
    [Description("IPAddress")]
    IPAddressReplacer,
    [Description("Catalog")]
    CatalogReplacer,
    [Description("DeliveryGroup")]
    DeliveryGroupReplacer,
    [Description("Hypervisor")]
    HypervisorReplacer,
    [Description("Application")]
    ApplicationReplacer,
    [Description("Sid")]
    SidReplacer,
    [Description("Hid")]
	HidReplacer
}
