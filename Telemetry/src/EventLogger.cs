/*
 * Writes the service's package events to the Windows event log, each with its MessageIds value as
 * the event id and text from the localized Strings resources. Each public method picks the entry
 * type and fills its one argument into the resource format. All of them go through Write, which
 * catches any logging failure and sends it to Trace instead.
 */
using System;
using System.Diagnostics;
using Telemetry.Resource;

namespace Telemetry
{
    /// <summary>
    /// Writes the package events to the Application event log under the service's source, with
    /// the MessageIds as event ids.
    /// </summary>
    public static class EventLogger
    {
        public static void RaisePackageRequestedMessage()
        {
            Write(MessageIds.PackageRequestedMessage, EventLogEntryType.Information, Strings.PackageRequestedMessage);
        }

        public static void RaisePackageUploadedToCis(string correlationId)
        {
            Write(MessageIds.PackageUploadedToCis, EventLogEntryType.Information, string.Format(Strings.PackageUploadedToCis, correlationId));
        }

        public static void RaiseCeipPackageUploadedToCis(string correlationId)
        {
            Write(MessageIds.CeipPackageUploadedToCis, EventLogEntryType.Information, string.Format(Strings.CeipPackageUploadedToCis, correlationId));
        }

        public static void RaisePackageWrittenTo(string path)
        {
            Write(MessageIds.PackageWrittenTo, EventLogEntryType.Information, string.Format(Strings.PackageWrittenTo, path));
        }

        public static void RaiseUploadToCISException(string message)
        {
            Write(MessageIds.UploadToCISException, EventLogEntryType.Error, string.Format(Strings.UploadToCISException, message));
        }

        public static void RaiseWriteToLocalDiskException(string message)
        {
            Write(MessageIds.WriteToLocalDiskException, EventLogEntryType.Error, string.Format(Strings.WriteToLocalDiskException, message));
        }

        private static void Write(MessageIds id, EventLogEntryType type, string message)
        {
            // A missing event source must not turn a finished upload or write into a failure.
            try
            {
                // Strings.ObrotroTelemetryService is used as the event source name; the event id
                // is the enum's underlying integer.
                EventLog.WriteEntry(Strings.ObrotroTelemetryService, message, type, (int)id);
            }
            catch (Exception e)
            {
                // The trace line keeps the id and the full message, so the event text is still
                // recorded somewhere when the event log refuses it.
                Trace.TraceError("Event {0} not logged ({1}): {2}", (int)id, e.Message, message);
            }
        }
    }
}
