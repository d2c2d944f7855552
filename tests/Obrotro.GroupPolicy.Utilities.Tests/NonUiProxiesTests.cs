using System;
using System.IO;
using Obrotro.Diagnostics.Tracing;
using Obrotro.GroupPolicy.Utilities;
using Xunit;

namespace Obrotro.GroupPolicy.Utilities.Tests
{
    /// <summary>
    /// Every test that runs traced NonUiProxies code is in this class: a module picks its provider
    /// on first use, so the file provider is set up before any of them runs.
    /// </summary>
    public class NonUiProxiesTests
    {
        private static readonly LogFileProvider Provider = (LogFileProvider)LogFileProvider.Create(
            "GpUtilities", Path.Combine(Path.GetTempPath(), "GpUtilitiesTests-" + Guid.NewGuid().ToString("N")), dailyLog: false);

        static NonUiProxiesTests()
        {
            TraceProviderFactory.ExternalProviderLoader = (providerType, moduleName) => Provider;
        }

        [Fact]
        public void LookupOrgUnitOffWindowsIsEmpty()
        {
            Assert.Empty(new NonUiProxies().LookupOrgUnit("Sales (EU)"));
        }

        [Fact]
        public void EntryAndExitLinesReachTheFileProvider()
        {
            Assert.Null(new NonUiProxies().LookupAccountSid("plainname"));
            var log = File.ReadAllText(Provider.FilePathName);
            Assert.Contains("GpUtilities Verbose LookupAccountSid(NonUiProxies.cs:75) Entry: plainname", log);
            Assert.Contains("GpUtilities Verbose LookupAccountSid(NonUiProxies.cs:82) Exit: plainname", log);
        }

        [Fact]
        public void LookupAccountSidOfNullIsNull()
        {
            Assert.Null(new NonUiProxies().LookupAccountSid(null));
        }
    }
}
