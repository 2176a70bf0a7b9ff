/*
 * Drives the PDF helper's command-line entry point with the switches its callers pass (-id, -op,
 * -file and per-operation ones). It checks both the files the helper writes and the status
 * messages it sends over IPC. The DaemonRecorder collection fixture receives those messages. The
 * constructor drains anything left from an earlier test, and AssertLast drains what a run sent, so
 * each check sees only the run just made. Each test gets a fresh sample PDF in its own temporary
 * folder. Runs happen one at a time because the helper keeps static state from call to call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CorePDFServiceHelper;
using Selmevex.Core.Framework.RemotingSupport;
using Xunit;

namespace Selmevex.Pdf.Tests
{
    /// <summary>
    /// Runs the PDF helper's start as CoreServiceAPI's Fields route and Selmevex.Core.Server.Automation's ProcessTool start it, with the
    /// daemon's endpoint played by <see cref="DaemonRecorder"/>.
    /// </summary>
    [Collection(PdfCollection.Name)]
    public sealed class CoreServiceHelperTests : IDisposable
    {
        /// <summary>
        /// Shared by the whole collection. Its message list outlives a single test, which is why
        /// the constructor calls Take.
        /// </summary>
        private readonly DaemonRecorder daemon;

        private readonly string folder = Path.Combine(Path.GetTempPath(), "pdfhelper-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The run id passed as -id. AssertLast checks that the last message carries it back,
        /// parsed as a Guid.
        /// </summary>
        private readonly string id = Guid.NewGuid().ToString();

        public CoreServiceHelperTests(DaemonRecorder daemon)
        {
            this.daemon = daemon;
            Directory.CreateDirectory(folder);
            // Discards messages from earlier tests so the assertions here see only this test's
            // runs.
            daemon.Take();
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void GetFieldsWritesNameValueCsv()
        {
            string pdf = TestPdf.Create(folder);
            string csv = Path.Combine(folder, "fields.csv");

            // Runs the helper in this process. Its status messages reach the recorder through the
            // IPC endpoint the fixture registered.
            Program.Main(new[] { "-id", id, "-op", "getfields", "-file", pdf, "-csv", csv });

            // Rows sorted by name, both columns escaped, the lone CR of the value made a CRLF.
            Assert.Equal(new[] { "Name,Value", "Name,\"Jane\r\nDoe\"", "\"Part, No\",\"A\"\"1\"" }, ReadCsvRecords(csv).ToArray());
            // A good run ends with the complete topic and the text "Success".
            AssertLast(ProcessStatusMessage.CompleteTopic, "Success");
        }

        [Fact]
        public void DisassembleSavesTheAttachmentsAndDeletesThem()
        {
            string pdf = TestPdf.Create(folder);
            string output = Directory.CreateDirectory(Path.Combine(folder, "out")).FullName;

            // With -delete true the helper saves each attachment into -folder and then removes
            // them from the PDF.
            Program.Main(new[] { "-id", id, "-op", "disassemble", "-file", pdf, "-folder", output, "-delete", "true" });

            Assert.Equal("first attachment", File.ReadAllText(Path.Combine(output, "one.txt")));
            Assert.Equal("second attachment", File.ReadAllText(Path.Combine(output, "two.txt")));
            // No embedded-file names remain in the source PDF.
            Assert.Empty(TestPdf.AttachmentNames(pdf));
            AssertLast(ProcessStatusMessage.CompleteTopic, "Success");
        }

        [Fact]
        public void AssembleEmbedsTheListedFilesReplacingOnesOfTheSameName()
        {
            string pdf = TestPdf.Create(folder);
            string replacement = Path.Combine(folder, "one.txt");
            string added = Path.Combine(folder, "three.txt");
            File.WriteAllText(replacement, "new first");
            File.WriteAllText(added, "third");

            // The doubled and trailing ';' leave empty entries, which are expected to be skipped.
            // one.txt replaces the attachment of that name and three.txt is added.
            Program.Main(new[] { "-id", id, "-op", "assemble", "-file", pdf, "-attachments", replacement + ";;" + added + ";" });

            // AttachmentNames sorts, so three.txt falls between one.txt and two.txt.
            Assert.Equal(new[] { "one.txt", "three.txt", "two.txt" }, TestPdf.AttachmentNames(pdf));
            AssertLast(ProcessStatusMessage.CompleteTopic, "Success");

            string output = Directory.CreateDirectory(Path.Combine(folder, "out")).FullName;
            // With -delete false the attachments stay. Reading them back shows that the replaced
            // one now holds the new content.
            Program.Main(new[] { "-id", id, "-op", "disassemble", "-file", pdf, "-folder", output, "-delete", "false" });
            Assert.Equal("new first", File.ReadAllText(Path.Combine(output, "one.txt")));
            Assert.Equal("third", File.ReadAllText(Path.Combine(output, "three.txt")));
        }

        [Fact]
        public void GetCommentsWritesTheCommentsWithMetadata()
        {
            string pdf = TestPdf.Create(folder);
            string csv = Path.Combine(folder, "comments.csv");

            // The -metadata value is expected in a last column on every comment row.
            Program.Main(new[] { "-id", id, "-op", "getcomments", "-file", pdf, "-csv", csv, "-metadata", "run-7" });

            string[] lines = File.ReadAllLines(csv, Encoding.UTF8);
            Assert.Equal("File Name,Name,Type,Page,Modification Date,Comment,Metadata", lines[0]);
            // A header plus one row per comment: the note on page 1 and the highlight on page 2.
            // The link annotation gives no row.
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("sample.pdf,Ann,Text,1,", lines[1]);
            Assert.EndsWith(",\"Check, this\",run-7", lines[1]);
            // The date column uses DateTime.ToString in the current culture, so the expected text
            // is built the same way.
            Assert.Contains(new DateTime(2024, 3, 1, 10, 30, 0).ToString(), lines[1]);
            // The highlight has no author or date, so those columns stay empty. The comment text
            // is quoted even without a comma in it.
            Assert.Equal("sample.pdf,,Highlight,2,,\"Important\",run-7", lines[2]);
            AssertLast(ProcessStatusMessage.CompleteTopic, "Success");
        }

        [Fact]
        public void GetCommentsKeepsAMetadataCommaInItsColumn()
        {
            string pdf = TestPdf.Create(folder);
            string csv = Path.Combine(folder, "comments.csv");

            Program.Main(new[] { "-id", id, "-op", "getcomments", "-file", pdf, "-csv", csv, "-metadata", "pump, rev 2" });

            // A comma inside the metadata value gets the value quoted, keeping the row at seven
            // columns.
            Assert.Equal("sample.pdf,,Highlight,2,,\"Important\",\"pump, rev 2\"", File.ReadAllLines(csv, Encoding.UTF8)[2]);
        }

        [Fact]
        public void BadArgumentsEndInTheHelpersOwnErrors()
        {
            string pdf = TestPdf.Create(folder);

            // No -file (given empty, as the helper's statics outlive one run here): the argument
            // check refuses the run.
            Program.Main(new[] { "-id", id, "-op", "getfields", "-file", "" });
            // The refusal comes as the error topic with a fixed text.
            AssertLast(ProcessStatusMessage.ErrorTopic, "Invalid input arguments.");

            // A file that is not there.
            Program.Main(new[] { "-id", id, "-op", "getfields", "-file", Path.Combine(folder, "missing.pdf") });
            AssertLast(ProcessStatusMessage.ErrorTopic, "PDF file does not exist.");

            // An unknown operation does nothing and says nothing.
            Program.Main(new[] { "-id", id, "-op", "GetFields", "-file", pdf });
            // Operation names are matched with case, so "GetFields" is unknown, and the run sends
            // no message at all.
            Assert.Empty(daemon.Take());

            // A malformed id is reported first.
            Program.Main(new[] { "-id", "not-a-guid", "-op", "getfields", "-file", pdf });
            // Only the first message is checked. It begins with the parse error text and may carry
            // more after it.
            var messages = daemon.Take();
            Assert.StartsWith("An error occurred when parsing the arguments.", messages[0].Item3);

            // An empty attachment list and a missing attachment file.
            Program.Main(new[] { "-id", id, "-op", "assemble", "-file", pdf, "-attachments", "" });
            AssertLast(ProcessStatusMessage.ErrorTopic, "PDF attachments needs to be specified.");
            Program.Main(new[] { "-id", id, "-op", "assemble", "-file", pdf, "-attachments", Path.Combine(folder, "none.txt") });
            // The missing file's path follows this prefix, so only the prefix is matched.
            Assert.Contains("File does not exist: ", daemon.Take().Last().Item3);
        }

        /// <summary>
        /// The records of a CSV file, with quoted line breaks kept inside their record.
        /// </summary>
        private static IEnumerable<string> ReadCsvRecords(string path)
        {
            // Reads the whole file so one record can span physical lines.
            string text = File.ReadAllText(path, Encoding.UTF8);
            var record = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A doubled quote ("") toggles twice, which leaves the quoted state as it was.
                if (c == '"')
                {
                    quoted = !quoted;
                }
                // Outside quotes, CR, LF or CRLF ends a record. Inside quotes they are kept as
                // part of the value.
                if (!quoted && (c == '\r' || c == '\n'))
                {
                    // A CRLF is consumed as one break so no empty record follows it.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        i++;
                    }
                    yield return record.ToString();
                    record.Clear();
                    continue;
                }
                // Quote characters are kept, so records compare against the raw CSV text with its
                // escaping.
                record.Append(c);
            }
        }

        private void AssertLast(ProcessStatusMessage topic, string message)
        {
            // Take also empties the recorder, so a later AssertLast in the same test sees only
            // later messages.
            var last = daemon.Take().Last();
            Assert.Equal(Guid.Parse(id), last.Item1);
            Assert.Equal(topic, last.Item2);
            Assert.Equal(message, last.Item3);
        }
    }
}
