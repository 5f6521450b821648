/*
 * Turns an event trace into a tab-separated text report, WFMTrace.txt, in the working directory.
 * Main first settles on an XML input: the argument file if its first line holds "<Events>",
 * otherwise the dumpfile.xml that tracerpt writes from the argument or from dumpfile.txt, or else
 * an existing dumpfile.xml. It then selects every Event element and writes one row per event:
 * system fields, decoded hex payloads, data values and the rendered message. Rows are buffered in
 * memory between writes. The two hex decoders are instance methods, so Main creates a Program to
 * call them.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Xml;
using System.Xml.XPath;

namespace WFMFormat
{
    class Program
    {
        static void Main(string[] args)
        {
            // Path of the XML file that is finally parsed; every branch below either sets it or
            // returns.
            string evf;

            Program format = new Program();

            if (args.Length == 1)
            {
                evf = args[0];

                StreamReader sr = File.OpenText(evf);
                string firstLine = sr.ReadLine();
                sr.Close();
                // Only the first line is inspected. Input whose first line lacks "<Events>", or an
                // empty file, is treated as a binary trace and converted with tracerpt.
                if (firstLine == null || !firstLine.Contains("<Events>"))
                {
                    // Conversion is synchronous: the program waits for tracerpt to exit, then
                    // looks for dumpfile.xml in the working directory and returns without a
                    // message if it is absent. The path is quoted so that one containing spaces
                    // stays a single argument.
                    Process myProc = new Process();

                    myProc.StartInfo.FileName = "tracerpt.exe";
                    myProc.StartInfo.Arguments = "\"" + args[0] + "\" -y";
                    myProc.StartInfo.UseShellExecute = false;
                    myProc.StartInfo.RedirectStandardOutput = true;
                    myProc.Start();
                    myProc.WaitForExit();

                    if (File.Exists("dumpfile.xml"))
                    {
                        evf = "dumpfile.xml";
                    }
                    else
                    {
                        return;
                    }
                }
            }
            else if (File.Exists("dumpfile.txt"))
            {
                // Without exactly one argument, a dumpfile.txt in the working directory takes
                // precedence over an existing dumpfile.xml and is converted the same way.
                Process myProc = new Process();

                myProc.StartInfo.FileName = "tracerpt.exe";
                myProc.StartInfo.Arguments = "dumpfile.txt -y";
                myProc.StartInfo.UseShellExecute = false;
                myProc.StartInfo.RedirectStandardOutput = true;
                myProc.Start();
                myProc.WaitForExit();

                if (!File.Exists("dumpfile.xml"))
                {
                    return;
                }
                evf = "dumpfile.xml";
            }
            else if (File.Exists("dumpfile.xml"))
            {
                evf = "dumpfile.xml";
            }
            else
            {
                // Reached when the argument count is not one and neither dump file exists; waiting
                // for Enter keeps a console window opened for the run visible.
                Console.WriteLine("Usage: FormatTrace tracefilename");
                Console.WriteLine("Press Enter key to close this windows...");
                Console.ReadLine();
                return;
            }


            // The report is rebuilt on every run. File.Delete does nothing when the file is
            // absent, and the timestamp line and column header are written before any event.
            File.Delete("WFMTrace.txt");

            File.AppendAllText("WFMTrace.txt", "WFM AT " + DateTime.Now.ToString() + "\r\n", Encoding.UTF8);

            File.AppendAllText("WFMTrace.txt", "Time\t\t\t\tPID\tTID\tID\t" +
                                "Level\tOpcode\tData\r\n", Encoding.UTF8);

            // DTDs are parsed, but with no resolver no external DTD or entity is fetched.
            // CloseInput makes reader.Close also close the StreamReader over evf.
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Parse;
            settings.XmlResolver = null;
            settings.CloseInput = true;
            XmlReader reader = XmlReader.Create(new StreamReader(evf), settings);
            // The whole trace is loaded into memory before any event is processed.
            XPathDocument doc = new XPathDocument(reader);
            reader.Close();
            XPathNavigator nav = doc.CreateNavigator();
            // local-name() matches Event elements whatever namespace the trace uses; every query
            // below matches names the same way.
            XPathExpression expr = nav.Compile("//*[local-name()='Event']");
            XPathNodeIterator iter = nav.Select(expr);

            int flush = 0;
            StringBuilder sb = new StringBuilder();

            try
            {
                while (iter.MoveNext()) // handle one wmi event
                {
                    XPathNavigator node = iter.Current.Clone();


                    // Each event is reparsed as its own document, so the "//" queries below,
                    // evaluated on nav1, search only this event instead of the whole trace.
                    MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(node.OuterXml));
                    XPathDocument doc1 = new XPathDocument(ms);
                    XPathNavigator nav1 = doc1.CreateNavigator();

                    XPathExpression expr1;
                    XPathNavigator node1;

                    // Expressions are compiled through nav but evaluated on nav1; a compiled
                    // expression is not tied to one document. The six System fields fill the first
                    // six columns in header order and are read without null checks, so a missing
                    // one throws and ends the loop in the catch below.
                    expr1 = nav.Compile("//*[local-name()='System']/*[local-name()='TimeCreated']/@SystemTime");
                    node1 = nav1.SelectSingleNode(expr1);
                    sb.Append(node1.Value + "\t");

                    expr1 = nav.Compile("//*[local-name()='System']/*[local-name()='Execution']/@ProcessID");
                    node1 = nav1.SelectSingleNode(expr1);
                    sb.Append(node1.Value + "\t");

                    expr1 = nav.Compile("//*[local-name()='System']/*[local-name()='Execution']/@ThreadID");
                    node1 = nav1.SelectSingleNode(expr1);
                    sb.Append(node1.Value + "\t");

                    expr1 = nav.Compile("//*[local-name()='System']/*[local-name()='EventID']");
                    node1 = nav1.SelectSingleNode(expr1);
                    sb.Append(node1.Value + "\t");

                    expr1 = nav.Compile("//*[local-name()='System']/*[local-name()='Level']");
                    node1 = nav1.SelectSingleNode(expr1);
                    sb.Append(node1.Value + "\t");

                    expr1 = nav.Compile("//*[local-name()='System']/*[local-name()='Opcode']");
                    node1 = nav1.SelectSingleNode(expr1);
                    sb.Append(node1.Value + "\t");

                    // The two payload columns are appended only when their element exists, so a
                    // row can carry zero, one or two extra tab-separated fields before the data
                    // values.
                    expr1 = nav.Compile("//*[local-name()='BinaryEventData']");
                    node1 = nav1.SelectSingleNode(expr1);
                    if (node1 != null)
                    {
                        sb.Append(format.PrintFromByteString(node1.Value) + "\t");
                    }

                    expr1 = nav.Compile("//*[local-name()='ProcessingEventData']/*[local-name()='EventPayload']");
                    node1 = nav1.SelectSingleNode(expr1);
                    if (node1 != null)
                    {
                        sb.Append(format.PrintFromByteString(node1.Value) + "\t");
                    }

                    string message = null;
                    expr1 = nav.Compile("//*[local-name()='RenderingInfo']/*[local-name()='Message']");
                    node1 = nav1.SelectSingleNode(expr1);
                    if (node1 != null)
                    {
                        message = node1.Value;
                    }
                    // Each kept Data value gets a trailing colon. With no message, values "5" and
                    // "ok" give "5:ok:", and a message, when present, follows after a tab.
                    expr1 = nav.Compile("//*[local-name()='EventData']/*[local-name()='Data']");
                    XPathNodeIterator datanode = nav1.Select(expr1);
                    while (datanode.MoveNext())
                    {
                        // A Data value is printed unless the rendered message already contains
                        // it. Without a Message element, every Data value is written.
                        if (message == null || !message.Contains(datanode.Current.Value))
                        {
                            sb.Append(datanode.Current.Value + ":");
                        }
                    }

                    expr1 = nav.Compile("//*[local-name()='RenderingInfo']/*[local-name()='Message']");
                    node1 = nav1.SelectSingleNode(expr1);
                    if (node1 != null)
                    {
                        sb.Append("\t" + node1.Value);
                    }

                    sb.Append("\r\n");

                    // Rows are written in batches of 4000 events. Each write adds an extra "\r\n",
                    // so a blank line separates batches in the report.
                    flush++;

                    if (flush == 4000)
                    {
                        File.AppendAllText("WFMTrace.txt", sb.ToString() + "\r\n", Encoding.UTF8);
                        flush = 0;
                        sb = new StringBuilder();
                        GC.Collect();
                    }
                }
                // The remainder is written even when no event matched, which leaves one blank line
                // after the header.
                File.AppendAllText("WFMTrace.txt", sb.ToString() + "\r\n", Encoding.UTF8);
            }
            catch (Exception e)
            {
                // Only the message is shown. Batches already written stay in the report, while
                // rows buffered since the last write are not written.
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Encodes the fixed string as UTF-16 little-endian and prints each byte as two hex digits
        /// and a space, so "op" prints "6F 00 70 00 ".
        /// </summary>
        public void PrintBinaryBytes()
        {
            string binaryString = "op";
            byte[] data = Encoding.Unicode.GetBytes(binaryString);

            foreach (byte b in data)
            {
                Console.Write("{0:X2} ", b);
            }
        }

        /// <summary>
        /// Decodes a hex string to text by one of two readings. The test looks at the hex pairs
        /// ending five and nine characters from the end, which are the third- and fifth-last bytes
        /// of an even-length string. Only when all four of their digits differ from '0' is the
        /// string read as single-byte text. For "48656C6C6F21" those digits are 6, 5, 6 and F, so
        /// the ASCII path runs, while "480065006C00" has '0' at index 2 and stays here.
        /// </summary>
        public string PrintFromByteString(string bstring)
        {
            if (bstring.Length > 10 && bstring[bstring.Length - 9] != '0' && bstring[bstring.Length - 10] != '0' && bstring[bstring.Length - 5] != '0' && bstring[bstring.Length - 6] != '0')
            {
                return PrintFromNonUnicodeByteString(bstring);
            }

            // Output is sized at half the hex length plus two. Zero bytes are skipped without
            // advancing di, so trailing unused slots decode as NUL characters.
            byte[] data = new byte[bstring.Length / 2 + 2];
            int di = 0;
            // Pairs are read two characters at a time, so an odd length makes the bstring[i + 1]
            // read throw, and a pair that is not valid hex is skipped. For "480065006C00" the kept
            // bytes are 48, 65 and 6C, which decode to "Hel" in the 8-byte buffer.
            for (int i = 0; i < bstring.Length; i += 2)
            {
                int binaryValue;
                StringBuilder sb = new StringBuilder(2);
                sb.Append(bstring[i]);
                sb.Append(bstring[i + 1]);
                if (Int32.TryParse(sb.ToString(), System.Globalization.NumberStyles.HexNumber, null, out binaryValue))
                {
                    if (binaryValue != 0)
                    {
                        data[di] = (byte)binaryValue;
                        di++;
                    }
                }
            }
            // Dropping zero bytes turns each UTF-16 code unit below 0x80 into a single byte that
            // UTF-8 decodes as the same character.
            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Decodes every hex pair, zeros included, into a buffer of bstring.Length + 1 bytes.
        /// "48656C6C6F21" fills six of 13 slots, so seven NUL characters trail the text.
        /// Encoding.ASCII turns bytes above 0x7F into '?', and odd lengths or non-hex pairs behave
        /// as in PrintFromByteString.
        /// </summary>
        public string PrintFromNonUnicodeByteString(string bstring)
        {

            byte[] data = new byte[bstring.Length + 1];
            int di = 0;
            for (int i = 0; i < bstring.Length; i += 2)
            {
                int binaryValue;
                StringBuilder sb = new StringBuilder(2);
                sb.Append(bstring[i]);
                sb.Append(bstring[i + 1]);
                if (Int32.TryParse(sb.ToString(), System.Globalization.NumberStyles.HexNumber, null, out binaryValue))
                {

                    data[di] = (byte)binaryValue;
                    di++;
                }
            }
            return Encoding.ASCII.GetString(data);
        }
    }
}
