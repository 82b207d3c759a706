using System;
using melvania.lib.StreamFormats;
using melvania.sc.ScanLib;

namespace melvania.lib.Streaming
{
    public class BaseOutputPin : IPin
    {
        PacketInputPin m_peer;
        bool m_eosSent;

        public BaseOutputPin(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public StreamFormatDescriptor Format { get; set; }
        public int PacketSize { get; set; }

        /// <summary>
        /// Hands Format and PacketSize on to the input pin and lets its filter react to them.
        /// </summary>
        public void Connect(PacketInputPin input)
        {
            m_peer = input;
            m_eosSent = false;
            input.Format = Format;
            input.PacketSize = PacketSize;
            input.Owner.OnInPinAfterReceiveConnection(input);
        }

        public object GetDeliveryBuffer()
        {
            if (PacketSize <= 0)
                throw new InvalidOperationException(string.Format("Pin {0}: no packet size", Name));
            return Memory.Alloc((PacketSize + 3) / 4);
        }

        public void Deliver(PacketSample sample)
        {
            if (m_peer == null || m_eosSent)
                sample.Release();
            else
                m_peer.Receive(sample);
        }

        /// <summary>
        /// Only the first end of stream goes on; later ones are ignored.
        /// </summary>
        public void DeliverEndOfStream()
        {
            if (m_eosSent)
                return;
            m_eosSent = true;
            if (m_peer != null)
                m_peer.ReceiveEndOfStream();
        }
    }
}
