/*
 * Tests FormatTrace end to end by running its built DLL as a separate dotnet process in a fresh
 * temporary folder and checking the WFMTrace.txt report it leaves there. Helpers build
 * tracerpt-style event XML and the tab-separated report lines the program is expected to write for
 * each event. Each test passes file names or no arguments, depending on which input the program
 * should choose, and inspects the console output, the report, or that no report exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace WFMFormat.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Every generated event carries this timestamp, so report lines that come from events can
        /// be counted with StartsWith(Time).
        /// </summary>
        const string Time = "2026-12-13T10:00:00.000Z";

        // One event in the form tracerpt writes; inner follows System inside the Event element.
        static string Event(int id, string inner = "") =>
            "<Event xmlns=\"http://schemas.microsoft.com/win/2004/08/events/event\"><System><EventID>" + id +
            "</EventID><Level>4</Level><Opcode>1</Opcode><TimeCreated SystemTime=\"" + Time +
            "\"/><Execution ProcessID=\"100\" ThreadID=\"200\"/></System>" + inner + "</Event>";

        static string Message(string text) => "<RenderingInfo Culture=\"en-US\"><Message>" + text + "</Message></RenderingInfo>";

        static string Events(params string[] events) => "<Events>\r\n" + string.Join("\r\n", events) + "\r\n</Events>\r\n";

        /// <summary>
        /// For example, Line(7, "\tfirst") gives the timestamp, then 100, 200, 7, 4 and 1, then an
        /// empty data column, then the message after the second tab.
        /// </summary>
        static string Line(int id, string rest) => Time + "\t100\t200\t" + id + "\t4\t1\t" + rest;

        // Runs FormatTrace.dll as a user does, in a fresh folder holding the given files, with
        // standard input closed and the tracerpt stand-in first on PATH. Returns what it printed
        // and the report, or null where it wrote none.
        static (string Output, string Report) Run(string[] args, params (string Name, string Text)[] files)
        {
            string dir = Directory.CreateTempSubdirectory("formattrace").FullName;
            foreach (var file in files)
            {
                File.WriteAllText(Path.Combine(dir, file.Name), file.Text);
            }
            // Input is redirected only so that it can be closed below; the program then finds its
            // input already at end if it reads from it.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FormatTrace.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            // The test output folder goes ahead of the inherited PATH, so a tracerpt there is
            // found before any other.
            start.Environment["PATH"] = AppContext.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using Process process = Process.Start(start);
            process.StandardInput.Close();
            // Reading all output before WaitForExit keeps the child from blocking on a full output
            // pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            string report = Path.Combine(dir, "WFMTrace.txt");
            report = File.Exists(report) ? File.ReadAllText(report) : null;
            // The folder is deleted recursively after the report has been read, so tests never
            // share files.
            Directory.Delete(dir, true);
            return (output, report);
        }

        /// <summary>
        /// The trailing CRLF of the report yields a final empty element.
        /// </summary>
        static string[] Lines(string report) => report.Split("\r\n");

        [Fact]
        public void Job1_FormatsTheEventsFileNamedAsArgument()
        {
            // The report is expected to open with a "WFM AT" heading line and a column header
            // line, followed by one line per event.
            string[] lines = Lines(Run(new[] { "events.xml" }, ("events.xml", Events(Event(7, Message("first")), Event(8, Message("second"))))).Report);

            Assert.StartsWith("WFM AT ", lines[0]);
            Assert.Equal("Time\t\t\t\tPID\tTID\tID\tLevel\tOpcode\tData", lines[1]);
            Assert.Equal(Line(7, "\tfirst"), lines[2]);
            Assert.Equal(Line(8, "\tsecond"), lines[3]);
        }

        [Fact]
        public void Job2_ConvertsATraceWithTracerptThenFormatsIt()
        {
            // The name holds a space, so the conversion step must still handle it as a single file
            // name.
            var trace = ("my trace.etl", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" + Events(Event(7, Message("converted"))));

            Assert.Contains(Line(7, "\tconverted"), Run(new[] { "my trace.etl" }, trace).Report);
        }

        [Fact]
        public void Job2_WritesNoReportWhereTracerptLeavesNoDumpfile()
        {
            // When conversion produces no dumpfile, the program is expected to write no report at
            // all.
            Assert.Null(Run(new[] { "broken.etl" }, ("broken.etl", "not an event trace")).Report);
        }

        [Fact]
        public void Job3_ConvertsDumpfileTxtWithoutArgument()
        {
            // With no arguments, a dumpfile.txt in the working folder is used as input.
            Assert.Contains(Line(7, "\tfrom txt"), Run(new string[0], ("dumpfile.txt", Events(Event(7, Message("from txt"))))).Report);
        }

        [Fact]
        public void Job4_FormatsDumpfileXmlWithoutArgument()
        {
            Assert.Contains(Line(7, "\tfrom xml"), Run(new string[0], ("dumpfile.xml", Events(Event(7, Message("from xml"))))).Report);
        }

        [Fact]
        public void Job5_PrintsUsageAndWritesNoReportInAnEmptyFolder()
        {
            // With no arguments and no files present, only the usage text is expected.
            var (output, report) = Run(new string[0]);

            Assert.Contains("Usage: FormatTrace tracefilename", output);
            Assert.Null(report);
        }

        [Fact]
        public void WritesEventsInBatchesOf4000EachFollowedByABlankLine()
        {
            string xml = Events(Enumerable.Range(1, 4001).Select(id => Event(id)).ToArray());
            string[] lines = Lines(Run(new[] { "events.xml" }, ("events.xml", xml)).Report);

            Assert.Equal(4001, lines.Count(line => line.StartsWith(Time)));
            Assert.Equal(Line(4000, ""), lines[4001]);
            Assert.Equal("", lines[4002]);
            Assert.Equal(Line(4001, ""), lines[4003]);
        }

        [Fact]
        public void AnEventLackingASystemFieldEndsTheRunWithItsError()
        {
            // Removing ThreadID breaks event 8 only, yet the report must hold no event line at
            // all, not even event 7's, and the error must appear on the console.
            string broken = Event(8).Replace(" ThreadID=\"200\"", "");
            var (output, report) = Run(new[] { "events.xml" }, ("events.xml", Events(Event(7), broken)));

            Assert.NotEqual("", output);
            Assert.DoesNotContain(Time, report);
        }

        [Fact]
        public void DecodesUtf16PayloadsWithoutZeroBytesAndSingleBytePayloadsAsAscii()
        {
            string[] lines = Lines(Run(new[] { "events.xml" }, ("events.xml", Events(
                Event(7, "<BinaryEventData>4800690021000000</BinaryEventData>"),
                Event(8, "<ProcessingEventData><EventPayload>48656C6C6F576F726C64</EventPayload></ProcessingEventData>")))).Report);

            // Each expected text ends in a NUL character; ordinal comparison matches it literally
            // and StartsWith ignores whatever follows on the line.
            Assert.StartsWith(Line(7, "Hi!\0"), lines[2], StringComparison.Ordinal);
            Assert.StartsWith(Line(8, "HelloWorld\0"), lines[3], StringComparison.Ordinal);
        }

        [Fact]
        public void WritesDataValuesThatTheMessageDoesNotShow()
        {
            string data = "<EventData><Data Name=\"a\">alpha</Data><Data Name=\"b\">beta</Data></EventData>";
            string[] lines = Lines(Run(new[] { "events.xml" }, ("events.xml", Events(Event(7, data), Event(8, data + Message("job alpha started"))))).Report);

            // Without a message, every Data value is written followed by a colon; event 8's
            // message already contains "alpha", so only "beta:" precedes the message.
            Assert.Equal(Line(7, "alpha:beta:"), lines[2]);
            Assert.Equal(Line(8, "beta:\tjob alpha started"), lines[3]);
        }
    }
}
