/*
 * Generates PDFs by running a stored recipe whose export step is rewritten for the request.
 * GeneratePdf gives the shared PublishingHelpers.ProcessService a callback that edits the recipe
 * XML. The callback finds the first PDF export that is not a misc output and points its output at
 * the requested path. It then rewrites the template settings, which are kept as an XML string
 * inside one option. Attachment and embedded file lists are written as entries, each followed by
 * "|?|".
 */
using ControllerCommon = CoreServiceAPI.Controllers.ControllerCommon;
using PublishingException = CoreServiceAPI.Controllers.PublishingControllerException;

using AppPreferencesSingleton = Selmevex.Core.Framework.Preferences.CoreApplicationSettingsPersistenceSettingSingleton;

using FormatId = Selmevex.Core.Framework.Formats.FormatId;

using FormatIds = Selmevex.Core.Framework.Utility.FormatIds;

using CoreFileUtility = Selmevex.Core.Framework.Utility.CoreFileUtility;


using ServiceInputParameters = Selmevex.Core.Framework.WebService.ServiceInputParameters;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using System.Xml.Linq;

namespace CoreServiceAPI.Controllers
{
	public class PdfController : ApiController
	{
		/// <summary>
		/// Marker entry in the embedded files list; its position is kept when the list is rebuilt.
		/// </summary>
		private const string PDFTEMPLATEPLACEHOLDER = "PDF Template Placeholder";

		// POST api/Pdf
		[HttpPost]
		public HttpResponseMessage GeneratePdf(ServiceInputParameters pdfServiceParameters)
		{
			return PublishingHelpers.ProcessService(rootNode => ModifyPdfExportCommand(rootNode, pdfServiceParameters),
													Request, Url, pdfServiceParameters.RecipeId, pdfServiceParameters.CadFileLocation,
													pdfServiceParameters.DataConnectorFiles, pdfServiceParameters.FormatOptions,
													pdfServiceParameters.MiscOutputFileInfos, pdfServiceParameters.RunId,
													pdfServiceParameters.RunMetaData, pdfServiceParameters.RunPriority);
		}

		/// <summary>
		/// Modifies the pdf export command such that the Output Name, Pdf Template, Pdf Attachments and
		/// embedded files correspond to the Web Service Inputs
		/// </summary>
		private static void ModifyPdfExportCommand(XContainer rootNode, ServiceInputParameters serviceInputParameters)
		{
			try
			{
				// Keeps only CoreCommand elements whose CommandName child is exactly ExportCmd;
				// elements without that child are skipped.
				var rawExportCommandsNode = rootNode.Descendants("CoreCommand")
													.Where(e =>
													{
														var element = e.Element("CommandName");
														return element != null && element.Value == "ExportCmd";
													}).ToList();

				// Flattens to the CommandArgsList children of those commands, each handled as one
				// export's arguments.
				var allExportCommands = (from childCommand in rawExportCommandsNode
										 select childCommand.Elements("CommandArgsList").ToList() into commandArgsList
										 from argsList in commandArgsList
										 select argsList).ToList();

				if (!allExportCommands.Any())
				{
					throw new PublishingException(ControllerCommon.GetErrorMessage("Recipe template should contain one export (PDF) action"
																, EMessagingFailureCode.InvalidRecipe));
				}

				var cadFileLocation = serviceInputParameters.CadFileLocation;
				var pdfOutputFileLocation = serviceInputParameters.PdfFileLocation;
				// With no PDF path given, the output sits beside the CAD file: C:\in\part.prt
				// gives C:\in\part.pdf.
				pdfOutputFileLocation = string.IsNullOrEmpty(pdfOutputFileLocation)
											? Path.Combine(Path.GetDirectoryName(cadFileLocation), Path.GetFileNameWithoutExtension(cadFileLocation) + ".pdf")
											: pdfOutputFileLocation;

				var noPdfFormat = false;

				foreach (var exportCommand in allExportCommands)
				{
					var element = exportCommand.Element("SpecifiedFormatId");

					var id = element.Value;

					var exportCmdFormatId = new FormatId(id);

					// Non-PDF exports are left untouched, and misc-output PDF exports are skipped.
					if (exportCmdFormatId == FormatIds.PdfFileFormat)
					{
						// Check whether this command is for misc report
						if (PublishingHelpers.IsMiscOutput(serviceInputParameters.MiscOutputFileInfos,
															exportCommand.Element("ID").Value))
						{
							// no need to do anything
							continue;
						}

						// If this stays false, the recipe is rejected below.
						noPdfFormat = true;

						//replace the pdf output name
						exportCommand.Element("ID").SetValue(pdfOutputFileLocation);

						var options = exportCommand.Elements("Options").Elements("Option");

						foreach (var option in options)
						{
							// Only the option with this key is edited. Its value is itself an XML
							// document, which is parsed, changed and written back.
							if (option.Attribute("Key").Value != "Selmevex.Core.CadAdapter.Export.Pdf.TemplateSettings")
							{
								continue;
							}

							var value = XDocument.Parse(option.Value);
							var root = value.Root;

							if (root != null)
							{
								var pdfTemplateLocation = serviceInputParameters.PdfTemplateLocation;
								var didChange = false;

								if (!string.IsNullOrEmpty(pdfTemplateLocation))
								{
									root.Element("TemplateFile").SetValue(pdfTemplateLocation);
									didChange = true;
								}

								// Each input list is applied only when it is non-empty, so an
								// empty list keeps what the recipe already has.
								if (serviceInputParameters.Attachments.Count > 0)
								{
									root.Element("Bindings").Attribute("AttachedFiles").SetValue(GetAttachmentsInfo(serviceInputParameters.Attachments));
									didChange = true;
								}

								if (serviceInputParameters.PdfFilesToEmbed.Count > 0)
								{
									var embeddedFilesSubstr = root.Element("Bindings").Attribute("EmbeddedFiles").Value;

									// get the index of the 3d embedded file substring
									var threeDIndex = -1;
									if (!string.IsNullOrEmpty(embeddedFilesSubstr))
									{
										// Finds the placeholder's position among the non-empty
										// entries: "a.pdf|?|PDF Template Placeholder|?|" gives 1.
										// It stays -1 if the placeholder is absent or the value is
										// empty.
										var substrs = embeddedFilesSubstr.Split(new[] { "|?|" }, StringSplitOptions.RemoveEmptyEntries);

										for (var i = 0; i < substrs.Length; i++)
										{
											if (substrs[i] == PDFTEMPLATEPLACEHOLDER)
											{
												threeDIndex = i;
												break;
											}
										}
									}

									root.Element("Bindings").Attribute("EmbeddedFiles").SetValue(GetEmbeddedFilesInfo(serviceInputParameters.PdfFilesToEmbed,
																													   threeDIndex));
									didChange = true;
								}

								if (didChange)
								{
									// Written back without formatting, and only when something
									// changed, so an untouched option keeps its exact text.
									option.SetValue(value.ToString(SaveOptions.DisableFormatting));
								}
							}
						}
						// Only the first non-misc PDF export is rewritten; later ones keep their
						// recipe settings.
						break;
					}
				}
				if (!noPdfFormat)
				{
					throw new PublishingException(ControllerCommon.GetErrorMessage("Recipe template should contain PDF export action"
																, EMessagingFailureCode.InvalidRecipe));
				}
			}
			catch (PublishingException e)
			{
				// Validation errors keep their own message and code; any other exception below is
				// wrapped with the TransformMappingRefFindFailed code.
				ControllerCommon.ThrowException(e.Message);
			}
			catch (Exception e)
			{
				ControllerCommon.ThrowException(ControllerCommon.GetErrorMessage("An error occurred when modifying the PDF export command in the recipe : " + e.Message
					, EMessagingFailureCode.TransformMappingRefFindFailed));
			}
		}

		private static string GetAttachmentsInfo(IEnumerable<string> attachments)
		{
			var attachmentInfo = new StringBuilder();

			foreach (var attachment in attachments)
			{
				// ["x", "y"] gives "x|?|y|?|", and an empty list gives an empty string.
				attachmentInfo.AppendFormat(CultureInfo.CurrentCulture, "{0}|?|", attachment);
			}

			return attachmentInfo.ToString();
		}

		private static string GetEmbeddedFilesInfo(IEnumerable<string> embeddedFiles, int threeDIndex)
		{
			var embeddedFilesInfo = new StringBuilder();

			// -1 means the old list had no placeholder, so it goes first.
			if (threeDIndex == -1)
			{
				embeddedFilesInfo.AppendFormat(CultureInfo.CurrentCulture, "{0}|?|", PDFTEMPLATEPLACEHOLDER);
			}

			var filesToEmbed = embeddedFiles.ToList();
			for (var i = 0; i < filesToEmbed.Count; i++)
			{
				// The placeholder goes before the file at its old index, and non-PDF files are
				// dropped. For example, [a.pdf, b.txt, c.PDF] with index 1 gives "a.pdf|?|PDF
				// Template Placeholder|?|c.PDF|?|".
				if (i == threeDIndex)
				{
					embeddedFilesInfo.AppendFormat(CultureInfo.CurrentCulture,"{0}|?|", PDFTEMPLATEPLACEHOLDER);
				}

				var file = filesToEmbed[i];
				if (file.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
				{
					embeddedFilesInfo.AppendFormat(CultureInfo.CurrentCulture, "{0}|?|", file);
				}
			}

			// If the old index is past the end of the new list, the placeholder goes last, so it
			// is kept.
			if (threeDIndex >= filesToEmbed.Count)
			{
				embeddedFilesInfo.AppendFormat(CultureInfo.CurrentCulture, "{0}|?|", PDFTEMPLATEPLACEHOLDER);
			}

			return embeddedFilesInfo.ToString();
		}
	}
}
