/*
 * Argument classes, one per kind of job, that ProcessTool reads to pick the executable and build
 * its command line; each derived class also carries the Run whose stored status the controller
 * updates.
 */
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Toolkits;
using System.Xml.Serialization;

namespace Selmevex.Core.Server.Automation
{
    /// <summary>
    /// The XmlInclude list lets XmlSerializer handle a ProcessInputArgs-typed value holding any of
    /// these derived classes, so a new derived class must be listed here too.
    /// </summary>
    [System.Serializable]
    [XmlInclude(typeof(CoreWrapperArgs))]
    [XmlInclude(typeof(PdfAddWaterMarkArgs))]
    [XmlInclude(typeof(PdfRemoveWaterMarkArgs))]
    [XmlInclude(typeof(DisassemblePdfArgs))]
    [XmlInclude(typeof(AssemblePdfArgs))]
    [XmlInclude(typeof(PdfGetCommentArgs))]
    [XmlInclude(typeof(PdfGetFieldArgs))]
    public class ProcessInputArgs : IToolInputArgs
    {
        /// <summary>
        /// Selects the branch in ProcessTool.StartProcess and GetRun: CoreWrapper expects
        /// CoreWrapperArgs, PdfProcess one of the Pdf classes.
        /// </summary>
        public EProcessToExecute ProcessToExecute { get; set; }
        /// <summary>
        /// Executable that is launched, used as the process file name.
        /// </summary>
        public string AutomationProcessPath { get; set; }
	
    }

    [System.Serializable]
    public class CoreWrapperArgs : ProcessInputArgs
    {
        public Run RunInformation { get; set; }
        public string ServiceUrl { get; set; }
        /// <summary>
        /// Sent to the child as the quoted -dbconn value.
        /// </summary>
        public string DBConnectionString { get; set; }
    }

    [System.Serializable]
    public class PdfAddWaterMarkArgs : ProcessInputArgs
    {
        public string PdfFileLocation { get; set; }
        public Run RunInformation { get; set; }
		public PdfWatermarkTextParams PdfWatermarkTextParams { get; set; }
		public PdfAddWatermarkParams PdfAddWatermarkParams { get; set; }
	}

    [System.Serializable]
    public class PdfRemoveWaterMarkArgs : ProcessInputArgs
    {
        public string PdfFileLocation { get; set; }
        public Run RunInformation { get; set; }
    }


    [System.Serializable]
    public class DisassemblePdfArgs : ProcessInputArgs
    {
        public string PdfFileLocation { get; set; }
        public Run RunInformation { get; set; }

        public string FolderLocation { get; set; }

        /// <summary>
        /// Sent as the -delete flag of the disassemble operation.
        /// </summary>
        public bool DeleteAttachments { get; set; }
    }


    [System.Serializable]
    public class AssemblePdfArgs : ProcessInputArgs
    {
        public string PdfFileLocation { get; set; }
        public Run RunInformation { get; set; }

        /// <summary>
        /// Sent as a single quoted -attachments value.
        /// </summary>
        public string Attachments { get; set; }

    }

    [System.Serializable]
    public class PdfGetCommentArgs : ProcessInputArgs
    {
        public string PdfFileLocation { get; set; }
        public Run RunInformation { get; set; }

        /// <summary>
        /// Output path sent as -csv for the getcomments operation.
        /// </summary>
        public string CsvLocation { get; set; }

    }

    [System.Serializable]
    public class PdfGetFieldArgs : ProcessInputArgs
    {
        public string PdfFileLocation { get; set; }
        public Run RunInformation { get; set; }

        public string CsvLocation { get; set; }

    }

}
