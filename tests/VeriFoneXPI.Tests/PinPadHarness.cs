// Test helper: the driver joined to the PIN pad stand-in the way the PTE joins it (configuration from the host
// example's PTxCore.xml, a TagsObject, the driver settings file in a drivers folder of its own).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI;
using Xunit;
using XpiPinPad;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VeriFoneXPI.Tests
{
    public sealed class PinPadHarness : IDisposable
    {
        public readonly Script Script = new Script();
        public readonly PinPadStandIn PinPad;
        public readonly PTxCoreConfig Config;
        public readonly TagsObject Tags = new TagsObject();
        /// <summary>
        /// The trailing separator is needed because file names are appended to this path by plain
        /// concatenation.
        /// </summary>
        public readonly string DriversFolder = Path.Combine(Path.GetTempPath(), "xpi-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        public readonly List<EventLogArgs> Log = new List<EventLogArgs>();
        public VeriFoneXPIPINPad Driver;

        /// <param name="formAgent">EnableFormAgent in VeriFoneXPI.xml</param>
        public PinPadHarness(bool formAgent = false)
        {
            string output = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(DriversFolder);
            // The settings file must be in the folder, and DriversFolder pointed at it, before
            // ChangeSettings reads and rewrites it.
            File.Copy(Path.Combine(output, "drivers", "VeriFoneXPI.xml"), DriversFolder + "VeriFoneXPI.xml");
            // A static setting shared by every harness, hence the assembly-wide switch that turns
            // off parallel tests.
            PTxCoreProperties.DriversFolder = DriversFolder;
            ChangeSettings(s => s.EnableFormAgent = formAgent);

            using (var stream = File.OpenRead(Path.Combine(output, "PTxCore.xml")))
            {
                Config = (PTxCoreConfig)new XmlSerializer(typeof(PTxCoreConfig)).Deserialize(stream);
            }
            PinPad = new PinPadStandIn(Script);
            // The driver connects to whatever port the pad reports.
            Config.PINPad.IPPort = PinPad.Start(0);
            Driver = new VeriFoneXPIPINPad(Config, Tags);
            // The lock guards Log against events raised while a test reads it.
            Driver.PINPadEventLog += (sender, e) => { lock (Log) { Log.Add(e); } };
        }

        /// <summary>Changes VeriFoneXPI.xml in the drivers folder, as an operator would.</summary>
        public void ChangeSettings(Action<VeriFoneXPIDriverConfig> change)
        {
            VeriFoneXPIDriverConfig settings = VeriFoneXPIPINPad.GetDriverConfigObject();
            change(settings);
            VeriFoneXPIPINPad.SetDriverConfigObject(settings);
        }

        /// <summary>Opens the driver and returns it.</summary>
        public VeriFoneXPIPINPad Open()
        {
            Driver.Open();
            return Driver;
        }

        public string[] Commands()
        {
            return PinPad.LogSnapshot();
        }

        /// <summary>The commands, once there are count of them (the driver does not wait for the answerless S14), 2 s at most.</summary>
        public string[] Commands(int count)
        {
            // After 2 s the commands are returned anyway, so a shortfall shows up as a failed
            // assertion, not a hang.
            SpinWait.SpinUntil(() => Commands().Length >= count, 2000);
            return Commands();
        }

        /// <summary>The names of the commands the pad received, in order.</summary>
        public string[] Names()
        {
            // Matches X-prefixed names, SFL, or a letter and two digits: "Z62.4761…" gives "Z62".
            // Anything else gives "".
            return Commands().Select(c => Regex.Match(c, @"^(X[A-Z]+|SFL|\D\d\d)").Value).ToArray();
        }

        /// <summary>The XBATCH that shows a FormAgent form with its caption controls 1, 2, … set.</summary>
        public static string Batch(string form, params string[] captions)
        {
            string fs = PinPadStandIn.Fs.ToString();
            // Fields are split by Fs and commands by 0x1E; caption controls are numbered from 1.
            return "XBATCH" + fs + "XIFM" + fs + form
                + string.Concat(captions.Select((caption, index) => "\x1EXSPV" + fs + (index + 1) + fs + "CAPTION" + fs + "STRING" + fs + caption))
                + "\x1EXSFM" + fs + "1";
        }

        public void Dispose()
        {
            PinPad.Stop();
            try
            {
                // A folder still in use is left behind rather than failing the test.
                Directory.Delete(DriversFolder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
