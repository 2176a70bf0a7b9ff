/*
 * Turns a stored recipe template into a started automation run. ProcessService loads the template
 * XML by id and edits one XDocument in place: the import path, the export commands (through a
 * caller-supplied action), data connector file paths, format options and extra outputs. It then
 * saves the edited XML as a new temporary recipe, creates a run that points at that copy and
 * starts a worker process for it. The other public members list, look up, save and delete recipes
 * through the automation service or the recipe iterator. Errors go to
 * ControllerCommon.ThrowException, usually as a message built by GetErrorMessage with an
 * EMessagingFailureCode attached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Xml.Linq;
using System.Xml.Serialization;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Component.Automation.Implementation.Formats;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Toolkits;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.WebService;
using Selmevex.Core.Server.Automation;
using System.Web.Http.Routing;

namespace CoreServiceAPI.Controllers
{
    /// <summary>
    /// Holds no fields of its own. Each method takes the database connection string as an argument,
    /// though the recipe listing, lookup and deletion methods also assign it to ConnectionManager
    /// before they use the database connector.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
      Justification = "Reviewed.")]
    public static class PublishingHelpers
    {
        /// <summary>
        /// Modifies the import action in the recipe with the specified cad file
        /// </summary>
        /// <param name="rootNode">XML recipe root node</param>
        /// <param name="cadFileLocation">file to which to change the import to</param>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
          Justification = "Reviewed.")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
          Justification = "Reviewed.")]
        private static void ModifyImportCommand(XContainer rootNode, string cadFileLocation)
        {
            {
                // Every failure lands in one of the two catches, including a missing ID element
                // under the import arguments. Messages already built for the client pass through
                // unchanged; anything else is prefixed and tagged ProcessInputFailure.
                try
                {
                    // Collects the CommandArgsList children of every CoreCommand whose CommandName
                    // is ImportCmd. Commands with no CommandName element are skipped rather than
                    // causing a failure.
                    var list =
                        rootNode
                        .Descendants("CoreCommand")
                        .Where(e =>
                        {
                            var element = e.Element("CommandName");
                            return element != null && element.Value == "ImportCmd";
                        })
                        .ToList()
                        .Elements("CommandArgsList")
                        .ToList();

                    // A count other than one is rejected: no import command, two import commands,
                    // or one import command with two argument lists.
                    if (list.Count != 1)
                        throw new PublishingControllerException(
                          ControllerCommon.GetErrorMessage(
                            "Recipe template should contain one import action",
                            EMessagingFailureCode.ModifyRecipeFailure));

                    var firstElem = list.First();

                    // The ID element of the import arguments holds the CAD path, and its whole
                    // value is replaced, e.g. by 'C:\in\part.step'.
                    firstElem.Element("ID").SetValue(cadFileLocation);
                }
                catch (PublishingControllerException e)
                {
                    ControllerCommon.ThrowException(e.Message);
                }
                catch (Exception e)
                {
                    ControllerCommon.ThrowException(
                      ControllerCommon.GetErrorMessage(
                        "An error occurred when modifying the import command " +
                        "in the recipe : " + e.Message,
                        EMessagingFailureCode.ProcessInputFailure));
                }
            }
        }

        /// <summary>
        /// Modify format options in the "export" and "import" tasks based on values sent by the client
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
          Justification = "Reviewed.")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
          Justification = "Reviewed.")]
        private static void ModifyFormatOptions(XContainer rootNode, IEnumerable<FormatOption> formatOptions)
        {
            // The option pool is built before any client option is looked at. So a recipe with no
            // import command or no export command fails through First() even when formatOptions is
            // empty.
            try
            {
                // Uses only the first import command's argument list and the Option elements under
                // its Options node.
                var optionList = rootNode.Descendants("CoreCommand")
                                        .Where(e =>
                                        {
                                            var element = e.Element("CommandName");
                                            return element != null && element.Value == "ImportCmd";
                                        })
                                        .ToList()
                                        .Elements("CommandArgsList").First()
                                        .Element("Options")
                                        .Elements("Option").ToList();

                var exportOptionList = rootNode.Descendants("CoreCommand")
                                        .Where(e =>
                                        {
                                            var element = e.Element("CommandName");
                                            return element != null && element.Value == "ExportCmd";
                                        })
                                        .ToList();

                // Export options are appended after the import options, and the search below stops
                // at the first match. So a key present in both lists updates only the import copy.
                optionList.AddRange(exportOptionList.Elements("CommandArgsList").First()
                                        .Elements("Options")
                                        .Elements("Option"));


                foreach (var option in formatOptions)
                {
                    // The key is lowercased only for the error message; the match below ignores
                    // case anyway, so 'Resolution' and 'resolution' find the same recipe option.
                    var key = option.OptionKey.ToLower(CultureInfo.CurrentCulture);
                    var value = option.OptionValue;
                    var isOptionKeyFound = false;

                    foreach (var keyValueElement in optionList)
                    {
                        if (string.Compare(keyValueElement.Attribute("Key").Value,
                              key, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // SetValue replaces the option element's content with the client value
                            // and leaves its Key attribute as it was.
                            keyValueElement.SetValue(value);
                            isOptionKeyFound = true;
                            break;
                        }
                    }

                    // Every client option must exist in the recipe. The first unknown key stops
                    // processing, and options applied before it stay changed in the in-memory
                    // document.
                    if (!isOptionKeyFound)
                    {
                        throw new PublishingControllerException(
                          ControllerCommon.GetErrorMessage("Format option " + key +
                          " could not be found in the recipe",
                          EMessagingFailureCode.FormatOptionNotFound));
                    }
                }
            }
            catch (PublishingControllerException e)
            {
                ControllerCommon.ThrowException(e.Message);
            }
            catch (Exception e)
            {
                ControllerCommon.ThrowException(
                  ControllerCommon.GetErrorMessage(
                    "An error occurred when modifying the format option " +
                      "in the recipe : " + e.Message,
                    EMessagingFailureCode.ProcessInputFailure));
            }
        }

        /// <summary>
        /// Modifies the connector locations in the recipe with the specified location
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
          Justification = "Reviewed.")]
        private static void ModifyConnectorLocations(XContainer rootNode, List<string> dataConnectorFiles)
        {
            {
                try
                {
                    // An empty connector list leaves the recipe untouched and never searches for
                    // AddAttributes commands.
                    if (dataConnectorFiles.Count > 0)
                    {
                        var addAttributesCommands =
                          rootNode.Descendants("CoreCommand")
                            .Where(
                              e =>
                              {
                                  var element = e.Element("CommandName");
                                  return element != null && element.Value == "AddAttributesCmd";
                              }).ToList();

                        foreach (var connectorFilePath in dataConnectorFiles)
                        {
                            // The extension chooses which Filename option key to look for. For
                            // example, 'C:\data\parts.XLSX' gives '.xlsx' and the Excel key. Any
                            // extension other than .xls, .xlsx or .csv falls back to the external
                            // XML connector key.
                            var connectorExtension = Path.GetExtension(connectorFilePath).ToLower();
                            var excelConnector = connectorExtension == ".xls" ||
                                                 connectorExtension == ".xlsx";

                            var csvConnector = connectorExtension == ".csv";
                            var keyNameFilename =
                              "Selmevex.Core.AttributeDataConnectors.ExternalXmlDataConnector.Filename";

                            if (excelConnector)
                            {
                                keyNameFilename =
                                  "Selmevex.Core.AttributeDataConnectors.ExcelDataConnector.Filename";
                            }
                            else if (csvConnector)
                            {
                                keyNameFilename =
                                  "Selmevex.Core.AttributeDataConnectors.CsvDataConnector.Filename";
                            }

                            // Rebuilt for each connector file, while the list of AddAttributes
                            // commands is gathered only once above.
                            var commandArgs =
                              addAttributesCommands.Elements("CommandArgsList").ToList();

                            var found = false;
                            // Matching uses the file name alone, so the recipe's stored path and
                            // the client path may sit in different folders.
                            var fileName = Path.GetFileName(connectorFilePath);

                            foreach (var commandArgList in commandArgs)
                            {
                                var keyValueElements =
                                  commandArgList.Element("Options")
                                    .Elements("Option").ToList();

                                foreach (var element in keyValueElements)
                                {
                                    if (element.Attribute("Key").Value == keyNameFilename
                                        && Path.GetFileName(element.Value).ToLower() == fileName.ToLower())
                                    {
                                        element.SetValue(connectorFilePath);
                                        found = true;
                                        // Only the inner loop ends here and the outer loop carries
                                        // on. So every AddAttributes argument list that holds a
                                        // matching option is updated, not just the first one.
                                        break;
                                    }
                                }
                            }

                            // Each connector file must match at least one option. The first file
                            // with no match ends the method with DataConnectorNotFound.
                            if (!found)
                            {
                                throw new PublishingControllerException(
                                  ControllerCommon.GetErrorMessage(
                                    "Recipe template does not contain the add attributes command "
                                    + "with the specified data connector filename  " + fileName,
                                    EMessagingFailureCode.DataConnectorNotFound));
                            }
                        }
                    }
                }
                catch (PublishingControllerException e)
                {
                    ControllerCommon.ThrowException(e.Message);
                }
                catch (Exception e)
                {
                    ControllerCommon.ThrowException(
                      ControllerCommon.GetErrorMessage(
                        "An error occurred when modifying the connector file information " +
                        "in the recipe: " + e.Message,
                        EMessagingFailureCode.EditRecipeFailure));
                }
            }
        }

        /// <summary>
        /// Modifies the misc outputs such as thumbnail,dxf etc. in all the "export" tasks in the recipe with 
        /// specified output locations
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
          Justification = "Reviewed.")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
          Justification = "Reviewed.")]
        [SuppressMessage("Microsoft.Performance", "CA1808:AvoidCallsThatBoxValueTypes",
          Justification = "Reviewed.")]
        private static void ModifyMiscOutputs(XContainer rootNode,
          IEnumerable<MiscOutputFileInfo> miscOutputFiles)
        {
            // An empty sequence returns before the recipe is searched, so the rule below on
            // export-command count does not apply to it.
            if (!miscOutputFiles.Any())
                return;

            try
            {
                var fileNameArgs =
                  rootNode.Descendants("CoreCommand")
                    .Where(e =>
                    {
                        var element = e.Element("CommandName");
                        return element != null && element.Value == "ExportCmd";
                    })
                    .ToList()
                    .Elements("CommandArgsList")
                    .ToList();

                // At least two export commands are required, and a recipe with a single export
                // command is rejected with ModifyExportFailure.
                if (fileNameArgs.Count <= 1)
                    throw new PublishingControllerException(
                      ControllerCommon.GetErrorMessage(
                        "Recipe template should contain multiple export actions",
                        EMessagingFailureCode.ModifyExportFailure));

                foreach (var miscFile in miscOutputFiles)
                {
                    var isValidExportCommand = false;
                    // Holds only the file name of the client path. The comparison ignores folders
                    // and case, so 'C:\out\thumb.png' matches a recipe ID of 'D:\tmp\THUMB.png',
                    // and that ID then becomes 'C:\out\thumb.png'.
                    var exportFilePath = Path.GetFileName(miscFile.FilePath);

                    foreach (var element in fileNameArgs)
                    {
                        var exportCmdFileNameInRecipe = Path.GetFileName(element.Element("ID").Value);

                        if (string.Compare(exportFilePath, exportCmdFileNameInRecipe,
                                 StringComparison.OrdinalIgnoreCase) != 0) continue;
                        isValidExportCommand = true;

                        //update the filename of export
                        element.Element("ID").SetValue(miscFile.FilePath);

                        // With no format options, only the output path is replaced. When options
                        // are given, each one must be found among this export command's own
                        // options.
                        if (miscFile.FormatOptions == null) continue;
                        // This query is evaluated lazily, so the Option elements are read afresh
                        // on each pass of the loop below.
                        var listOfOptions = element.Elements("Options").Elements("Option");

                        foreach (var option in miscFile.FormatOptions)
                        {
                            var optKey = option.OptionKey.ToLower(CultureInfo.CurrentCulture);
                            var optValue = option.OptionValue;
                            var found = false;

                            foreach (var singleOption in listOfOptions)
                            {
                                var keyAttrib = singleOption.Attribute("Key");
                                if (string.Compare(keyAttrib.Value, optKey,
                                      StringComparison.OrdinalIgnoreCase) != 0) continue;
                                // The PDF template settings option stores an XML document as its
                                // text. This exact-case comparison decides between editing that
                                // inner document and replacing the value outright, so a recipe key
                                // that differs only in case takes the plain replace path.
                                if (keyAttrib.Value == "Selmevex.Core.CadAdapter.Export.Pdf.TemplateSettings")
                                {
                                    // Malformed XML in the stored value throws here and is
                                    // reported through the general catch with
                                    // ModifyMiscOutputsFailure.
                                    var templateSettings = XDocument.Parse(singleOption.Value);
                                    if (templateSettings.Root is XElement templateSettingsRoot)
                                    {
                                        // the format option key will be the pdf template settings key and while modifying the value, we check for the template file node
                                        if (!string.IsNullOrEmpty(optValue))
                                        {
                                            templateSettingsRoot.Element("TemplateFile").SetValue(optValue);
                                            // Only the TemplateFile node changes, so other
                                            // template settings are kept. The inner document is
                                            // written back as unformatted text.
                                            singleOption.SetValue(templateSettings.ToString(SaveOptions.DisableFormatting));
                                        }
                                    }
                                }
                                else
                                {
                                    singleOption.SetValue(optValue);
                                }
                                // An empty value for the template settings key still counts as
                                // found and leaves the stored settings unchanged.
                                found = true;
                                break;
                            }

                            if (!found)
                            {
                                throw new PublishingControllerException(
                                  ControllerCommon.GetErrorMessage("Format option " + optKey +
                                    " could not be found in the recipe",
                                    EMessagingFailureCode.FormatOptionNotFound));
                            }
                        }

                        // Stops at the first export command with a matching file name, so later
                        // exports with the same file name keep their recipe paths.
                        break;
                    }

                    // Each misc output must correspond to an export command already in the
                    // template.
                    if (!isValidExportCommand)
                        throw new PublishingControllerException(
                          ControllerCommon.GetErrorMessage(
                            "Recipe template does not contain specified export action",
                            EMessagingFailureCode.ModifyExportFailure));
                }
            }
            catch (PublishingControllerException e)
            {
                ControllerCommon.ThrowException(e.Message);
            }
            catch (Exception e)
            {
                ControllerCommon.ThrowException(
                  ControllerCommon.GetErrorMessage(
                    "An error occurred when modifying the misc outputs information in the recipe: " +
                      e.Message,
                    EMessagingFailureCode.ModifyMiscOutputsFailure));
            }
        }

        /// <summary>
        /// Saves the specified recipe
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
          Justification = "Reviewed. Suppression is OK here.")]
        private static void SaveRecipe(ref Recipe recipeToSave, string dbConnectionString)
        {
            var result = EMessagingFailureCode.SuccessMessage;

            try
            {
                // The recipe is passed by reference, letting the service update the caller's
                // object. UpdateOrOverwriteRecipe and CreateAndSaveTemporaryRecipe both pass their
                // newly built Recipe here.
                result = ControllerCommon.GetAutomationService(dbConnectionString).SaveRecipe(ref recipeToSave);
            }
            catch (Exception e)
            {
                ControllerCommon.ThrowException(
                  ControllerCommon.GetErrorMessage("An error occurred when saving the recipe : " +
                  e.Message, EMessagingFailureCode.InvalidInput));
            }

            // Only SaveFileFailure is treated as an error here; any other returned code is
            // accepted.
            if (result == EMessagingFailureCode.SaveFileFailure)
            {
                ControllerCommon.ThrowException(
                  ControllerCommon.GetErrorMessage("Recipe could not be saved", EMessagingFailureCode.SaveFileFailure));
            }
        }


        /// <summary>
        /// Serializes the script document into a Recipe and saves it. A recipeId of Guid.Empty
        /// means a new recipe, and the generated id is written back through the ref parameter; any
        /// other id overwrites the recipe stored under it.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
          Justification = "Reviewed. Suppression is OK here.")]
        public static void UpdateOrOverwriteRecipe(string recipeName, ICadScriptDocument recipeTemplate,
          ref Guid recipeId, string dbConnectionString, bool isTemporaryRecipe)
        {
            var overwrite = recipeId != Guid.Empty;

            if (!overwrite)
            {
                recipeId = Guid.NewGuid();
            }

            var recipe = new Recipe
            {
                Contents = XmlHelpers.GetXmlTextFromSerializableObject((IXmlSerializable)recipeTemplate),
                Id = recipeId,
                IsTemporary = isTemporaryRecipe,
                Name = recipeName
            };

            if (overwrite)
            {
                // Set only when overwriting; a new recipe keeps whatever defaults Recipe has for
                // these two flags.
                recipe.IsPersisted = true;
                recipe.IsDirty = true;
            }


            try
            {
                SaveRecipe(ref recipe, dbConnectionString);
            }
            catch (Exception e)
            {
                // Any exception that escapes SaveRecipe is wrapped again here with SaveFileFailure
                // and this method's own prefix.
                ControllerCommon.ThrowException(
                  ControllerCommon.GetErrorMessage("An error occurred while saving the recipe : "
                  + e.Message, EMessagingFailureCode.SaveFileFailure));
            }
        }

        /// <summary>
        /// Stores the edited XML as a new temporary recipe under a new id, returned through
        /// tempRecipeId, and reuses the template's name. The template record itself is not written.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
          Justification = "Reviewed. Suppression is OK here.")]
        private static void CreateAndSaveTemporaryRecipe(XDocument tempRecipeContents, Recipe recipeTemplate,
          out Guid tempRecipeId, string dbConnectionString)
        {
            tempRecipeId = Guid.NewGuid();

            var recipe = new Recipe
            {
                Contents = "<?xml version=\"1.0\" encoding=\"utf-16\"?> " +
                           tempRecipeContents.ToString(SaveOptions.None),
                Id = tempRecipeId,
                IsTemporary = true,
                Name = recipeTemplate.Name
            };

            try
            {
                SaveRecipe(ref recipe, dbConnectionString);
            }
            catch (Exception e)
            {
                ControllerCommon.ThrowException(
                  ControllerCommon.GetErrorMessage("An error occurred while saving the recipe : "
                  + e.Message, EMessagingFailureCode.SaveFileFailure));
            }
        }


        /// <summary>
        /// Starts the automation run in a worker process
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
          Justification = "Reviewed. Suppression is OK here.")]
        public static void StartAutomationRun(Run run, string dbConnectionString)
        {
            string coreWrapperPath = null;
            try
            {
                // The worker executable sits in a sibling folder of the site root. For example, a
                // MapPath("~/") result of 'C:\sites\api\' gives
                // 'C:\sites\api\..\CadTransformerWebInterface\bin\CoreWrapper.exe', because
                // Path.Combine leaves the '..' as it is. HttpContext.Current is null outside
                // request processing, and that failure is reported below.
                coreWrapperPath = Path.Combine(System.Web.HttpContext.Current.Server.MapPath("~/"), "..", "CadTransformerWebInterface", "bin", "CoreWrapper.exe");
            }
            catch (Exception e)
            {
                ControllerCommon.ThrowException(string.Format(CultureInfo.CurrentCulture,
                  "An error occurred while getting the automation process path {0}", e));
            }

            // Bundles the executable path, the ScriptRunner mode, the run and the connection
            // string into the single argument the automation service takes.
            var wrapperInput = new CoreWrapperArgs
            {
                AutomationProcessPath = coreWrapperPath,
                ProcessToExecute = EProcessToExecute.ScriptRunner,
                RunInformation = run,
                DBConnectionString = dbConnectionString
            };

            try
            {
                ControllerCommon.GetAutomationService(dbConnectionString).StartAutomationProcess(wrapperInput);
            }
            catch (Exception e)
            {
                ControllerCommon.ThrowException(
                  "An error occurred while starting the automation process: " + e.Message + " ");
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
          Justification = "Reviewed. Suppression is OK here.")]
        public static RecipeMetadata[] GetRecipes(string dbConnectionString)
        {
            var recipeIterator = new CoreRecipeFormat();
            // The connection string is stored on ConnectionManager before the database connector
            // is created, and it is not passed to the iterator or connector again.
            ConnectionManager.ConnectionString = dbConnectionString;
            IDataConnector dataConnector = new CoreDatabaseConnector();

            try
            {
                var recipeList = new List<RecipeMetadata>();

                // The callback adds every id and name pair the iterator supplies, and it always
                // returns true.
                recipeIterator.IterateRecipes(dataConnector,
                  (recipeId, recipeName) =>
                  {
                      recipeList.Add(new RecipeMetadata
                      {
                          Name = recipeName,
                          Id = recipeId
                      });

                      return true;
                  });

                return recipeList.ToArray();
            }
            catch (Exception)
            {
                // Any failure in the iteration becomes the same generic InvalidInput message,
                // without the original exception's details.
                throw ControllerCommon.CreateException(ControllerCommon.GetErrorMessage(
               "Could not retrieve the list of recipes.", EMessagingFailureCode.InvalidInput));
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
          Justification = "Reviewed. Suppression is OK here.")]
        public static Guid GetRecipeId(string dbConnectionString, string recipeName)
        {
            var recipeIterator = new CoreRecipeFormat();
            ConnectionManager.ConnectionString = dbConnectionString;

            IDataConnector dataConnector = new CoreDatabaseConnector();

            try
            {
                // Stays Guid.Empty when no recipe name matches, so callers must treat that value
                // as not found.
                var recipeId = Guid.Empty;

                recipeIterator.IterateRecipes(dataConnector,
                  (rId, name) =>
                  {
                      // Names are compared with case-sensitive ordinal equality. The callback
                      // returns false on the first match and true for every other recipe.
                      if (name != recipeName) return true;
                      recipeId = rId;
                      return false;
                  });

                return recipeId;
            }
            catch (Exception)
            {
                throw ControllerCommon.CreateException(ControllerCommon.GetErrorMessage(
                "Could not retrieve the recipe id for recipe '" + recipeName + "'.",
                EMessagingFailureCode.InvalidInput));
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
          Justification = "Reviewed. Suppression is OK here.")]
        public static void DeleteRecipe(string dbConnectionString, Guid recipeId)
        {
            ConnectionManager.ConnectionString = dbConnectionString;
            try
            {
                if (!CoreRecipeFormat.DeleteRecipe(recipeId, false, new CoreDatabaseConnector()))
                {
                    throw ControllerCommon.CreateException(ControllerCommon.GetErrorMessage(
                         $"Could not delete recipe \'{recipeId}\'.",
                         EMessagingFailureCode.InvalidInput));
                }
            }
            catch (Exception)
            {
                throw ControllerCommon.CreateException(ControllerCommon.GetErrorMessage(
                     $"Could not delete recipe \'{recipeId}\' due to exception.",
                     EMessagingFailureCode.InvalidInput));
            }
        }

        /// <summary>
        /// Gets the specified recipe
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
          Justification = "Reviewed. Suppression is OK here.")]
        public static Recipe GetRecipeByName(string recipeName,
            string dbConnectionString
            )
        {
            
            // The service reports its status as a return code and delivers the recipe through an
            // out parameter. Both are checked before the recipe is returned.
            var result = EMessagingFailureCode.SuccessMessage;
            Recipe recipe = null;

            try
            {
                result = ControllerCommon.GetAutomationService(dbConnectionString).
                    GetRecipeByName(recipeName, out recipe);
            }
            catch (Exception e)
            {
                ControllerCommon.ThrowException(
                  ControllerCommon.GetErrorMessage(e.Message, EMessagingFailureCode.InvalidInput));
            }

            if (result != EMessagingFailureCode.SuccessMessage)
            {
                ControllerCommon.ThrowException(ControllerCommon.GetErrorMessage(
                  "An error occurred while retrieving the recipe template", result));
            }

            // A recipe whose Contents is null or empty is reported as RecipeNotFound, the same as
            // a recipe that is missing.
            if (recipe?.Contents == null || recipe.Contents == string.Empty)
            {
                ControllerCommon.ThrowException(
                  ControllerCommon.GetErrorMessage("Could not retrieve the recipe template",
                  EMessagingFailureCode.RecipeNotFound));
            }


            return recipe;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
          Justification = "Reviewed. Suppression is OK here.")]
        private static Recipe GetRecipeById(Guid recipeId,
            string dbConnectionString)
        {
            // Makes the same checks as GetRecipeByName but looks the recipe up by id.
            // ProcessService uses it to load the template it edits.
            var result = EMessagingFailureCode.SuccessMessage;
            Recipe recipe = null;

            try
            {
                result = ControllerCommon.GetAutomationService(dbConnectionString).
                    GetRecipeById(recipeId, out recipe);
            }
            catch (Exception e)
            {
                ControllerCommon.ThrowException(
                  ControllerCommon.GetErrorMessage(e.Message, EMessagingFailureCode.InvalidInput));
            }

            if (result != EMessagingFailureCode.SuccessMessage)
            {
                ControllerCommon.ThrowException(ControllerCommon.GetErrorMessage(
                  "An error occurred while retrieving the recipe template", result));
            }

            if (recipe == null || string.IsNullOrEmpty(recipe.Contents))
            {
                ControllerCommon.ThrowException(
                  ControllerCommon.GetErrorMessage("Could not retrieve the recipe template",
                  EMessagingFailureCode.RecipeNotFound));
            }

            return recipe;
        }

        /// <summary>
        /// Returns true when any misc output shares a file name with the recipe export path,
        /// ignoring folders and case. An empty sequence gives false.
        /// </summary>
        public static bool IsMiscOutput(IEnumerable<MiscOutputFileInfo> miscOutputFiles, string exportFilePathInRecipe)
        {
            var isMiscOutput = false;

            foreach (var o in miscOutputFiles)
            {
                var miscFilename = Path.GetFileName(o.FilePath);
                var exportFilename = Path.GetFileName(exportFilePathInRecipe);

                if (string.Compare(miscFilename, exportFilename, StringComparison.OrdinalIgnoreCase) != 0) continue;
                isMiscOutput = true;
                break;
            }

            return isMiscOutput;
        }

        /// <summary>
        /// Runs the whole edit, save and start sequence for one request and answers with 202
        /// Accepted. The recipe id and CAD path are required; the other lists may be empty. The
        /// template is only read; all changes go into a new temporary recipe that the created run
        /// uses.
        /// </summary>
        public static HttpResponseMessage ProcessService(Action<XElement> modifyExportAction,
          HttpRequestMessage request, UrlHelper url,
          Guid recipeId, string cadFileLocation, List<string> dataConnectorFiles, List<FormatOption> formatOptions,
          List<MiscOutputFileInfo> miscOutputFileInfos, Guid runId, string runMetaData, string runPriority)
        {
            var dbConnectionString = ControllerCommon.GetDbConnectionString();
            if (string.IsNullOrEmpty(dbConnectionString))
            {
                ControllerCommon.ThrowException(
                  ControllerCommon.GetErrorMessage("DB Connection string is empty or null",
                  EMessagingFailureCode.InvalidInput));
            }

            // check license
            ControllerCommon.CheckLicense(dbConnectionString);

            ControllerCommon.InitializeCore();

            // This check comes after the license check and core initialization, so those still run
            // for a request that is then rejected.
            if (recipeId == Guid.Empty || string.IsNullOrEmpty(cadFileLocation))
            {
                ControllerCommon.ThrowException(ControllerCommon.GetErrorMessage(
                "Specified recipe id and(or) CAD file location is empty or null",
                EMessagingFailureCode.InvalidInput));
            }

            // Get Recipe
            var dbRecipe = GetRecipeById(recipeId, dbConnectionString);
            // XDocument.Parse throws on malformed stored XML, and nothing in this method catches
            // that exception.
            var xdoc = XDocument.Parse(dbRecipe.Contents);

            // Every modifier below edits this same root in place, in a fixed order: import path,
            // the caller's export changes, connector paths, format options, then misc outputs.
            // Format options are applied after modifyExportAction, so they act on whatever export
            // commands that action leaves.
            var rootNode = xdoc.Root;
            if (rootNode == null)
            {
                ControllerCommon.ThrowException(ControllerCommon.GetErrorMessage(
                "Error parsing the recipe template",
                EMessagingFailureCode.RecipeNotFound));
            }

            // modify import command
            ModifyImportCommand(rootNode, cadFileLocation);

            // modify export command 
            modifyExportAction(rootNode);

            // modify add attributes command
            ModifyConnectorLocations(rootNode, dataConnectorFiles);

            // modify formatopts
            ModifyFormatOptions(rootNode, formatOptions);

            // modify misc outputs
            ModifyMiscOutputs(rootNode, miscOutputFileInfos);
            
            // save the recipe in the database
            Guid tempRecipeId;

            // Saving must come before creating the run, because the run is created with
            // tempRecipeId rather than recipeId.
            CreateAndSaveTemporaryRecipe(xdoc, dbRecipe, out tempRecipeId, dbConnectionString);

            // create the Run 
            var run = ControllerCommon.CreateAndSaveRun(runId, runMetaData, dbConnectionString,
              tempRecipeId, true, runPriority);

            // start the automation run
            StartAutomationRun(run, dbConnectionString);

            // return the response 
            const HttpStatusCode RETURN_HTTP_STATUS_CODE = HttpStatusCode.Accepted;
            // The run has only been started at this point. The Location header points at the Runs
            // controller with this run's id, the resource RunsController.GetRun returns.
            var response = request.CreateResponse(RETURN_HTTP_STATUS_CODE);
            var link = url.Link("DefaultApi", new { controller = "Runs", id = run.Id });
            // new Uri needs an absolute address, and UrlHelper.Link builds one from the current
            // request.
            response.Headers.Location = new Uri(link);

            return response;
        }
    }
}
