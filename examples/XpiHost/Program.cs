// The host example: does the Payment Transaction Engine's part for the VeriFone XPI driver and no more. It loads the
// terminal configuration (PTxCore.xml), creates the driver with a TagsObject, opens it, calls the IPINPad methods named
// on the command line, prints each result and the tags that changed, and closes it.
//
//   mono XpiHost.exe [--data DIR] STEP...
//   STEP  Name=value      sets a tag (numbers as int but 00 as text; true/false as bool; Type.Member as that enum's
//                         number; else text), or a PTxCoreProperties setting (ProprietaryEmvTags=EMVTagDF53,EMVTagDF54)
//         Method[:a:b]    calls an IPINPad method; arguments: text, numbers, booleans, enum names, a,b,c for arrays,
//                         k=v,k=v for a dictionary
//         Cancel:MS       calls Cancel from another thread after MS milliseconds, while the next step runs
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI;

namespace XpiHost
{
    public static class Program
    {
        // Each element by the first of its names (several names share one value)
        private static readonly Dictionary<TagsObject.Element, string> ElementNames = typeof(TagsObject.Element)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .GroupBy(f => (TagsObject.Element)f.GetValue(null)).ToDictionary(g => g.Key, g => g.First().Name);

        /// <summary>
        /// Returns 0 when every step ran and Close succeeded, and 1 on any exception. Close is
        /// called in the error path only if Open had succeeded.
        /// </summary>
        public static int Main(string[] args)
        {
            string dataFolder = AppDomain.CurrentDomain.BaseDirectory;
            var steps = new List<string>(args);
            // "--data" is recognised only as the very first argument and only when a folder
            // follows it. Anywhere else it is treated as a step.
            if (steps.Count >= 2 && steps[0] == "--data")
            {
                dataFolder = steps[1];
                steps.RemoveRange(0, 2);
            }
            // Set before the pin pad object is created, so it points under the chosen data folder
            // and ends in a separator, as PTxCoreProperties documents for this field.
            PTxCoreProperties.DriversFolder = Path.Combine(dataFolder, "drivers") + Path.DirectorySeparatorChar;

            PTxCoreConfig config;
            using (var stream = File.OpenRead(Path.Combine(dataFolder, "PTxCore.xml")))
            {
                config = (PTxCoreConfig)new XmlSerializer(typeof(PTxCoreConfig)).Deserialize(stream);
            }
            var tags = new TagsObject();
            IPINPad pinPad = new VeriFoneXPIPINPad(config, tags);
            pinPad.PINPadEventLog += (sender, e) => Console.WriteLine("  log " + e);

            // If Open itself throws, opened stays false and the catch does not call Close.
            bool opened = false;
            try
            {
                pinPad.Open();
                opened = true;
                Console.WriteLine("Open");
                foreach (string step in steps)
                {
                    // Snapshot taken before each step; afterwards each tag whose value is new or
                    // changed is printed. Example: before {A=1}, after {A=1, B=00} prints only B.
                    // Tags the step removed are not reported, because only the later values are
                    // walked.
                    Dictionary<TagsObject.Element, string> before = tags.GetValues();
                    Run(pinPad, tags, step);
                    foreach (var pair in tags.GetValues())
                    {
                        if (!before.TryGetValue(pair.Key, out string old) || old != pair.Value)
                        {
                            // ElementNames turns the numeric key back into the first declared
                            // name, so aliased elements always print under one name.
                            Console.WriteLine("  tag {0} = {1}", ElementNames[pair.Key], pair.Value);
                        }
                    }
                }
                pinPad.Close();
                Console.WriteLine("Close");
                return 0;
            }
            catch (Exception ex)
            {
                // Driver exceptions raised inside method.Invoke arrive wrapped in
                // TargetInvocationException, so the inner exception's message is the one shown.
                Console.WriteLine("Error: " + (ex is TargetInvocationException ? ex.InnerException : ex).Message);
                if (opened)
                {
                    pinPad.Close();
                    Console.WriteLine("Close");
                }
                return 1;
            }
        }

        /// <summary>
        /// The step kind depends on whether '=' or ':' comes first. "X=5:3" sets a tag, while
        /// "Foo:k=v" calls Foo with the argument "k=v". eq &gt; 0 means a step starting with '=' is
        /// never taken as a setting.
        /// </summary>
        private static void Run(IPINPad pinPad, TagsObject tags, string step)
        {
            int eq = step.IndexOf('=');
            int colon = step.IndexOf(':');
            if (eq > 0 && (colon < 0 || eq < colon))
            {
                // Public static fields of PTxCoreProperties are checked before tag names, so a
                // name that matches a setting never reaches SetTag.
                FieldInfo setting = typeof(PTxCoreProperties).GetField(step.Substring(0, eq));
                if (setting != null)
                {
                    string value = step.Substring(eq + 1);
                    // List<TagsObject.Element> fields take comma-separated element names, and an
                    // unknown name throws. Every other field type goes through Convert.
                    setting.SetValue(null, setting.FieldType != typeof(List<TagsObject.Element>) ? Convert(value, setting.FieldType)
                        : value.Split(',').Select(v => (TagsObject.Element)Enum.Parse(typeof(TagsObject.Element), v)).ToList());
                    Console.WriteLine(step);
                    return;
                }
                SetTag(tags, step.Substring(0, eq), step.Substring(eq + 1));
                return;
            }
            // Arguments are separated by colons; a step with no colon calls the method with zero
            // arguments.
            string name = colon < 0 ? step : step.Substring(0, colon);
            string[] values = colon < 0 ? new string[0] : step.Substring(colon + 1).Split(':');
            // Cancel with exactly one argument always means the delayed cancel. Other forms of
            // Cancel fall through to a normal IPINPad call.
            if (name == "Cancel" && values.Length == 1)
            {
                int delay = int.Parse(values[0]);
                // The thread runs alongside whichever step follows. Being a background thread, it
                // does not keep the process alive after Main returns.
                new Thread(() => { Thread.Sleep(delay); Console.WriteLine("Cancel = " + pinPad.Cancel()); }) { IsBackground = true }.Start();    // none after Close
                return;
            }

            // Overloads with the given number of parameters, those taking the fewest strings (or string arrays) first
            foreach (MethodInfo method in typeof(IPINPad).GetMethods()
                .Where(m => m.Name == name && m.GetParameters().Length == values.Length)
                .OrderBy(m => m.GetParameters().Count(p => p.ParameterType == typeof(string) || p.ParameterType == typeof(string[]))))
            {
                object[] arguments;
                try
                {
                    // If any argument fails to convert, this overload is skipped and the next one
                    // is tried. Example: "Foo:abc" with Foo(int) and Foo(string) tries int first
                    // (no strings), gets a FormatException, then uses the string overload.
                    arguments = method.GetParameters().Select((p, i) => Convert(values[i], p.ParameterType)).ToArray();
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException || ex is InvalidOperationException)
                {
                    continue;
                }
                // Exceptions from the invoked method are not caught here; they end the run in
                // Main.
                object result = method.Invoke(pinPad, arguments);
                Console.WriteLine("{0} = {1}", step, Show(result));
                return;
            }
            // Reached when no overload has that many parameters, or when every candidate failed to
            // convert its arguments.
            throw new ArgumentException("No IPINPad method for step " + step);
        }

        private static void SetTag(TagsObject tags, string name, string value)
        {
            // The name must be an exact member name of TagsObject.Element; otherwise Enum.Parse
            // throws and the run ends.
            var element = (TagsObject.Element)Enum.Parse(typeof(TagsObject.Element), name);
            int dot = value.LastIndexOf('.');
            // The text before the last dot is matched to an enum's simple name in TagsObject's
            // assembly. "1.5" looks up a type named "1", finds none, and so stays text.
            Type enumType = dot < 0 ? null : typeof(TagsObject).Assembly.GetTypes().FirstOrDefault(t => t.IsEnum && t.Name == value.Substring(0, dot));
            // The round-trip check keeps leading-zero numbers as text: "007" parses to 7 but
            // prints as "7". "-5" round-trips and is stored as an int.
            if (int.TryParse(value, out int number) && number.ToString() == value)    // "00" (a response code) stays text
            {
                tags.SetIntValue(element, number);
            }
            else if (bool.TryParse(value, out bool flag))
            {
                // bool.TryParse accepts "true" and "false" in any letter case.
                tags.SetBoolValue(element, flag);
            }
            else if (enumType != null)
            {
                // An unknown member name after the dot makes Enum.Parse throw.
                tags.SetIntValue(element, (Enum)Enum.Parse(enumType, value.Substring(dot + 1)));
            }
            else
            {
                tags.SetStringValue(element, value);
            }
            Console.WriteLine(name + "=" + value);
        }

        /// <summary>
        /// Checks run in order: string, enum, array, List&lt;string&gt;, string dictionary, any
        /// other class built from a constructor, and finally System.Convert.ChangeType for the
        /// remaining value types.
        /// </summary>
        private static object Convert(string value, Type type)
        {
            if (type == typeof(string)) return value;
            if (type.IsEnum) return Enum.Parse(type, value);
            // Empty text gives an empty array rather than one empty element: "" becomes [], and
            // "1,2" for int[] becomes [1, 2].
            if (type.IsArray) return ToArray(value.Length == 0 ? new string[0] : value.Split(','), type.GetElementType());
            if (type == typeof(List<string>)) return value.Split(',').ToList();
            if (type == typeof(Dictionary<string, string>))
            {
                // Each pair splits on the first '=' only, so "k=x=y" maps k to "x=y", and "a" with
                // no '=' maps to "". A repeated key throws ArgumentException, which makes Run skip
                // the overload.
                return value.Split(',').Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
            }
            if (type.IsClass)
            {
                // An object from its constructor's arguments: a/b/c
                string[] parts = value.Split('/');
                // First throws InvalidOperationException when no constructor has that many
                // parameters; Run catches this and tries the next overload.
                ConstructorInfo ctor = type.GetConstructors().First(c => c.GetParameters().Length == parts.Length);
                return ctor.Invoke(ctor.GetParameters().Select((p, i) => Convert(parts[i], p.ParameterType)).ToArray());
            }
            // An out-of-range number throws OverflowException, which Run also treats as a
            // mismatch.
            return System.Convert.ChangeType(value, type);
        }

        private static Array ToArray(string[] items, Type elementType)
        {
            // Builds an array of the real element type, so an int[] parameter receives an int[]
            // and not an object[].
            Array array = Array.CreateInstance(elementType, items.Length);
            for (int i = 0; i < items.Length; i++)
            {
                array.SetValue(Convert(items[i], elementType), i);
            }
            return array;
        }

        private static string Show(object result)
        {
            // Strings are excluded because they enumerate as characters. Other collections print
            // as "[a, b]".
            if (result is IEnumerable items && !(result is string))
            {
                return "[" + string.Join(", ", items.Cast<object>()) + "]";
            }
            return result == null ? "null" : result.ToString();
        }
    }
}
