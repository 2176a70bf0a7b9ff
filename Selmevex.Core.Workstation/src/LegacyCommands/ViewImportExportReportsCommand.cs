/*
 * Shows the open CAD document's import and export reports. It builds one HTML page, writes it to
 * the temp folder and opens it with the program that the system associates with .html files. The
 * command is enabled only while a CAD document exists. OnExecute stores any launch error in a
 * field, and OnPostExecute then reports it, so both must run in that order on the same instance.
 * Scripted execution is not supported.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Interfaces;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Workstation.LegacyCommands
{
	public class ViewImportExportReportsCommand : CoreCommand
	{
		/// <summary>
		/// Set by OnExecute when opening the report fails and read by OnPostExecute. A null value
		/// means there is nothing to report.
		/// </summary>
		private string _errorMessage;

		#region CreateCommandArgs Implementation

		public override string CommandName
		{
			get { return "ViewImportExportReports"; }
		}
		#endregion

		public ViewImportExportReportsCommand() : base("View Import Report", "View Import Report")
		{
			// Subscribes to document changes so that CanExecute follows whether a CAD document is
			// present.
			CoreToolkitFactory.Instance.CadDocumentChanged += Handle_CadDocumentChanged;
		}

		private void Handle_CadDocumentChanged(Object sender, EventArgs e)
		{
			EvalCanExecute();
		}

		private void EvalCanExecute()
		{
			CanExecute = CoreToolkitFactory.Instance.GetCadDocument() != null;
		}

		#region ScriptCommand Methods

		public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
		{
			throw new NotSupportedException();
		}

		public override ICommandArgs CreateCommandArgs()
		{
			throw new NotSupportedException();
		}

		#endregion

		#region CoreCommand Implementation

		/// <summary>
		/// Returns without output when there is no document or it has no reports, so an empty page
		/// is never opened.
		/// </summary>
		protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
		{
			var doc = CoreToolkitFactory.Instance.GetCadDocument();
			if (doc == null) return;

			if(!doc.ImportExportReports.Any())
				return;

			#region Create HTML output
			// Builds the page by string concatenation: first a title with today's date in long
			// format, then inline CSS rules for the report classes.
			var txt = "<html><head><title>Selmevex Core Import/Export Report " + DateTime.Now.ToLongDateString() + "</title>";
			txt += "<style>";
			txt += "p.reportDescription";
			txt += "{";
			txt += "font-size: x-large;";
			txt += "border-left-color: #003399;";
			txt += "border-right-color: #003399;";
			txt += "border-top-color: #003399;";
			txt += "border-bottom-color: #003399;";
			txt += "color: lightgray;";
			txt += "background-color: #003399;";
			txt += "}";
			txt += "td.reportSetting";
			txt += "{";
			txt += "font-size: small;";
			txt += "color: black;";
			txt += "background-color: lightyellow;";
			txt += "}";
			txt += "p.reportSettingValue";
			txt += "{";
			txt += "text-align: right";
			txt += "}";

			txt += "</style>";
			txt += "</head><body>";

			// Each report becomes one div holding its escaped description, a two-column table of
			// its settings and its log in a pre block, which keeps the log's line breaks.
			foreach (var report in doc.ImportExportReports)
			{
				txt += "<div class=\"report\">";
				txt += @"<p class=""reportDescription"">" + HtmlText(report.Description) + "</p>";

				txt += "<table>";
				foreach (var setting in report.Settings)
				{
					// Every key and value goes through HtmlText, so characters such as < or & in a
					// setting appear as text and not as markup.
					txt += @"<tr><td class=""reportSetting"">" + HtmlText(setting.Key) + "</td>";
					txt += @"<td class=""reportSetting"">" + HtmlText(setting.Value) + "</td></tr>";
				}
				txt += "</table>";

				txt += @"<pre class=""reportLog"">" + HtmlText(report.Log) + "</pre>";
				txt += "</div>";
				txt += "<br/>";
			}

			// Footer with the document version: a Version of 2.1, for example, gives "Selmevex
			// Core v2.1".
			txt += string.Format("<br/><br/><br/><i>Selmevex Core v{0}</i>", doc.Version);

			txt += "</body></html>";
			#endregion

			// The file name is fixed, so each run overwrites the previous report in the temp
			// folder.
			var tempFile = Path.Combine(Path.GetTempPath(), "SelmevexCoreImportExportReport.html");
			File.WriteAllText(tempFile, txt);

			// Cleared first so that an error from an earlier run is not shown again.
			_errorMessage = null;
			try
			{
				// Process.Start with a file path opens the file through its shell association. A
				// Win32Exception here is taken to mean no viewer is associated with .html.
				Process.Start(tempFile);
			}
			catch (Win32Exception)
			{
				_errorMessage =
					"No viewer is associated with HTML files. Please associate the file extention '.html' with a web browser in order to view the report.";
			}
		}

		/// <summary>
		/// Shows the message stored by OnExecute. After a successful launch the field is null and
		/// nothing is shown.
		/// </summary>
		protected override void OnPostExecute(IUserInputService userInputService)
		{
			if (_errorMessage != null)
				userInputService.ShowErrorMessage(_errorMessage);
		}

		/// <summary>
		/// Converts any value with Convert.ToString, which turns null into empty text, and then
		/// HTML-encodes it.
		/// </summary>
		private static string HtmlText(object value)
		{
			return WebUtility.HtmlEncode(Convert.ToString(value));
		}

		#endregion
	}
}
