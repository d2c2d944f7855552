/*
 * Contracts shared across telemetry collection: collectors that write named entries through an
 * IPackageWriter, header providers gated on a machine role, cmdlet progress callbacks, and
 * service-style interrupt and upload-token operations.
 */
using System.IO;
using System.ServiceModel;
using System.Threading;
using Telemetry.HeaderGeneration;

namespace Telemetry
{
    public interface ICmdletCallback
    {
        void UpdateProgress(int delta);
        void NotifyWorkDone();
    }

    public interface ICollector
    {
        /// <summary>
        /// WmiCollector passes this as the path of the entry it writes.
        /// </summary>
        string ZipEntryName { get; }
        bool HaveDataAvailable(PackageContext context);
        string CollectorID { get; }
        void Collect(IPackageWriter packageWriter, PackageContext context);
    }

    public interface IHeaderProvider
    {
        bool GetIsRolePresent();
        void PopulateHeader(Header header, PackageContext context);
    }

    public interface IInterruptable
    {
        void Interrupt();
    }

    public interface IManualTrigger
    {
        void UpdatePersistedUploadToken(string userToken, TokenTypeEnum tokenType);

        [OperationContract]
        [FaultContract(typeof(FaultDetail))]
        TokenTypeEnum GetPersistedUploadTokenType();

        [OperationContract]
        void SendInterrupt();
    }

    /// <summary>
    /// The three overloads take an entry path and content, given either as a stream (optionally
    /// with a cancellation token) or as a string.
    /// </summary>
    public interface IPackageWriter
    {
        void WritePackage(string path, Stream input, CancellationToken token);
        void WritePackage(string path, Stream input);
        void WritePackage(string path, string input);
    }

    public interface IRunnable
    {
        void Start();
        void Stop();
    }
}
