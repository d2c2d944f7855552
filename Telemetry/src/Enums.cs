/*
 * Enumerations shared by the telemetry code, covering progress weights, collection and compression
 * choices, message identifiers, product roles, service message types, token kinds and upload
 * reasons.
 */
using System;

namespace Telemetry
{
    /// <summary>
    /// Relative weights of each phase for progress reporting; they add up to 100.
    /// </summary>
    public enum ActionEffort
    {
        /// <summary>
        /// After the token and collection phases finish, progress stands at 10 + 60 = 70 of 100.
        /// </summary>
        GetUploadToken = 10,
        Collection = 60,
        Upload = 30,
    }

    public enum AnalyticsQueryProxyMessage
    {
        None = 0,
        MsgTypeCollectRequest = 1,
        MsgTypeCollectResponse = 2,
    }

    public enum CollectTypeEnum
    {
        CallHome = 0,
        Ceip = 1,
        Diagnostic = 2,
        /// <summary>
        /// These two members are lowercase, so ToString returns them lowercase and a case-sensitive
        /// Enum.Parse needs that exact casing.
        /// </summary>
        sysinfo = 3,
        scout_bundle = 4,
    }

    public enum CompressionAction
    {
        DoNotCompress = 0,
        Compress = 1,
        AlreadyCompressed = 2,
        CreateSubpath = 3,
        CreateMultipleEntries = 4,
    }

    public enum MessageIds
    {
        /// <summary>
        /// The identifiers run consecutively from 1001 to 1009, so the next free value is 1010.
        /// </summary>
        AotListenerAbnormalExit = 1001,
        AotListenerForcedExit = 1002,
        CeipPackageUploadedToCis = 1003,
        PackageUploadedToCis = 1004,
        PackageWrittenTo = 1005,
        PackageRequestedMessage = 1006,
        UploadToCISException = 1007,
        WriteToLocalDiskException = 1008,
        GetTokenFromCISException = 1009,
    }

    public enum Role
    {
        DDC = 0,
        FAS = 1,
        MCS = 2,
        PVS = 3,
        SPA = 4,
        UPM = 5,
        LVDA = 6,
        MVDA = 7,
        WVDA = 8,
        Broker = 9,
        StoreFront = 10,
        LicenseServer = 11,
        /// <summary>
        /// Each role has an explicit value, so reordering members leaves the numbers unchanged.
        /// </summary>
        SessoionRecording = 12,
    }

    /// <summary>
    /// Requests use odd values and each response is the next value up; a client checks the reply
    /// type against this pairing.
    /// </summary>
    public enum TelemetryServiceMessageTypes
    {
        None = 0,
        MsgTypeUpdatePersistedUploadTokenReq = 1,
        MsgTypeUpdatePersistedUploadTokenRsp = 2,
        MsgTypeGetPersistedUploadTokenTypeReq = 3,
        MsgTypeGetPersistedUploadTokenTypeRsp = 4,
        MsgTypeSendInterruptReq = 5,
        MsgTypeSendInterruptRsp = 6,
        MsgTypeGetAOTTraceReq = 7,
        MsgTypeGetAOTTraceRsp = 8,
        MsgTypeInterruptAOTTraceReq = 9,
        MsgTypeInterruptAOTTraceRsp = 10,
        MsgTypeResumeAOTTraceReq = 11,
        MsgTypeResumeAOTTraceRsp = 12,
        MsgTypeGetSystemInfoReq = 13,
        MsgTypeGetSystemInfoRsp = 14,
        MsgTypeEnableAOTUploadReq = 15,
        MsgTypeEnableAOTUploadRsp = 16,
        MsgTypeDisableAOTUploadReq = 17,
        /// <summary>
        /// Keeping the pairing, a new request would take 19 and its response 20.
        /// </summary>
        MsgTypeDisableAOTUploadRsp = 18,
    }

    /// <summary>
    /// Upload equals Identity | UploadGrant, that is 1 | 2 = 3.
    /// </summary>
    [Flags]
    public enum TokenTypeEnum
    {
        None = 0,
        Identity = 1,
        UploadGrant = 2,
        /// <summary>
        /// With [Flags], Upload.HasFlag(Identity) and Upload.HasFlag(UploadGrant) are both true.
        /// </summary>
        Upload = 3,
    }

    public enum UploadReasonEnum
    {
        /// <summary>
        /// As the zero value, None is what an uninitialized field of this type holds.
        /// </summary>
        None = 0,
        Manual = 1,
        Scheduled = 2,
        Event = 3,
    }
}
