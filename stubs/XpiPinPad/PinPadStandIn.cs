// A plain stand-in for a VeriFone XPI PIN pad (the device), for running and testing the driver without one.
// Core: the TCP listener, the framing (2-byte length, then STX data ETX LRC, or a single ACK/NAK/EOT byte),
// the log, the state tests inspect, and dispatch to the [Command("...")] methods of the partial files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace XpiPinPad
{
    // Marks a handler: void Name(Request request, Session session). The longest name that starts the data wins.
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandAttribute : Attribute
    {
        public readonly string Name;

        public CommandAttribute(string name)
        {
            Name = name;
        }
    }

    public partial class PinPadStandIn
    {
        public const char Fs = '\x1C';
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private static readonly Dictionary<string, MethodInfo> Handlers = typeof(PinPadStandIn)
            .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .SelectMany(method => method.GetCustomAttributes<CommandAttribute>().Select(attribute => new { attribute.Name, Method = method }))
            .ToDictionary(handler => handler.Name, handler => handler.Method);

        public readonly Script Script;
        public readonly List<string> Log = new List<string>();           // every command received, as text
        public event Action<string> Logged;                              // the same, printable, as it happens

        // State set by the commands
        public readonly Dictionary<string, List<string>> Tables = new Dictionary<string, List<string>>();
        public readonly Dictionary<string, string> Variables = new Dictionary<string, string>();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public string MsgKey, PinKey, MacKey;    // S84 working keys
        public string EncryptionMode;            // E00 reports it, E10 sets it
        public string CardData;                  // the card data last read (card handlers set it; E06 encrypts it)

        private TcpListener _listener;
        private Thread _thread;
        private volatile bool _running;
        internal int Naks;

        public PinPadStandIn(Script script)
        {
            Script = script;
            EncryptionMode = script.EncryptionMode;
        }

        internal bool Running => _running;

        public int Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _running = true;
            _thread = new Thread(Serve) { IsBackground = true, Name = "XpiPinPad" };
            _thread.Start();
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            _running = false;
            _listener?.Stop();
            _thread?.Join(2000);
        }

        public string[] LogSnapshot()
        {
            lock (Log)
            {
                return Log.ToArray();
            }
        }

        // Connections one after another: the driver may close and reopen.
        private void Serve()
        {
            while (_running)
            {
                try
                {
                    using (var socket = _listener.AcceptSocket())
                    {
                        socket.NoDelay = true;
                        var session = new Session(this, socket);
                        while (true)
                        {
                            Handle(session.Receive(0), session);
                        }
                    }
                }
                catch (Exception exception)
                {
                    if (_running && !(exception is IOException || exception is SocketException))
                    {
                        Logged?.Invoke("  error: " + exception.Message);
                    }
                }
            }
        }

        internal void Handle(Request request, Session session)
        {
            lock (Log)
            {
                Log.Add(request.Text);
            }
            Logged?.Invoke(Printable(request.Text));
            if (Script.Silent)
            {
                return;
            }
            string name = null;
            foreach (var key in Handlers.Keys)
            {
                if (request.Text.StartsWith(key, StringComparison.Ordinal) && (name == null || key.Length > name.Length))
                {
                    name = key;
                }
            }
            if (name == null)
            {
                Logged?.Invoke("  no handler");
                return;
            }
            request.Command = name;
            try
            {
                Handlers[name].Invoke(this, new object[] { request, session });
            }
            catch (TargetInvocationException exception) when (!(exception.InnerException is IOException || exception.InnerException is SocketException))
            {
                Logged?.Invoke("  handler error: " + exception.InnerException);
            }
        }

        public static string Printable(string text)
        {
            var builder = new StringBuilder();
            foreach (char character in text)
            {
                builder.Append(character == Fs ? "<FS>" : character < ' ' || character > '~' && character <= '\xFF' ? "." : character.ToString());    // past Latin-1: a letter shown
            }
            return builder.ToString();
        }

        public static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }
    }

    // A command or reply from the driver: the data between STX and ETX.
    public sealed class Request
    {
        public readonly byte[] Data;
        public readonly string Text;             // Data as Latin-1: one char per byte
        public string Command { get; internal set; }

        public Request(byte[] data)
        {
            Data = data;
            Text = PinPadStandIn.Latin1.GetString(data);
        }

        public string Body => Text.Substring(Command?.Length ?? 0);         // after the command name
        public string[] Fields => Text.Split(PinPadStandIn.Fs);             // Fields[0] holds the command name

        public string Field(int index)
        {
            var fields = Fields;
            return index < fields.Length ? fields[index] : "";
        }

        // The decimal number in Text[start, start + length), or -1.
        public int Number(int start, int length)
        {
            if (start + length > Text.Length || length == 0)
            {
                return -1;
            }
            var digits = Text.Substring(start, length);
            return digits.All(char.IsDigit) ? int.Parse(digits) : -1;
        }
    }

    // One connection to the driver.
    public sealed class Session
    {
        private const byte Stx = 0x02, Etx = 0x03, Ack = 0x06, Nak = 0x15;
        public const int AckTimeout = 10000;

        private readonly PinPadStandIn _pad;
        private readonly Socket _socket;
        private readonly Queue<byte[]> _queued = new Queue<byte[]>();

        internal Session(PinPadStandIn pad, Socket socket)
        {
            _pad = pad;
            _socket = socket;
        }

        // Sends a frame and waits for the driver's ACK: resent on NAK, 3 tries. False when not ACKed.
        public bool Send(string data)
        {
            return Send(PinPadStandIn.Latin1.GetBytes(data));
        }

        public bool Send(byte[] data)
        {
            var frame = new byte[data.Length + 3];
            frame[0] = Stx;
            data.CopyTo(frame, 1);
            frame[frame.Length - 2] = Etx;
            frame[frame.Length - 1] = Lrc(frame, 1, data.Length + 1);
            for (int tries = 0; tries < 3; tries++)
            {
                Write(frame);
                var unit = ReadSocket(AckTimeout);
                if (unit == null)
                {
                    return false;
                }
                if (unit.Length != 1)
                {
                    _queued.Enqueue(unit);    // the driver went on with a new frame: no ACK coming
                    return false;
                }
                if (unit[0] != Nak)
                {
                    return unit[0] == Ack;
                }
            }
            return false;
        }

        // A single byte (EOT for a cardholder cancel, ...).
        public void SendRaw(byte value)
        {
            Write(new[] { value });
        }

        // The driver's next frame, ACKed; null after timeoutMs (0: no limit). With expected names given, a frame
        // that starts with none of them is a command in the middle of a flow: it is handled first, then the wait goes on.
        public Request Receive(int timeoutMs, params string[] expected)
        {
            while (true)
            {
                var unit = _queued.Count > 0 ? _queued.Dequeue() : ReadSocket(timeoutMs);
                if (unit == null)
                {
                    return null;
                }
                if (unit.Length == 1)
                {
                    continue;    // a late ACK/NAK
                }
                bool good = unit.Length >= 3 && unit[0] == Stx && unit[unit.Length - 2] == Etx
                    && unit[unit.Length - 1] == Lrc(unit, 1, unit.Length - 2);
                if (good && _pad.Naks < _pad.Script.NakFirstFrames)
                {
                    _pad.Naks++;
                    good = false;
                }
                Write(new[] { good ? Ack : Nak });
                if (!good)
                {
                    continue;
                }
                var data = new byte[unit.Length - 3];
                Array.Copy(unit, 1, data, 0, data.Length);
                var request = new Request(data);
                if (expected.Length == 0 || expected.Any(name => request.Text.StartsWith(name, StringComparison.Ordinal)))
                {
                    return request;
                }
                _pad.Handle(request, this);
            }
        }

        private static byte Lrc(byte[] buffer, int offset, int count)
        {
            byte lrc = 0;
            for (int i = offset; i < offset + count; i++)
            {
                lrc ^= buffer[i];
            }
            return lrc;
        }

        // Each unit in one write: the driver takes whatever one receive returns as the unit.
        private void Write(byte[] unit)
        {
            var buffer = new byte[unit.Length + 2];
            buffer[0] = (byte)(unit.Length >> 8);
            buffer[1] = (byte)unit.Length;
            unit.CopyTo(buffer, 2);
            _socket.Send(buffer);
        }

        // The next unit from the socket; null after timeoutMs (0: no limit); IOException when closed or stopped.
        private byte[] ReadSocket(int timeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!_socket.Poll(100000, SelectMode.SelectRead))
            {
                if (!_pad.Running)
                {
                    throw new IOException("stopped");
                }
                if (timeoutMs > 0 && DateTime.UtcNow > end)
                {
                    return null;
                }
            }
            var head = ReadExact(2);
            return ReadExact(head[0] * 256 + head[1]);
        }

        private byte[] ReadExact(int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int received = _socket.Receive(buffer, read, count - read, SocketFlags.None);
                if (received == 0)
                {
                    throw new IOException("closed");
                }
                read += received;
            }
            return buffer;
        }
    }
}
