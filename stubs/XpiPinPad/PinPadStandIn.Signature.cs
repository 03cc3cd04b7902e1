// A plain stand-in for a VeriFone XPI PIN pad (the device), for running and testing the driver without one.
// Signature capture (FormAgent): with a signature form on display, S00 asks for the signature. The cardholder signs
// the script's strokes; the device answers S01 with the counts, then S02 packets holding the signature: a 10-byte
// header (signature box corners, point count), then x, y of each point (2 bytes each), x = y = FFFF ending a stroke.
using System;
using System.Collections.Generic;
using System.Linq;

namespace XpiPinPad
{
    public partial class Script
    {
        public string Signature = "20,60 60,20 100,60 140,20;30,80 130,80";    // strokes ';', points ' ', x,y; empty: signs nothing
        public int SignatureDelay;                 // ms the cardholder takes to sign
        public int SignaturePacketSize = 100;      // bytes per S02 packet
    }

    public partial class PinPadStandIn
    {
        public byte[] Signature;                 // the signature last sent

        private void RequestSignature(Request request, Session session)
        {
            var next = Script.SignatureDelay > 0 ? session.Receive(Script.SignatureDelay) : null;
            if (next != null)
            {
                Handle(next, session);    // the driver gave up waiting (72) before the cardholder signed
                return;
            }
            bool little = SignatureParameters != null && SignatureParameters.EndsWith("1", StringComparison.Ordinal);
            var box = SignatureBox ?? new[] { 0, 0, 479, 271 };
            var strokes = Script.Signature.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(stroke => stroke.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).SelectMany(point => point.Split(',').Select(int.Parse)).ToList()).ToList();
            var points = strokes.SelectMany(stroke => stroke.Concat(new[] { 0xFFFF, 0xFFFF })).ToList();
            var data = new List<byte>();
            if (strokes.Count > 0)
            {
                foreach (int value in box.Concat(new[] { points.Count / 2 }).Concat(points))
                {
                    data.AddRange(little ? new[] { (byte)value, (byte)(value >> 8) } : new[] { (byte)(value >> 8), (byte)value });
                }
            }
            Signature = data.ToArray();
            int size = Script.SignaturePacketSize;
            session.Send("S01" + Signature.Length.ToString("00000") + size.ToString("0000") + "0" + (little ? "1" : "0") + "100");
            for (int sent = 0; sent < Signature.Length; sent += size)
            {
                var part = Signature.Skip(sent).Take(size).ToArray();
                var head = "S02" + (sent + size < Signature.Length ? "Y" : "N") + part.Length.ToString("0000");
                if (!session.Send(Latin1.GetBytes(head).Concat(part).ToArray()))
                {
                    return;
                }
            }
        }
    }
}
