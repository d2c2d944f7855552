/*
 * Checks how StoreFrontCheckOP.Convert turns one StoreFront check status into a Result of alerts.
 * Healthy builds a payload with no problems, each test changes some of its flags, and Convert
 * wraps it in a single successful CheckStatus. Alerts are matched by their Guid, in order, and
 * their details are read by reflection.
 */
using System;
using System.Linq;
using Obrotro.SmartChecks.CheckObjectModel;
using Obrotro.SmartChecks.Core;
using Obrotro.SmartChecks.StoreFrontCheck;
using Xunit;

namespace Obrotro.SmartChecks.Tests
{
    public class StoreFrontCheckOPTests
    {
        /// <summary>
        /// Every flag is true, so a test that turns off one flag can expect an alert for that flag
        /// alone.
        /// </summary>
        private static PayloadData Healthy() => new PayloadData
        {
            IsSFInstalled = true, IsDefaultDomainServiceRunning = true, IsCredentialWalletServiceRunning = true,
            IsKerberosPortOpened = true, IsLDAPPortOpened = true, IsChangeExpiredPasswordPortOpened = true,
            IsBaseUrlFqdnInUse = true, IsBaseUrlResolvedToLocalIp = true, IsXMLPortMatch = true,
            IsAppPoolObrotroDeliveryServicesAuthenticationClrVersionCorrect = true
        };

        private static Result Convert(PayloadData data) =>
            (Result)new StoreFrontCheckOP().Convert(new[] { new CheckStatus { CheckName = "StoreFront Check", Success = true, Data = data } });

        /// <summary>
        /// Alert.Data is typed as object, so the detail is read by property name; a name that is
        /// missing throws instead of returning null.
        /// </summary>
        private static object Detail(Alert alert, string name) => alert.Data.GetType().GetProperty(name).GetValue(alert.Data);

        [Fact]
        public void ProblemsBecomeAlertsWithTheirDetails()
        {
            // Three flags fail here (the Kerberos port, an expired certificate chain and an XML
            // port mismatch), so three alerts are expected.
            PayloadData data = Healthy();
            data.IsKerberosPortOpened = false;
            data.DCName = "dc1";
            data.SubjectExpiredInChain = true;
            data.ExpiredSubjects = new[] { "A", "B" };
            data.IsXMLPortMatch = false;
            data.PortInFile = 80;
            data.XMLPort = 443;

            var alerts = Convert(data).Alerts;

            // Assert.Equal compares the sequences in order, so the alerts must come out in this
            // order too.
            Assert.Equal(new[] { new Guid("f23c2ad3-88d4-48f9-ad13-7ac99e5ff269"), new Guid("7261c205-1a9b-4aa4-a707-cc58b962d333"), new Guid("bcb51865-6cd0-46b0-897f-c03a5a2d2700") },
                alerts.Select(a => a.Id));
            Assert.Equal("dc1", Detail(alerts[0], "DCName"));
            // The expired subjects { "A", "B" } become one string, each subject in brackets and
            // separated by commas.
            Assert.Equal("[A],[B]", Detail(alerts[1], "ExpiredSubjects"));
            Assert.Equal(443, Detail(alerts[2], "XMLPort"));
        }

        [Fact]
        public void NotInstalledGivesOnlyThatAlert()
        {
            // Every other flag keeps its default of false, yet only the not-installed alert comes
            // back.
            var alert = Assert.Single(Convert(new PayloadData { IsSFInstalled = false }).Alerts);
            Assert.Equal(new Guid("39431183-835f-4db2-9fc5-48521aabfce9"), alert.Id);
        }

        [Fact]
        public void HealthyServerGivesNoAlerts()
        {
            var result = Convert(Healthy());
            // A healthy run leaves Alerts null instead of empty, and the Result itself has no
            // items.
            Assert.Null(result.Alerts);
            Assert.Empty(result);
        }

        [Fact]
        public void AnEmptyRunGivesAnEmptyResult()
        {
            Assert.Empty(new StoreFrontCheckOP().Convert(new CheckStatus[0]));
            // An empty array and an array holding only null both give an empty result.
            Assert.Empty(new StoreFrontCheckOP().Convert(new CheckStatus[] { null }));
        }
    }
}
