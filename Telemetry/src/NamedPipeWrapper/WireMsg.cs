/*
 * Pipe envelope pairing a message type with an XML-serialized payload; XmlSerializer needs the
 * parameterless constructor to rebuild it.
 */
using System;

namespace Telemetry.NamedPipeWrapper
{
    [Serializable]
    public class WireMsg<TMessage>
    {
        public TMessage MsgType { get; set; }

        public byte[] Payload { get; set; }

        public WireMsg()
        {

        }

        public WireMsg(TMessage msgType, byte[] payload)
        {
            this.MsgType = msgType;
            this.Payload = payload;
        }
    }
}
