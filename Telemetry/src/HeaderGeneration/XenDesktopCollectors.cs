namespace Telemetry.HeaderGeneration
{
    using System;
    using System.ComponentModel.Composition;
    using Telemetry.ScoutCollector;

    // The role header providers. Each role is present when MSI knows a product of its upgrade
    // code. The products' upgrade codes are not in this repository, so each role lists
    // UnknownUpgradeCodes (the nil GUID, which no product carries): detection still asks MSI and
    // finds no product on Windows; where msi.dll is missing it throws DllNotFoundException.

    internal static class RoleUpgradeCodes
    {
        internal static readonly Guid[] UnknownUpgradeCodes = { Guid.Empty };
    }

    [Export(typeof(IHeaderProvider))]
    public class XenDesktopVdaCollector : UpgradeCodeDetection
    {
        protected override Guid[] UpgradeCodes => RoleUpgradeCodes.UnknownUpgradeCodes;

        public override void PopulateHeader(Header header, PackageContext context)
        {
            header.Add(ConstantStrings.strXDRole, ConstantStrings.strVdaRole);
        }
    }

    [Export(typeof(IHeaderProvider))]
    public class XenDesktopDdcCollector : UpgradeCodeDetection
    {
        protected override Guid[] UpgradeCodes => RoleUpgradeCodes.UnknownUpgradeCodes;

        public override void PopulateHeader(Header header, PackageContext context)
        {
            header.Add(ConstantStrings.strXDRole, ConstantStrings.strDdcRole);
        }
    }

    [Export(typeof(IHeaderProvider))]
    public class XenDesktopStoreFrontCollector : UpgradeCodeDetection
    {
        protected override Guid[] UpgradeCodes => RoleUpgradeCodes.UnknownUpgradeCodes;

        public override void PopulateHeader(Header header, PackageContext context)
        {
            header.Add(ConstantStrings.strXDRole, Role.StoreFront.ToString());
        }
    }

    [Export(typeof(IHeaderProvider))]
    public class XenDesktopSecurePrivateAccessCollector : UpgradeCodeDetection
    {
        protected override Guid[] UpgradeCodes => RoleUpgradeCodes.UnknownUpgradeCodes;

        public override void PopulateHeader(Header header, PackageContext context)
        {
            header.Add(ConstantStrings.strXDRole, Role.SPA.ToString());
        }
    }

    [Export(typeof(IHeaderProvider))]
    public class XenDesktopFedAuthServiceCollector : UpgradeCodeDetection
    {
        protected override Guid[] UpgradeCodes => RoleUpgradeCodes.UnknownUpgradeCodes;

        public override void PopulateHeader(Header header, PackageContext context)
        {
            header.Add(ConstantStrings.strXDRole, Role.FAS.ToString());
        }
    }

    /// <summary>
    /// Not in HeaderCatalog, so it adds to no header; ScoutUtil uses it for role detection.
    /// </summary>
    [Export(typeof(IHeaderProvider))]
    public class XenDesktopPVSCollector : UpgradeCodeDetection
    {
        protected override Guid[] UpgradeCodes => RoleUpgradeCodes.UnknownUpgradeCodes;

        public override void PopulateHeader(Header header, PackageContext context)
        {
            header.Add(ConstantStrings.strXDRole, Role.PVS.ToString());
        }
    }
}
