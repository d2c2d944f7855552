namespace Obrotro.MachineCreation.ImagePreparation
{
    // Where MetadataAccess writes its trace messages.
    public interface ILogSink
    {
        void TraceMessage(string message);
    }
}
