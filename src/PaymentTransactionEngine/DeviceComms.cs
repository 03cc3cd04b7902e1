/*
 * Connection layer that moves bytes between a driver and a device over TCP or a serial port. Each
 * subclass opens its transport and feeds arriving bytes, or the error that ended the connection,
 * into Received from its own reader: a thread for TCP, the port's DataReceived event for serial. A
 * caller sends with Send, calls Receive repeatedly to look at what has built up, and then consumes
 * the parsed bytes with RemoveFromReceiveBuffer. One lock on the receive buffer guards the buffer,
 * the cancel flag and the stored error. Pulses on that lock wake a waiting Receive when data, an
 * error or Cancel arrives.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;

namespace TELNOVO.PaymentTransactionEngine
{
    public static class AsciiChars
    {
        public const byte Stx = 0x02;
        public const byte Etx = 0x03;
        public const byte Eot = 0x04;
        public const byte Ack = 0x06;
        public const byte Nack = 0x15;
    }

    public class NakReceivedException : Exception { }

    public class UnexpectedResponseException : Exception { }

    /// <summary>
    /// A device connection with a receive buffer that a reader thread fills. Receive waits for data and returns a copy of
    /// the buffer without consuming it; RemoveFromReceiveBuffer consumes it.
    /// </summary>
    public abstract class DeviceCommsBase
    {
        public class CommandTimeoutException : Exception { }

        public class ReceiveCancelledException : Exception { }

        public class SystemTimeoutException : Exception { }

        /// <summary>
        /// Keeps the message of the transport exception and keeps that exception as InnerException.
        /// </summary>
        public class GeneralErrorException : Exception
        {
            public GeneralErrorException(Exception inner) : base(inner.Message, inner) { }
        }

        public event EventHandler<TraceEventArgs> TraceEvent;

        /// <summary>
        /// Also serves as the lock object for _cancelled and _error.
        /// </summary>
        private readonly List<byte> _receiveBuffer = new List<byte>();
        /// <summary>
        /// Set by Cancel. It is cleared by Send, and by the Receive that throws because of it.
        /// </summary>
        private bool _cancelled;
        /// <summary>
        /// Once set, it stays until ResetError; Receive still returns bytes already buffered before
        /// it reports the error.
        /// </summary>
        private Exception _error;

        /// <summary>Opens the connection; the arguments depend on the kind of connection.</summary>
        public abstract void Open(params object[] args);

        public abstract void Close();

        /// <summary>Writes the bytes to the device.</summary>
        protected abstract void Write(byte[] data, int length);

        public virtual int Send(byte[] data, int length, string traceLabel)
        {
            // Clearing a pending cancel here stops a Cancel made before this command from aborting
            // the wait for its reply.
            lock (_receiveBuffer)
            {
                _cancelled = false;
            }
            // Tracing comes before Write, so the outgoing bytes are reported even when the write
            // fails.
            Trace(true, data, length, traceLabel);
            try
            {
                Write(data, length);
            }
            catch (Exception ex)
            {
                throw new GeneralErrorException(ex);
            }
            return length;
        }

        /// <summary>Waits until the receive buffer holds data (timeout 0: without limit) and returns a copy of it.</summary>
        public virtual byte[] Receive(double timeoutMs)
        {
            // Any timeout of zero or below means no limit.
            DateTime end = timeoutMs > 0 ? DateTime.Now.AddMilliseconds(timeoutMs) : DateTime.MaxValue;
            lock (_receiveBuffer)
            {
                while (true)
                {
                    // Checks run in this order: cancel, then data, then error, then timeout. Bytes
                    // that arrived before the connection dropped are still returned, and a cancel
                    // wins even when data is waiting.
                    if (_cancelled)
                    {
                        _cancelled = false;
                        throw new ReceiveCancelledException();
                    }
                    if (_receiveBuffer.Count > 0)
                    {
                        // This is a copy and nothing is consumed. Repeated calls return the same
                        // bytes plus any new ones until RemoveFromReceiveBuffer.
                        return _receiveBuffer.ToArray();
                    }
                    if (_error != null)
                    {
                        throw new GeneralErrorException(_error);
                    }
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero)
                    {
                        throw new CommandTimeoutException();
                    }
                    // Wait releases the lock so Received and Cancel can run, and it sleeps at most
                    // one second per pass. Example: with a 2500 ms timeout and no data, it waits 1
                    // s, 1 s, then 0.5 s, and then throws CommandTimeoutException.
                    Monitor.Wait(_receiveBuffer, left > TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : left);
                }
            }
        }

        public virtual void RemoveFromReceiveBuffer(int length, string traceLabel)
        {
            lock (_receiveBuffer)
            {
                // A request larger than the buffer removes only what is there: asking for 10 with
                // 4 buffered removes 4.
                length = Math.Min(length, _receiveBuffer.Count);
                Trace(false, _receiveBuffer.GetRange(0, length).ToArray(), length, traceLabel);
                _receiveBuffer.RemoveRange(0, length);
            }
        }

        public void ClearBuffer()
        {
            lock (_receiveBuffer)
            {
                // Drops the bytes without tracing them.
                _receiveBuffer.Clear();
            }
        }

        /// <summary>Makes a waiting Receive throw ReceiveCancelledException.</summary>
        public void Cancel()
        {
            // Affects a Receive that is waiting now, or the next one to start; a Send in between
            // clears it.
            lock (_receiveBuffer)
            {
                _cancelled = true;
                Monitor.PulseAll(_receiveBuffer);
            }
        }

        /// <summary>Called by the reader with the bytes that arrived, or with the error that ended the connection.</summary>
        protected void Received(byte[] data, int length, Exception error)
        {
            lock (_receiveBuffer)
            {
                for (int i = 0; i < length; i++)
                {
                    _receiveBuffer.Add(data[i]);
                }
                // The ?? keeps the first error, so later calls with data and no error do not clear
                // it.
                _error = error ?? _error;
                Monitor.PulseAll(_receiveBuffer);
            }
        }

        /// <summary>
        /// Called by each Open after connecting, so an error from a previous connection does not
        /// fail the new one.
        /// </summary>
        protected void ResetError()
        {
            lock (_receiveBuffer)
            {
                _error = null;
            }
        }

        private void Trace(bool sent, byte[] data, int length, string label)
        {
            // The handler is read once so it cannot change between the null check and the call.
            // Zero-length chunks are not reported.
            var handler = TraceEvent;
            if (handler != null && length > 0)
            {
                // The handler gets its own copy of exactly length bytes, not the caller's larger
                // or reusable buffer.
                var copy = new byte[length];
                Array.Copy(data, copy, length);
                handler(this, new TraceEventArgs(sent, copy, label));
            }
        }
    }

    /// <summary>TCP/IP connection: Open(ipAddress, port).</summary>
    public class DeviceCommsEthernet : DeviceCommsBase
    {
        private TcpClient _client;
        private NetworkStream _stream;

        public override void Open(params object[] args)
        {
            _client = new TcpClient();
            // args[0] must be the host as a string; args[1] is the port, as anything
            // Convert.ToInt32 accepts.
            _client.Connect((string)args[0], Convert.ToInt32(args[1]));
            _stream = _client.GetStream();
            ResetError();
            // The reader gets its own reference so it can later tell whether it still belongs to
            // the current connection.
            NetworkStream stream = _stream;
            new Thread(() => ReadLoop(stream)) { IsBackground = true, Name = "DeviceCommsEthernet" }.Start();
        }

        private void ReadLoop(NetworkStream stream)
        {
            var buffer = new byte[65536];
            try
            {
                int count;
                // Read returns 0 when the remote side closes the connection normally.
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    Received(buffer, count, null);
                }
                // If Close already replaced _stream, the end of this reader is not reported as an
                // error. Otherwise a remote close is reported as ConnectionReset.
                Received(buffer, 0, stream == _stream ? new SocketException((int)SocketError.ConnectionReset) : null);
            }
            catch (Exception ex)
            {
                Received(buffer, 0, stream == _stream ? ex : null);
            }
        }

        protected override void Write(byte[] data, int length)
        {
            _stream.Write(data, 0, length);
        }

        public override void Close()
        {
            if (_client != null)
            {
                // _stream is cleared before the client closes, so the reader's resulting exception
                // is recognised as coming from Close.
                _stream = null;
                _client.Close();
                _client = null;
            }
        }
    }

    /// <summary>Serial connection: Open(portName, baudRate, dataBits, parity).</summary>
    public class DeviceCommsSerial : DeviceCommsBase
    {
        private SerialPort _port;

        public override void Open(params object[] args)
        {
            // The arguments are taken as name, baud, data bits, then parity, which must be a
            // Parity value; stop bits are fixed at one.
            _port = new SerialPort((string)args[0], Convert.ToInt32(args[1]), (Parity)args[3], Convert.ToInt32(args[2]), StopBits.One);
            _port.DataReceived += (sender, e) =>
            {
                var port = (SerialPort)sender;
                try
                {
                    // Reads only what the port reports as available at this moment; later bytes
                    // raise the event again.
                    var buffer = new byte[port.BytesToRead];
                    int count = port.Read(buffer, 0, buffer.Length);
                    Received(buffer, count, null);
                }
                catch (InvalidOperationException)
                {
                    // the port was closed as the data arrived
                }
            };
            _port.Open();
            ResetError();
        }

        protected override void Write(byte[] data, int length)
        {
            _port.Write(data, 0, length);
        }

        public override void Close()
        {
            if (_port != null)
            {
                _port.Close();
                _port = null;
            }
        }
    }
}
