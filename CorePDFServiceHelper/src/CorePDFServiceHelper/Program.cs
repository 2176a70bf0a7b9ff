/*
 * Runs as a command-line helper that performs one PDF task and reports its progress and outcome to
 * a daemon over .NET Remoting IPC instead of through exit codes. Main parses flags into static
 * fields, checks the required ones, calls DynamicThirdPartyPathUpdater.Update, and then
 * PerformOperation dispatches on the operation name. Each operation reads the shared static
 * fields, checks its inputs, and sends progress, warning, error or completion messages tagged with
 * the process id. If the daemon cannot be reached, SendMessage writes the failure to the Windows
 * Application event log, so the process never throws out to its caller.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using Selmevex.Core.Framework.RemotingSupport;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Factory;
using System.IO;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using System.Security.Authentication.ExtendedProtection.Configuration;
using System.Text;

namespace CorePDFServiceHelper
{
    public class Program
    {
        /// <summary>
        /// These values must match the -op argument exactly, because the switch in PerformOperation
        /// compares strings case-sensitively; for example "Assemble" matches no case and nothing
        /// runs.
        /// </summary>
        const string AssembleOperation = "assemble";
        const string DisAssembleOperation = "disassemble";
        const string GetCommentsOperation = "getcomments";
        const string GetFieldsOperation = "getfields";

        // The URL where the server is listening
        const string MessagingUrl = "ipc://SelmevexCoreDaemon/ProcessMessage.rem";

        /// <summary>
        /// Guid.Empty means that no -id was given, and Main rejects it; every message sent to the
        /// daemon carries this id so the daemon can match it to the process it started.
        /// </summary>
        private static Guid processId = Guid.Empty;

        /// <summary>
        /// Main fills these static fields and the operation methods read them, so they act as the
        /// only input channel; GetComments and GetFields may overwrite csvLocation with a default
        /// path.
        /// </summary>
        private static string operationName = string.Empty;
        private static string pdfFile = string.Empty;
        private static string folderLocation = string.Empty;
        private static bool deleteAttachments = false;
        private static string attachments = string.Empty;
        private static string csvLocation = string.Empty;
        private static string metaData = string.Empty;

        /// <summary>
        /// Each flag consumes the next argument through args[++i]; flags that are not recognised
        /// are skipped, and a flag given twice keeps its last value.
        /// </summary>
        public static void Main(string[] args)
        {
            int i = 0;
            // If a flag is the last argument, args[++i] throws IndexOutOfRangeException; a bad -id
            // throws FormatException from the Guid constructor, and -delete accepts only values
            // that bool.Parse reads as true or false.
            try
            {
                for (i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "-id":
                            processId = new Guid(args[++i]);
                            break;
                        case "-op":
                            operationName = args[++i];
                            break;
                        case "-file":
                            pdfFile = args[++i];
                            break;
                        case "-delete":
                            deleteAttachments = bool.Parse(args[++i]);
                            break;
                        case "-folder":
                            folderLocation = args[++i];
                            break;
                        case "-attachments":
                            attachments = args[++i];
                            break;
                        case "-csv":
                            csvLocation = args[++i];
                            break;
                        case "-metadata":
                            metaData = args[++i];
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // This message carries whatever processId was parsed before the failure, which may
                // still be Guid.Empty; execution then continues to the validation below instead of
                // stopping here.
                SendMessage(ProcessStatusMessage.ErrorTopic, "An error occurred when parsing the arguments. " + ex.Message);
            }
            // Only the operation, the file and the id are required here; whether the other flags
            // are needed is checked inside each operation.
            if (string.IsNullOrEmpty(operationName) || string.IsNullOrEmpty(pdfFile) || processId == Guid.Empty)
            {
                SendMessage(ProcessStatusMessage.ErrorTopic, "Invalid input arguments.");
                return;
            }
            DynamicThirdPartyPathUpdater t = new DynamicThirdPartyPathUpdater();
            t.Update();
            PerformOperation();
        }

        private static void PerformOperation()
        {
            // An unrecognised operation name falls through to default, so no completion or error
            // message is sent for it.
            switch (operationName)
            {
                case DisAssembleOperation:
                    DisAssemblePdf();
                    break;
                case AssembleOperation:
                    AssemblePdf();
                    break;
                case GetCommentsOperation:
                    GetComments();
                    break;
                case GetFieldsOperation:
                    GetFields();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Validation failures are reported with ErrorTopic, while failures from the PDF library or
        /// exceptions are reported with FatalErrorTopic.
        /// </summary>
        private static void DisAssemblePdf()
        {
            try
            {
                if (!File.Exists(pdfFile))
                {
                    SendMessage(ProcessStatusMessage.ErrorTopic, "PDF file does not exist.");
                    return;
                }
                // Attachments are saved only when a folder is given; -delete can still run without
                // one, which removes the attachments without saving them.
                if (!string.IsNullOrEmpty(folderLocation))
                {
                    if (!Directory.Exists(folderLocation))
                    {
                        SendMessage(ProcessStatusMessage.ErrorTopic, "Folder where PDF attachments needs to be saved does not exist.");
                        return;
                    }
                    SendMessage(ProcessStatusMessage.ProgressTopic, "Downloading attachments.");
                    IOutputArgs downloadResult = CPdfLibrary.SaveFileAttachmentsToFolder(pdfFile, folderLocation);
                    if (!downloadResult.Success)
                    {
                        SendMessage(ProcessStatusMessage.FatalErrorTopic, "An error occcurred when saving PDF attachments : " + downloadResult.ErrorMessage);
                        return;
                    }
                }
                // Deleting comes after saving on purpose: if the save fails, the method returns
                // first, so attachments are never removed without a copy.
                if (deleteAttachments)
                {
                    SendMessage(ProcessStatusMessage.ProgressTopic, "Deleting attachments.");
                    IOutputArgs deleteResult = CPdfLibrary.DeleteFileAttachments(pdfFile);
                    if (!deleteResult.Success)
                    {
                        SendMessage(ProcessStatusMessage.FatalErrorTopic, "An error occurred when deleting PDF attachments : " + deleteResult.ErrorMessage);
                        return;
                    }
                }
                SendMessage(ProcessStatusMessage.CompleteTopic, "Success");
            }
            catch (Exception ex)
            {
                SendMessage(ProcessStatusMessage.FatalErrorTopic, "An exception occcurred when disassembling PDF : " + ex.Message);
            }
        }

        private static void AssemblePdf()
        {
            try
            {
                if (!File.Exists(pdfFile))
                {
                    SendMessage(ProcessStatusMessage.ErrorTopic, "PDF file does not exist.");
                    return;
                }
                if (string.IsNullOrEmpty(attachments))
                {
                    SendMessage(ProcessStatusMessage.ErrorTopic, "PDF attachments needs to be specified.");
                    return;
                }
                SendMessage(ProcessStatusMessage.ProgressTopic, "Adding attachments.");
                // Only the whole string is trimmed, so entries keep their own spaces; for example
                // "a.txt; b.txt" gives "a.txt" and " b.txt", and ";;" pairs produce no empty
                // entries.
                string[] files = attachments.Trim().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                StringBuilder sb = new StringBuilder();
                // Problems are collected rather than stopping the loop, so every valid file is
                // still attached and one FatalError message lists all the failures at the end.
                foreach (string file in files)
                {
                    if (!File.Exists(file))
                    {
                        sb.AppendLine("File does not exist: " + file);
                        continue;
                    }
                    // The name of the attachment inside the PDF is the bare file name; for example
                    // C:\in\spec.txt is attached as spec.txt.
                    IOutputArgs attachResult = CPdfLibrary.ReplaceFileAttachment(pdfFile, file, Path.GetFileName(file));
                    if (!attachResult.Success)
                    {
                        sb.AppendLine("An error occcurred when adding PDF attachment : " + file);
                        sb.AppendLine("Error message : " + attachResult.ErrorMessage);
                    }
                }
                if (sb.Length > 0)
                {
                    SendMessage(ProcessStatusMessage.FatalErrorTopic, "An error occcurred when assembling PDF : " + sb);
                }
                else
                {
                    SendMessage(ProcessStatusMessage.CompleteTopic, "Success");
                }
            }
            catch (Exception ex)
            {
                SendMessage(ProcessStatusMessage.FatalErrorTopic, "An exception occcurred when assembling PDF : " + ex.Message);
            }
        }

        private static void GetComments()
        {
            try
            {
                if (!File.Exists(pdfFile))
                {
                    SendMessage(ProcessStatusMessage.ErrorTopic, "PDF file does not exist.");
                    return;
                }
                SendMessage(ProcessStatusMessage.ProgressTopic, "Getting comments.");
                // With no -csv, the output goes beside the PDF; for example C:\docs\plan.pdf
                // becomes C:\docs\plan.csv.
                if (string.IsNullOrEmpty(csvLocation))
                {
                    csvLocation = Path.ChangeExtension(pdfFile, ".csv");
                }
                // The directory of the CSV path is passed to the library as its output folder, so
                // it follows the default path set above.
                string outputDir = Path.GetDirectoryName(csvLocation);
                IOutputArgs result;
                IPdfCommentCollection comments;
                result = CPdfLibrary.GetComments(pdfFile, outputDir, out comments);
                if (!result.Success)
                {
                    SendMessage(ProcessStatusMessage.FatalErrorTopic, "An error occcurred when getting PDF comments : " + result.ErrorMessage);
                    return;
                }
                // When there are no comments, only a warning is sent, no CSV is created, and no
                // CompleteTopic message follows.
                if(comments.Count == 0)
                {
                    SendMessage(ProcessStatusMessage.WarningTopic, "No comments exist in the PDF file.");
                    return;
                }
                // The false argument overwrites any existing file, and Encoding.UTF8 makes
                // StreamWriter write a byte order mark at the start.
                using (TextWriter writer = new StreamWriter(csvLocation, false, Encoding.UTF8))
                {
                    var header = @"File Name,Name,Type,Page,Modification Date,Comment";
                    // The Metadata column appears only when -metadata is given, and then the same
                    // value is added to every row so that rows and header stay aligned.
                    if (!string.IsNullOrEmpty(metaData))
                    {
                        header = header + ",Metadata";
                    }
                    writer.WriteLine(header);
                    string fileName = Path.GetFileName(pdfFile);
                    foreach (var p in comments.GetComments())
                    {
                        // Content stays quoted with its quotes doubled; every other value, including
                        // the metadata, goes through CsvLite.Escape so that commas, quotes and
                        // newlines keep the columns aligned.
                        var line = string.Format("{0},{1},{2},{3},{4},\"{5}\"", CsvLite.Escape(fileName), CsvLite.Escape(p.Author), CsvLite.Escape(p.Type), p.PageNumber, CsvLite.Escape(Convert.ToString(p.Date)), p.Content?.Replace("\"", "\"\""));
                        if (!string.IsNullOrEmpty(metaData))
                        {
                            line = line + "," + CsvLite.Escape(metaData);
                        }
                        writer.WriteLine(line);
                    }
                }
                SendMessage(ProcessStatusMessage.CompleteTopic, "Success");
            }
            catch (Exception ex)
            {
                SendMessage(ProcessStatusMessage.FatalErrorTopic, "An exception occcurred when getting PDF comments : " + ex.Message);
            }
        }

        private static void GetFields()
        {
            try
            {
                if (!File.Exists(pdfFile))
                {
                    SendMessage(ProcessStatusMessage.ErrorTopic, "PDF file does not exist.");
                    return;
                }
                SendMessage(ProcessStatusMessage.ProgressTopic, "Getting fields.");
                // Fields are returned in a dictionary keyed by field name, so each name appears
                // once in the CSV.
                PdfFormFieldExtractor extractor = new PdfFormFieldExtractor();
                var fields = extractor.Extract(pdfFile);
                // The count is checked before the default CSV path is chosen, so an empty form
                // leaves csvLocation unchanged and writes no file.
                if (fields.Count == 0)
                {
                    SendMessage(ProcessStatusMessage.WarningTopic, "No fields exist in the PDF file.");
                    return;
                }
                if (string.IsNullOrEmpty(csvLocation))
                {
                    csvLocation = Path.ChangeExtension(pdfFile, ".csv");
                }
                using (TextWriter writer = new StreamWriter(csvLocation, false, Encoding.UTF8))
                {
                    writer.WriteLine("Name,Value");
                    // Rows are sorted by field name so the output order is stable. Both columns go
                    // through CsvLite.Escape.
                    foreach (var f in fields.OrderBy(p => p.Key))
                    {
                        var line = CsvLite.Escape(f.Key) + "," + CsvLite.Escape(f.Value);
                        writer.WriteLine(line);
                    }
                }
                SendMessage(ProcessStatusMessage.CompleteTopic, "Success");
            }
            catch (Exception ex)
            {
                SendMessage(ProcessStatusMessage.FatalErrorTopic, "An exception occcurred when getting PDF fields : " + ex.Message);
            }
        }

        /// <summary>
        /// A new remoting proxy is made on each call; Activator.GetObject does not connect, so an
        /// unreachable daemon shows up as an exception from RunMessage.
        /// </summary>
        private static void SendMessage(ProcessStatusMessage topic, string message)
        {
            try
            {            
                IRemoteMessage oMessage = (IRemoteMessage)Activator.GetObject(typeof(IRemoteMessage), MessagingUrl);
                oMessage.RunMessage(processId, topic, message);
            }
            catch (Exception exc)
            {
                LogToEventLog(String.Format(CultureInfo.CurrentCulture, "Problem communicating in CorePDFServiceHelper: {0}", exc), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Writes to the Application log on the local machine with event id 100 under its own
        /// source.
        /// </summary>
        private static void LogToEventLog(string message, EventLogEntryType entryType)
        {
            try
            {
                // Only create the event log source if it doesn't exist
                // It may fail if there is no local admin account. 
                // If it fails, it will use the general Application event log - not as nice
                if (!EventLog.SourceExists("Selmevex Core Log", "."))
                {
                    EventLog.CreateEventSource(new EventSourceCreationData("Selmevex Core Log", "Application") { MachineName = "." });
                }
                EventLog log = new EventLog("Application", ".", "Selmevex Core Log");
                log.WriteEntry(message, entryType, 100);
            }
            catch (Exception)
            {
                // Eat it...
            }
        }

    }
}
