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

        static readonly Dictionary<string, MethodInfo> Handlers = typeof(PinPadStandIn)
            .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .SelectMany(m => m.GetCustomAttributes<CommandAttribute>().Select(a => new { a.Name, m }))
            .ToDictionary(x => x.Name, x => x.m);

        public readonly Script Script;
        public readonly List<string> Log = new List<string>();           // every command received, as text
        public readonly List<string> Unhandled = new List<string>();     // those no handler answered
        public event Action<string> Logged;                              // the same, printable, as it happens

        // State set by the commands
        public readonly Dictionary<string, List<string>> Tables = new Dictionary<string, List<string>>();
        public readonly Dictionary<string, string> Variables = new Dictionary<string, string>();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public string MsgKey, PinKey, MacKey;    // S84 working keys
        public string EncryptionMode;            // E00 reports it, E10 sets it
        public string CardData;                  // the card data last read (card handlers set it; E06 encrypts it)

        TcpListener listener;
        Thread thread;
        volatile bool running;
        internal int Naks;

        public PinPadStandIn(Script script)
        {
            Script = script;
            EncryptionMode = script.EncryptionMode;
        }

        internal bool Running => running;

        public int Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            running = true;
            thread = new Thread(Serve) { IsBackground = true, Name = "XpiPinPad" };
            thread.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            running = false;
            listener?.Stop();
            thread?.Join(2000);
        }

        public string[] LogSnapshot()
        {
            lock (Log)
            {
                return Log.ToArray();
            }
        }

        // Connections one after another: the driver may close and reopen.
        void Serve()
        {
            while (running)
            {
                try
                {
                    using (var socket = listener.AcceptSocket())
                    {
                        socket.NoDelay = true;
                        var session = new Session(this, socket);
                        while (true)
                        {
                            Handle(session.Receive(0), session);
                        }
                    }
                }
                catch (Exception e)
                {
                    if (running && !(e is IOException || e is SocketException))
                    {
                        Logged?.Invoke("  error: " + e.Message);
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
                lock (Log)
                {
                    Unhandled.Add(request.Text);
                }
                Logged?.Invoke("  no handler");
                return;
            }
            request.Command = name;
            try
            {
                Handlers[name].Invoke(this, new object[] { request, session });
            }
            catch (TargetInvocationException e) when (!(e.InnerException is IOException || e.InnerException is SocketException))
            {
                Logged?.Invoke("  handler error: " + e.InnerException);
            }
        }

        public static string Printable(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text)
            {
                sb.Append(c == Fs ? "<FS>" : c < ' ' || c > '~' ? "." : c.ToString());
            }
            return sb.ToString();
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
        const byte Stx = 0x02, Etx = 0x03, Ack = 0x06, Nak = 0x15;
        public const int AckTimeout = 10000;

        readonly PinPadStandIn pad;
        readonly Socket socket;
        readonly Queue<byte[]> queued = new Queue<byte[]>();

        internal Session(PinPadStandIn pad, Socket socket)
        {
            this.pad = pad;
            this.socket = socket;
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
                    queued.Enqueue(unit);    // the driver went on with a new frame: no ACK coming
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
                var unit = queued.Count > 0 ? queued.Dequeue() : ReadSocket(timeoutMs);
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
                if (good && pad.Naks < pad.Script.NakFirstFrames)
                {
                    pad.Naks++;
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
                if (expected.Length == 0 || expected.Any(e => request.Text.StartsWith(e, StringComparison.Ordinal)))
                {
                    return request;
                }
                pad.Handle(request, this);
            }
        }

        static byte Lrc(byte[] buffer, int offset, int count)
        {
            byte lrc = 0;
            for (int i = offset; i < offset + count; i++)
            {
                lrc ^= buffer[i];
            }
            return lrc;
        }

        // Each unit in one write: the driver takes whatever one receive returns as the unit.
        void Write(byte[] unit)
        {
            var buffer = new byte[unit.Length + 2];
            buffer[0] = (byte)(unit.Length >> 8);
            buffer[1] = (byte)unit.Length;
            unit.CopyTo(buffer, 2);
            socket.Send(buffer);
        }

        // The next unit from the socket; null after timeoutMs (0: no limit); IOException when closed or stopped.
        byte[] ReadSocket(int timeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!socket.Poll(100000, SelectMode.SelectRead))
            {
                if (!pad.Running)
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

        byte[] ReadExact(int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = socket.Receive(buffer, read, count - read, SocketFlags.None);
                if (n == 0)
                {
                    throw new IOException("closed");
                }
                read += n;
            }
            return buffer;
        }
    }
}
