/*
 * Adds a two-byte length prefix, high byte first, to every XPI frame sent over Ethernet and strips
 * it from received data. A 300-byte frame goes out as 0x01 0x2C followed by the frame.
 * RemoveFromReceiveBuffer adds those two bytes to the count, so callers pass frame lengths alone.
 */
using System;
using System.Collections.Generic;
using TELNOVO.PaymentTransactionEngine;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI
{
    internal class VeriFoneXPITcpipProtocol : DeviceCommsEthernet
    {
        public VeriFoneXPITcpipProtocol() : base() { }

        #region IDeviceComms Members

        public override int Send(byte[] data, int length, string traceLabel)
        {
            var buffer = new List<byte>();

            buffer.Add((byte)(length / 256));
            buffer.Add((byte)(length % 256));

            buffer.AddRange(data);

            return base.Send(buffer.ToArray(), buffer.Count, traceLabel);
        }

        public override byte[] Receive(double timeout)
        {
            var buffer = base.Receive(timeout);

            if (buffer.Length < 3)
            {
                return buffer;
            }

            var bufferLength = (buffer[0] * 256) + buffer[1];
            var data = new byte[bufferLength];

            // Copies no more bytes than were actually received. If fewer bytes arrived than the
            // prefix states, the rest of data stays zero.
            Array.Copy(buffer, 2, data, 0, Math.Min(bufferLength, buffer.Length - 2));

            return data;
        }

        public override void RemoveFromReceiveBuffer(int messageLength, string traceLabel)
        {
            base.RemoveFromReceiveBuffer(2 + messageLength, traceLabel);
        }

        #endregion
    }
}
