/*
 * Turns the first CheckStatus of a StoreFront check into a Result of alerts. Convert picks that
 * status and hands it to GenerateAlerts, which casts its Data to PayloadData, builds one Alert per
 * fixed identifier, and calls Alert.FillResult once per check with a condition that is true when
 * the check failed. A missing StoreFront install short-circuits the rest, so only its own
 * condition is evaluated. Detail values such as the domain controller name, ports and certificate
 * subjects are passed through lambdas that build anonymous objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Obrotro.SmartChecks.Core;
using Obrotro.SmartChecks.CheckObjectModel;

namespace Obrotro.SmartChecks.StoreFrontCheck
{
    public class StoreFrontCheckOP : OutputProcessorBase
    {
        /// <summary>
        /// Each identifier is parsed by new Guid in GenerateAlerts on every call, so each must stay
        /// a valid Guid string.
        /// </summary>
        private const string Alert_Default_Domain_service = @"8092c914-6f1a-4ef1-843e-d7a13344aec0";
        private const string Alert_Credential_Wallet_service = @"ffb81632-19eb-48e5-90fa-6ba66663c141";
        private const string Alert_Kerberos_Port_Not_opened = @"f23c2ad3-88d4-48f9-ad13-7ac99e5ff269";
        private const string Alert_LDAP_Port_Not_opened = @"6247fe66-f80c-434f-9626-5c5df97df150";
        private const string Alert_Change_Expired_Password_Port_Not_opened = @"0b3f318d-45bc-406e-9be1-c35575510a44";
        private const string Alert_BaseUrl_FQDN_Not_In_Use = @"5c5b4ec4-70c7-4161-b132-1ab28abb00ca";
        private const string Alert_BaseUrl_LocalIP_Not_Resovled = @"8a10fef9-ae69-4f53-a512-c60f66dec408";
        private const string Alert_StoreFront_Is_Not_Installed = @"39431183-835f-4db2-9fc5-48521aabfce9";
        private const string Alert_AppPool_ClrVersion_Not_Matched = @"251dbf90-5eca-43ea-8508-2cc586e67bcc";
        private const string Alert_Certificate_Not_Installed = @"f682f06a-b705-4a31-8736-4e5088b8ec0d";
        private const string Alert_Certificate_Expired = @"7261c205-1a9b-4aa4-a707-cc58b962d333";
        private const string Alert_Certificate_Expiring = @"2204e4cd-d38a-4315-86ec-0fb5df5f43ee";
        private const string Alert_Certificate_Chain_Incomplete = @"32248baa-fd2b-49e2-8925-40caa1695d37";
        private const string Alert_XML_Port_Match = @"bcb51865-6cd0-46b0-897f-c03a5a2d2700";
        /// <summary>
        /// Only the first status is used, and any further entries are ignored. A null collection is
        /// not handled here, so FirstOrDefault throws ArgumentNullException.
        /// </summary>
        public override IDictionary Convert(IEnumerable<CheckStatus> checkStatusCollection)
        {
            Logger.TraceInformation("Performing Convert Begin");

            // An empty collection or a null first status gives an empty result.
            var checkStatus = checkStatusCollection.FirstOrDefault();
            if (checkStatus == null)
            {
                Logger.TraceInformation("checkStatus is empty");
                return new Result();
            }
            var result = this.GenerateAlerts(checkStatus);

            Logger.TraceInformation("Performing Convert End");
            return result;
        }

        private Result GenerateAlerts(CheckStatus checkStatus)
        {
            Logger.TraceInformation("GenerateAlerts Begin");

            // All alert objects are created up front, even when StoreFront is missing and only
            // this first one is passed to FillResult.
            var StoreFrontIsNotInstalled = new Alert(new Guid(Alert_StoreFront_Is_Not_Installed));
            var DefaultDomainServicestatus = new Alert(new Guid(Alert_Default_Domain_service));
            var CredentialWalletServicestatus = new Alert(new Guid(Alert_Credential_Wallet_service));
            var KerberosPortNotOpen = new Alert(new Guid(Alert_Kerberos_Port_Not_opened));
            var LDAPPortNotOpen = new Alert(new Guid(Alert_LDAP_Port_Not_opened));
            var ChangeExpiredPasswordPortNotOpen = new Alert(new Guid(Alert_Change_Expired_Password_Port_Not_opened));
            var BaseUrlFQDNNotInUse = new Alert(new Guid(Alert_BaseUrl_FQDN_Not_In_Use));
            var BaseUrlLocalIPNotResolved = new Alert(new Guid(Alert_BaseUrl_LocalIP_Not_Resovled));
            var AppPoolClrVersionNotMatched = new Alert(new Guid(Alert_AppPool_ClrVersion_Not_Matched));
            var CertificateNotInstalled = new Alert(new Guid(Alert_Certificate_Not_Installed));
            var CertificateExpired = new Alert(new Guid(Alert_Certificate_Expired));
            var CertificateExpiring = new Alert(new Guid(Alert_Certificate_Expiring));
            var CertificateChainIncomplete = new Alert(new Guid(Alert_Certificate_Chain_Incomplete));
            var XMLPortMatch = new Alert(new Guid(Alert_XML_Port_Match));

            // Data must be a PayloadData. Another type throws InvalidCastException here, and a
            // null Data fails when IsSFInstalled is read below.
            var payloadData = (PayloadData)checkStatus.Data;
            var result = new Result();

            // Raised first and on its own. The block below runs only when StoreFront is installed.
            Alert.FillResult(!payloadData.IsSFInstalled, StoreFrontIsNotInstalled, result);
            if (payloadData.IsSFInstalled)
            {
                Alert.FillResult(!payloadData.IsDefaultDomainServiceRunning, DefaultDomainServicestatus, result);
                Alert.FillResult(!payloadData.IsCredentialWalletServiceRunning, CredentialWalletServicestatus, result);
                // The lambda delays building the anonymous object, so DCName is read when the
                // lambda runs, not at this line.
                Alert.FillResult(!payloadData.IsKerberosPortOpened, () => new { DCName = payloadData.DCName }, KerberosPortNotOpen, result);
                Alert.FillResult(!payloadData.IsLDAPPortOpened, () => new { DCName = payloadData.DCName }, LDAPPortNotOpen, result);
                Alert.FillResult(!payloadData.IsChangeExpiredPasswordPortOpened, () => new { DCName = payloadData.DCName }, ChangeExpiredPasswordPortNotOpen, result);
                Alert.FillResult(!payloadData.IsBaseUrlFqdnInUse, BaseUrlFQDNNotInUse, result);
                Alert.FillResult(!payloadData.IsBaseUrlResolvedToLocalIp, BaseUrlLocalIPNotResolved, result);
                Alert.FillResult(!payloadData.IsAppPoolObrotroDeliveryServicesAuthenticationClrVersionCorrect, AppPoolClrVersionNotMatched, result);
                // Carries the SSL port, for example 443, as the SSLPort parameter.
                Alert.FillResult(payloadData.CertificateNotBound, () => new { SSLPort = payloadData.SSLPort }, CertificateNotInstalled, result);
                // ExpiredSubjects must be non-null whenever this lambda runs. For example,
                // subjects A and B become "[A],[B]", and an empty list gives an empty string.
                Alert.FillResult(payloadData.SubjectExpiredInChain, () => new { ExpiredSubjects = string.Join(",", payloadData.ExpiredSubjects.Select(subject => "[" + subject + "]")) }, CertificateExpired, result);
                Alert.FillResult(payloadData.SubjectExpiringInChain, () => new { ExpiringSubjects = string.Join(",", payloadData.ExpiringSubjects.Select(subject => "[" + subject + "]")) }, CertificateExpiring, result);
                // Only the leaf subject is reported, wrapped in brackets, so "CN=web" becomes
                // "[CN=web]".
                Alert.FillResult(payloadData.MissingSubjectInChain, () => new { LeafSubject = "[" + payloadData.LeafSubject + "]" }, CertificateChainIncomplete, result);
                // Both ports are passed so the alert can show the mismatch, for example PortInFile
                // 80 against XMLPort 8080.
                Alert.FillResult(!payloadData.IsXMLPortMatch, () => new { PortInFile = payloadData.PortInFile, XMLPort = payloadData.XMLPort }, XMLPortMatch, result);
            }

            Logger.TraceInformation("GenerateAlerts End");

            // The logger is closed after the method's last trace.
            Logger.Close();

            return result;
        }
    }
}
