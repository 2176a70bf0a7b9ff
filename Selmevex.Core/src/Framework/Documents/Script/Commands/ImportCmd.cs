/*
 * Reads the files named by the queued Import arguments into the shared CAD document held by
 * CoreToolkitFactory. Each file goes to one of three readers: the CGX reader, the Parasolid XT
 * reader, or a format adapter picked by id or by autodetection. After a read, entities whose ids
 * are above the highest id allocated before that read count as new: they get the action id, finish
 * attribute import and get geometric signatures. Temporary fingerprints in that action's imported
 * views are then turned into real occurrence fingerprints, and the views are optimized. A failed
 * read purges the action's entities. Unless the run aborts, format ids are recorded per action and
 * attribute values are preserved at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;

using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
  public class ImportCmd : CadCommand, IImportCmd
  {
    /// <summary>
    /// Highest entity id allocated before the file now being read. ImportFile sets it, and
    /// GetNewEntities and the public GetNewlyImported* methods read it. Those methods therefore
    /// describe the last file passed to ImportFile. When no document with a product exists, the
    /// field keeps its earlier value, which is -1 at first, so every entity counts as new.
    /// </summary>
    private int beforeImportHighestId = -1;




    /// <summary>
    /// Registers the command under the name "Import" and makes it executable as soon as it is
    /// built.
    /// </summary>
    public ImportCmd()
      : base("Import", "Import", 0, 0)
    {
      CanExecute = true;
    }

    /// <summary>
    /// Only queues the arguments, and always reports success. Nothing is read until ExecuteCommand
    /// walks the collected list.
    /// </summary>
    public override ICommandOutputArgs AppendAction(ICommandArgs action)
    {
      AddCommandArgsToList( action );
      return CoreCommandOutputArgs.SucceededArgs;
    }

    /// <summary>
    /// Imports the argument sets in order, one progress item each. Failures are gathered as
    /// problems on one result; the loop does not stop at the first one. Every element of argsList
    /// must be an IImportExportCmdArgs, because Cast throws InvalidCastException for any other
    /// element.
    /// </summary>
    public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList,
      ProgressTracker progressTracker,
      bool refreshErrorChecking = true )
    {
      ICommandOutputArgs retVal = new CoreCommandOutputArgs { Success = true };

      // Records the format each action asked for; the product is told about it only after the
      // loop. If two argument sets share an action id, the later one wins.
      Dictionary<int, FormatId> actionIdToFormatIdMap = new Dictionary<int, FormatId>();

      ICommandArgs[] allArgs = argsList.ToArray();
      progressTracker.Init( allArgs.Length );

      // Starts true and is ANDed with each file's Abort flag, so the command aborts only when
      // every file reported Abort. Example: flags true, false, true give false. With an empty
      // argument list the loop never runs and the command aborts.
      bool abort = true;
      bool logImportTimings = ApplicationInfo.IsRecipeProfilingEnabled;
      foreach (IImportExportCmdArgs importCmdArgs in allArgs.Cast<IImportExportCmdArgs>())
      {
        // Wall-clock start time. Below it is turned into seconds rounded to two decimals for the
        // report and the verbose log.
        DateTime importStart = DateTime.Now;

        actionIdToFormatIdMap[importCmdArgs.ActionId] = importCmdArgs.SpecifiedFormatId;
        // Clears whatever an earlier run left in this action's report, so the counts appended
        // below describe only this import. If the document or the report is missing, nothing is
        // cleared.
        CoreToolkitFactory.Instance.GetCadDocument()?.GetImportExportReport( importCmdArgs.ActionId )?.ClearLog();
        // Each file gets its own subtracker, so a reader's progress fills only this file's share
        // of the bar.
        ICommandOutputArgs importFileOutput = ImportFile( importCmdArgs, progressTracker.CreateSubtracker(), recipe );
        if (!importFileOutput.Success)
        {
          // Remove ALL new entities for this action ID.
          if (CoreToolkitFactory.Instance.GetCadDocument() != null)
          {
            ICadProduct product = CoreToolkitFactory.Instance.GetCadDocument().GetProduct();
            // Removes every entity of the listed kinds tagged with this action id. The query
            // result is copied into a list before Purge changes the product it was read from. This
            // runs even when the failure came before any read, in which case the list may be
            // empty.
            List<ICadEntity> newEntities = new List<ICadEntity>( product.EntitiesByActionId( importCmdArgs.ActionId,
              EntityType.ANY_PART | EntityType.ANY_ASSEMBLY | EntityType.ANY_ANNOTATION |
              EntityType.GEOMETRIC_INSTANCE | EntityType.TABLE | EntityType.ANY_VIEW | EntityType.GENERIC_FILE ) ) ;
            product.Purge( newEntities, importCmdArgs.ActionId );
          }
          // A later failure overwrites ErrorMessage, so it holds the last failure's text.
          // AddProblem keeps one entry for each failed file.
          retVal.Success = false;
          retVal.ErrorMessage = importFileOutput.ErrorMessage;
          retVal.AddProblem( new CommandArgumentProblems( importCmdArgs.ActionId, CommandName,
            importCmdArgs.Filename, ECommandErrorClassification.LoadError, importFileOutput.ErrorMessage ) );
        }

        // Example: files whose outputs report Abort as true, false, true leave abort false, and
        // post-processing runs.
        abort = abort && importFileOutput.Abort;

        // Marks the file finished whether it succeeded or failed.
        progressTracker.FinishedItem();

        if (CoreToolkitFactory.Instance.GetCadDocument() != null)
        {
          ICadDocument cadDocument = CoreToolkitFactory.Instance.GetCadDocument();
          ICadProduct product = cadDocument.GetProduct();
          ImportExportReport importReport = cadDocument.GetImportExportReport( importCmdArgs.ActionId );
          // Called after every file, whether it succeeded or failed, and before the counts are
          // taken.
          cadDocument.UnshelveTemporaryData();
          // The entity queries below are run only when there is a report to write to or profiling
          // is on.
          if (importReport != null || logImportTimings)
          {
            ICadEntity[] parts = product.EntitiesByActionId(importCmdArgs.ActionId, EntityType.PART).ToArray();
            ICadEntity[] assemblies = product.EntitiesByActionId(importCmdArgs.ActionId, EntityType.ASSEMBLY).ToArray();
            ICadEntity[] annotations = product.EntitiesByActionId(importCmdArgs.ActionId, EntityType.ANNOTATION).ToArray();
            ICadEntity[] supplementalGeometry = product.EntitiesByActionId(importCmdArgs.ActionId, EntityType.SUPPLEMENTAL_GEOMETRY).ToArray();
            ICadEntity[] views = product.EntitiesByActionId(importCmdArgs.ActionId, EntityType.ANY_VIEW).ToArray();
            // Parts and assemblies add their occurrence count; views, supplemental geometry and
            // annotations add their number of child occurrences. Example: two parts with 3
            // occurrences each plus one view with 4 child occurrences give 10.
            int occurrenceCount =
              parts.Concat(assemblies).Sum(o => product.GetOccurrenceCountForEntity(o.Id)) + views.Concat(supplementalGeometry).Concat(annotations).Sum(o => product.GetChildOccurrencesForEntity(o.Id).Count());
            // Pages of every document created by this action, summed using TruePageCount.
            int docPages = cadDocument.Documents
              .Where(d => d.ActionId == importCmdArgs.ActionId)
              .Sum(d => d.TruePageCount);
            // Tables are counted as workspace attributes of type DataTable created by this action,
            // not as entities.
            int tables = StandardDynamicObjectTypes.WorkspaceType.Attributes.Count( a => a.DataType == typeof( DataTable ) && a.HasCreatingActionId( importCmdArgs.ActionId ));
            double importDurationInSeconds = Math.Round( (DateTime.Now - importStart).TotalSeconds, 2 );
            if (importReport != null)
            {
              // Each count line below is written only when it is non-zero. The time line is always
              // written.
              importReport.AddLogLine( "Total import time in seconds:  " + importDurationInSeconds );
              if (parts.Length != 0)
              {
                importReport.AddLogLine("Number of parts:  " + parts.Length);
              }
              if (assemblies.Length != 0)
              {
                importReport.AddLogLine("Number of assemblies:  " + assemblies.Length);
              }
              if (annotations.Length != 0)
              {
                importReport.AddLogLine("Number of annotations:  " + annotations.Length);
              }
              if (supplementalGeometry.Length != 0)
              {
                importReport.AddLogLine("Number of supplemental geometry entities:  " + supplementalGeometry.Length);
              }
              if (views.Length != 0)
              {
                importReport.AddLogLine("Number of views:  " + views.Length);
              }
              if (occurrenceCount > 0)
              {
                importReport.AddLogLine("Number of occurrences:  " + occurrenceCount);
              }
              if (docPages > 0)
              {
                importReport.AddLogLine("Number of document pages:  " + docPages);
              }
              if (tables > 0)
              {
                importReport.AddLogLine("Number of tables:  " + tables);
              }
              // FileCount is taken from the whole document and is not filtered by this action id.
              if (cadDocument.FileCount > 0)
              {
                importReport.AddLogLine("Number of generic files:  " + cadDocument.FileCount);
              }
            }

            if (logImportTimings)
            {
              // Writes every count on one verbose line per file, including the zero counts that
              // the report leaves out.
              Log.Log( LoggingLevel.VERBOSE, "info",
                $"{importCmdArgs.Filename}:  import time={importDurationInSeconds}s, part count={parts.Length}, assembly count={assemblies.Length}, annotation count={annotations.Length}, supplemental geometry count={supplementalGeometry.Length}, view count={views.Length}, occurrence count={occurrenceCount}, document page count={docPages}, table count={tables}, generic file count={cadDocument.FileCount}" );
            }
          }
        }
      }

      // If the document is missing, or every file asked for abort, the command returns before any
      // post-processing. Abort is set in both cases.
      if (CoreToolkitFactory.Instance.GetCadDocument() == null || abort)
      {
        retVal.Abort = true;
        return retVal;
      }

      //
      // At this point, everything has been imported ok, let's now do some post processing on the imported stuff.
      //

      ICadProduct dp = CoreToolkitFactory.Instance.GetCadDocument().GetProduct();

      //
      // Must record the mapping of action IDs to original format IDs before purging data.
      //
      foreach (KeyValuePair<int, FormatId> pair in actionIdToFormatIdMap)
      {
        // One association for each distinct action id seen in the loop.
        dp.AssociateActionIdWithFormatId( pair.Key, pair.Value );
      }

      //
      // Preserve attribute values now that 'original' values have been established.
      //
      dp.PreserveAttributeValues();

      return retVal;
    }

    /// <summary>
    /// Reads one file. It uses the factory's document when that document holds data; otherwise it
    /// lets the reader produce a document through the ref parameter. After a successful read it
    /// runs, in this order: entity mapping, fingerprinting for non-CGX files, rewriting of
    /// temporary view fingerprints, view optimization and GD&amp;T graphics compression.
    /// </summary>
    private ICommandOutputArgs ImportFile(IImportExportCmdArgs importCmdArgs, ProgressTracker progressTracker, IScriptDocument recipe)
    {
      if (CoreToolkitFactory.Instance.GetCadDocument() != null && CoreToolkitFactory.Instance.GetCadDocument().GetProduct() != null)
      {
        // Snapshot taken before anything is read. Every entity with a higher id is treated as
        // coming from this file.
        beforeImportHighestId = CoreToolkitFactory.Instance.GetCadDocument().HighestAllocatedId;
      }

      ICommandOutputArgs retVal = GetFileExtensionAndEnsureFileCanBeOpened( importCmdArgs, out string fileExtension );
      if (!retVal.Success)
      {
        return retVal;
      }

      ICadDocument cadDocument = null;

      // A document that exists but has no data is not reused. cadDocument stays null, and the
      // reader's result replaces the factory's document if the read succeeds.
      bool usingExistingDocument = false;
      if (CoreToolkitFactory.Instance.GetCadDocument() != null && CoreToolkitFactory.Instance.GetCadDocument().HasAnyData)
      {
        cadDocument = CoreToolkitFactory.Instance.GetCadDocument();
        usingExistingDocument = true;
      }

      FormatId specifiedFormatId = importCmdArgs.SpecifiedFormatId;

      // CGX is chosen only when the format id is the CGX id or invalid and the extension is
      // ".cgx". XT follows the same rule with its four extensions. Everything else, including a
      // .cgx file given some other explicit id, goes to the adapter path. Example: no id and
      // "part.X_T" gives ".x_t" and the Parasolid reader.
      if ((specifiedFormatId == FormatIds.CgxFileFormat || specifiedFormatId == FormatId.InvalidId) && fileExtension == ".cgx")
      {
        // The recipe passed here is null, so signatures computed for an old CGX document are never
        // taken from the recipe.
        retVal = ImportCgxFile( importCmdArgs.Filename, ref cadDocument, null, progressTracker );
      }
      else if ((specifiedFormatId == FormatIds.XtFileFormat || specifiedFormatId == FormatId.InvalidId) &&
               (fileExtension == ".xmt_bin" || fileExtension == ".x_b" || fileExtension == ".xmt_txt" || fileExtension == ".x_t"))
      {
        retVal = ImportParasolidFile( importCmdArgs.Filename, ref cadDocument, importCmdArgs, progressTracker );
      }
      else
      {
        retVal = ImportInteropFile( importCmdArgs.Filename, ref cadDocument, importCmdArgs, progressTracker );
      }

      if (!retVal.Success)
      {
        // The half-read document is discarded only when it was not the existing one. Its
        // import/export reports are carried over to an empty document, so the failure logs stay
        // reachable.
        if (!usingExistingDocument && cadDocument != null)
        {
          ICadDocument scrapDocument = new CadDocument();
          foreach (ImportExportReport report in cadDocument.ImportExportReports)
          {
            scrapDocument.AddImportExportReport( report );
          }
          CoreToolkitFactory.Instance.SetCadDocument( scrapDocument );
        }

        return retVal;
      }

      if (!usingExistingDocument)
      {
        // Installs the new document before MapNewlyImportedEntities and the later steps, because
        // they fetch it from the factory.
        CoreToolkitFactory.Instance.SetCadDocument( cadDocument );
      }

      // Tags every entity newer than the snapshot with this action id and finishes its attribute
      // import, leaving out the suppressed attributes for each type.
      MapNewlyImportedEntities( importCmdArgs );

      //
      // CGX doesn't need the line below.
      //
      if (fileExtension != ".cgx")
      {
        // NOTE:
        // - This has to come after MapNewlyImportedEntities, otherwise fingerprinting of supressed attributes will NOT work correctly.
        GenerateEntityFingerprints( GetNewlyImportedAssemblies(), GetNewlyImportedInstances(), null );
      }

      //
      // When importing, we replaced the entity fingerprints in the document with temporary fingerprints so that we could
      // keep the file I/O to a single pass.  Unfortunately, this created a lot of temporary fingerprints in the ICadDocument that we didn't
      // want to keep around.  Here we try to clean up the imported document by converting the temporary fingerprints to
      // actual CAD entity fingerprints so that the imported data is properly contained and we don't have to worry about it later.
      //
      Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap = new Dictionary<int, ICadOccurrence[]>();
      // The same map goes to both this step and OptimizeImportedViews, so anything stored in it
      // while views are evaluated here is available there.
      ReplaceTemporaryFingerprintsInImportedViews( importCmdArgs.ActionId, importCmdArgs.SpecifiedFormatId, occurrenceIdToSubTreeMap );

      //
      // Optimize the visible entities in imported views and cache visible occurrences for regular views.
      //
      OptimizeImportedViews( importCmdArgs.ActionId,
        occurrenceIdToSubTreeMap, new HashSet<int>( ((ICadScriptDocument) recipe).PlugInActions.Select( pia => pia.ActionId ) ) );
      // Works on every GD&T annotation in the product, not only the ones from this action.
      CompressPrimitives();

      return retVal;
    }

    /// <summary>
    /// Checks only that the files exist, using File.Exists, and returns the lower-cased extension.
    /// For a multi-file string, every decoded name must exist and the first one decides the
    /// extension. fileExtension is null whenever Success is false. Example: "C:\a\B.STP" gives
    /// ".stp".
    /// </summary>
    private ICommandOutputArgs GetFileExtensionAndEnsureFileCanBeOpened( IImportExportCmdArgs importCmdArgs,
      out string fileExtension )
    {
      ICommandOutputArgs retVal = CoreCommandOutputArgs.SucceededArgs;

      if (string.IsNullOrEmpty( importCmdArgs.Filename ))
      {
        retVal.Success = false;
        retVal.ErrorMessage = "Empty Filename";
        fileExtension = null;
        return retVal;
      }

      string singleFileToUseForFormatDecision;
      if (MultiFilenameHelpers.IsMultiFileEncodedString( importCmdArgs.Filename ))
      {
        List<string> filenames = MultiFilenameHelpers.DecodeMultipleFilenames( importCmdArgs.Filename );
        foreach (string filename in filenames)
        {
          if (!File.Exists( filename ))
          {
            retVal.Success = false;
            retVal.ErrorMessage = "File '" + filename + "' does not exist or cannot be opened.";
            fileExtension = null;
            return retVal;
          }
        }

        // The first decoded file decides the format for the whole set; its extension is used even
        // if the others differ.
        singleFileToUseForFormatDecision = filenames.First();
        fileExtension = Path.GetExtension( singleFileToUseForFormatDecision ).ToLowerInvariant();
      }
      else
      {
        if (!File.Exists( importCmdArgs.Filename ))
        {
          retVal.Success = false;
          retVal.ErrorMessage = "File '" + importCmdArgs.Filename + "' does not exist or cannot be opened.";
          fileExtension = null;
          return retVal;
        }

        singleFileToUseForFormatDecision = importCmdArgs.Filename;
        fileExtension = Path.GetExtension( singleFileToUseForFormatDecision ).ToLowerInvariant();
      }



      return retVal;
    }

    /// <summary>
    /// True for the three temporary kinds produced during import; all other fingerprints are left
    /// untouched by the view rewriting.
    /// </summary>
    private bool IsTemporaryFingerprint(ICoreFingerprint importedFp)
    {
      return importedFp is TemporaryGdtFingerprint ||
             importedFp is TemporarySupplementalGeometryFingerprint ||
             importedFp is TemporaryOccurrencesFingerprint;
    }

    /// <summary>
    /// Resolves one temporary fingerprint into zero or more real fingerprints in the product. A
    /// failed lookup is logged and produces no entry, so the result may be empty; it never throws.
    /// visibleOccs and partiallyVisibleFps affect only GD&amp;T; passing null for both removes
    /// visibility filtering.
    /// </summary>
    private List<ICoreFingerprint> ConvertImportedFingerprintToCaxFingerprint( ICoreFingerprint importedFp, string viewName, IEvaluatedNamedView visibleOccs, List<TemporaryOccurrencesFingerprint> partiallyVisibleFps )
    {
      List<ICoreFingerprint> retVal = new List<ICoreFingerprint>();

      TemporaryGdtFingerprint tgFp = importedFp as TemporaryGdtFingerprint;
      TemporarySupplementalGeometryFingerprint tsgFp = importedFp as TemporarySupplementalGeometryFingerprint;
      TemporaryOccurrencesFingerprint toFp = importedFp as TemporaryOccurrencesFingerprint;

      // NOTE:  At this point in file import, the assembly hierarchy includes a dummy root since it can't
      //        assume that there will be a true root if there is only one assembly in the file.
      CadDocBreadCrumbPath originalBreadcrumbPath = null;
      if (tgFp != null)
      {
        originalBreadcrumbPath = tgFp.OccurrencePath;
      }
      else if (tsgFp != null)
      {
        originalBreadcrumbPath = tsgFp.OccurrencePath;
      }
      else if (toFp != null)
      {
        originalBreadcrumbPath = toFp.BreadCrumbPath;
      }

      CadDocBreadCrumbPath breadcrumbPathToOccurrencesToMaybeShow = null;
      if (originalBreadcrumbPath != null)
      {
        // Swaps the first path element for the real root assembly id and keeps the rest. Example:
        // [d, 12, 40] becomes [rootId, 12, 40]. A fingerprint without a path leaves this null, and
        // then any occurrence passes the path checks below.
        breadcrumbPathToOccurrencesToMaybeShow = new CadDocBreadCrumbPath();
        breadcrumbPathToOccurrencesToMaybeShow.AddId( CadProduct.RootAssembly.Id );
        for (int i = 1; i < originalBreadcrumbPath.Path.Count; i++)
        {
          breadcrumbPathToOccurrencesToMaybeShow.AddId( originalBreadcrumbPath.Path[i] );
        }
      }

      if (tgFp != null)
      {
        // An occurrence of the component contributes its matching GD&T fingerprint only if it
        // passes the visibility check and, when a path is known, sits at exactly that path. One
        // temporary GD&T fingerprint can therefore become several real ones.
        int componentId = tgFp.ComponentId;
        ICadDagComponent component = CadProduct.EntityById( componentId ) as ICadDagComponent;

        if (component == null)
        {
          Log.Log( LoggingLevel.ERROR, "error", $"View {viewName}:  Could not find component with id {componentId}" );
          return retVal;
        }

        // The component lookup has succeeded by this point, so its occurrences can be walked.
        foreach (ICadComponentOccurrence cadComponentOccurrence in component.Occurrences)
        {
          if (CanShowPmiOnOccurrence( visibleOccs, partiallyVisibleFps, cadComponentOccurrence ))
          {
            if (breadcrumbPathToOccurrencesToMaybeShow == null ||
                breadcrumbPathToOccurrencesToMaybeShow.Equals( cadComponentOccurrence.BreadCrumbPath ))
            {
              // A visible occurrence without a GD&T node matching this fingerprint is logged and
              // skipped, so the other occurrences can still contribute.
              ICadGdtOccurrence gdtCadOccurrence = FindGdtOccurrence( cadComponentOccurrence, tgFp );
              if (gdtCadOccurrence == null)
              {
                Log.Log( LoggingLevel.ERROR, "error", $"View {viewName}:  Could not find gdt with name {tgFp.Name}" );
              }
              else
              {
                retVal.Add( gdtCadOccurrence.Fingerprint );
              }
            }
          }
        }
      }
      else if (tsgFp != null)
      {
        // Same resolution as for GD&T, but without the visibility check, so every occurrence at
        // the path (or every occurrence when there is no path) is considered.
        int componentId = tsgFp.ComponentId;
        ICadDagComponent component = CadProduct.EntityById( componentId ) as ICadDagComponent;
        if (component == null)
        {
          Log.Log( LoggingLevel.ERROR, "error", $"View {viewName}:  Could not find component with id {componentId}" );
          return retVal;
        }

        foreach (ICadComponentOccurrence cadComponentOccurrence in component.Occurrences)
        {
          if (breadcrumbPathToOccurrencesToMaybeShow == null ||
              breadcrumbPathToOccurrencesToMaybeShow.Equals( cadComponentOccurrence.BreadCrumbPath ))
          {
            ICadSupplementalGeometryOccurrence suppCadOccurrence = FindSupplementalGeometryOccurrence( cadComponentOccurrence, tsgFp );
            if (suppCadOccurrence == null)
            {
              Log.Log( LoggingLevel.ERROR, "error", $"View {viewName}:  Could not find supp-geom with name {tsgFp.Name}" );
            }
            else
            {
              retVal.Add( suppCadOccurrence.Fingerprint );
            }
          }
        }
      }
      else if (toFp != null)
      {
        // A two-element path starting with -999 carries an instance id. Every occurrence of the
        // referenced entity that comes through that instance becomes an occurrence fingerprint
        // relative to the root occurrence.
        if (toFp.BreadCrumbPath.Path.Count == 2 && toFp.BreadCrumbPath.Path[0] == -999)
        {
          int instanceId = toFp.BreadCrumbPath.Path[1];
          ICadInstance instance = CadProduct.InstanceById( instanceId );
          if (instance != null)
          {
            foreach (ICadComponentOccurrence occurrence in instance.ReferencedEntity.Occurrences)
            {
              if (occurrence.Instance.Id == instanceId)
              {
                retVal.Add(
                  new OccurrenceFingerprint( occurrence,
                    CadProduct.RootOccurrence ) );
              }
            }
          }
        }
        else if (toFp.BreadCrumbPath.Path.Count == 2 && toFp.BreadCrumbPath.Path[0] == -666)
        {
          // A two-element path starting with -666 carries a component id, and all of that
          // component's occurrences are added. An unknown id adds nothing and is not logged.
          int componentId = toFp.BreadCrumbPath.Path[1];
          ICadDagComponent component = CadProduct.ComponentById( componentId );
          if (component != null)
          {
            foreach (ICadComponentOccurrence cadComponentOccurrence in component.Occurrences)
            {
              retVal.Add(
                new OccurrenceFingerprint( cadComponentOccurrence,
                  CadProduct.RootOccurrence ) );
            }
          }
        }
        else if (breadcrumbPathToOccurrencesToMaybeShow != null)
        {
          // In any other case the rebuilt path must name exactly one occurrence. The rebuilt path
          // is null only when the fingerprint had no path, and then nothing is added.
          ICadComponentOccurrence cadComponentOccurrence =
            CadProduct.OccurrenceByBreadcrumb( breadcrumbPathToOccurrencesToMaybeShow.Path );
          if (cadComponentOccurrence == null)
          {
            Log.Log( LoggingLevel.ERROR, "error", $"View {viewName}:  Could not find occurrence with crumb {breadcrumbPathToOccurrencesToMaybeShow}" );
          }
          else
          {
            retVal.Add( new OccurrenceFingerprint( cadComponentOccurrence,
              CadProduct.RootOccurrence ) );
          }
        }

      }

      return retVal;
    }

    /// <summary>
    /// For each imported view of the action, the temporary fingerprints are converted in four
    /// places, in this order: the show list, placement keys, color override keys and the
    /// promoted-from fingerprint. All entities are then validated, except for STEP imports.
    /// Partially visible occurrence fingerprints are taken out first; they only widen GD&amp;T
    /// visibility and are never put back.
    /// </summary>
    private void ReplaceTemporaryFingerprintsInImportedViews( int actionId, FormatId formatId, Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap )
    {
      foreach (INamedView view in CadProduct.ImportedViews.Where(v => v.ActionId == actionId))
      {
        List<TemporaryOccurrencesFingerprint> hiddenOccurrenceFps = RemoveVeryTemporaryOccurrenceFingerprints( view );

        // Evaluated after the partially visible entries have been removed but before the show list
        // is rewritten, so the evaluation sees only fully visible temporary occurrences.
        IEvaluatedNamedView visibleOccs =
          GetEvaluatedVisibleOccurrences( view, occurrenceIdToSubTreeMap );

        // Loops over a copy because ViewReplaceShowFingerprint removes and adds entries in the
        // view's own show list.
        List<ICoreFingerprint> visibleComponentFps = new List<ICoreFingerprint>( view.EntitiesToShow );
        foreach (ICoreFingerprint importedFp in visibleComponentFps)
        {
          if (IsTemporaryFingerprint(importedFp))
          {
            List<ICoreFingerprint> convertedFps =
              ConvertImportedFingerprintToCaxFingerprint( importedFp, view.PublishedName, visibleOccs, hiddenOccurrenceFps );
            ViewReplaceShowFingerprint( view, importedFp, convertedFps );
          }
        }

        // Placement and color keys are converted without visibility data, so a GD&T key there
        // resolves on every occurrence at its path. Only the first result is kept (see the
        // helpers).
        List<ICoreFingerprint> placementFps = new List<ICoreFingerprint>( view.Placement.Select( kvp => kvp.Key ) );
        foreach (ICoreFingerprint importedFp in placementFps)
        {
          if (IsTemporaryFingerprint(importedFp))
          {
            List<ICoreFingerprint> convertedFps =
              ConvertImportedFingerprintToCaxFingerprint( importedFp, view.PublishedName, null, null );
            ViewReplacePlacementFingerprint( view, importedFp, convertedFps );
          }
        }

        List<ICoreFingerprint> colorOverrideFps = new List<ICoreFingerprint>(view.ColorOverride.Select( kvp => kvp.Key ));
        foreach (ICoreFingerprint importedFp in colorOverrideFps)
        {
          if (IsTemporaryFingerprint(importedFp))
          {
            List<ICoreFingerprint> convertedFps =
              ConvertImportedFingerprintToCaxFingerprint( importedFp, view.PublishedName, null, null );
            ViewReplaceColorOverrideFingerprint( view, importedFp, convertedFps );
          }
        }

        if (view.PromotedFromFingerprint != null && IsTemporaryFingerprint( view.PromotedFromFingerprint ))
        {
          List<ICoreFingerprint> convertedFps =
            ConvertImportedFingerprintToCaxFingerprint( view.PromotedFromFingerprint, view.PublishedName, null, null );
          // Only the first converted fingerprint is used. If the conversion produced no
          // fingerprints, the promoted-from fingerprint is left as it is.
          if (convertedFps.Count > 0)
          {
            view.ReplacePromotedFromFingerprint( convertedFps.First() );
          }
        }

        // Validation throws a plain Exception on the first bad entity. Nothing in this class
        // catches it, so it leaves ExecuteCommand and the remaining files are not imported.
        if (formatId != FormatIds.StepFileFormat)
        {
          // The view's owner component fingerprint is cast to ComponentFingerprint, so an owner
          // with any other fingerprint type throws InvalidCastException here.
          ComponentFingerprint viewOwnerComponentFp = (ComponentFingerprint) view.OwnerComponent.Fingerprint;
          foreach (ICoreFingerprint fingerprintToValidate in view.AllEntities)
          {
            ValidateFingerprintForView( fingerprintToValidate, view.Name, viewOwnerComponentFp );
          }
        }
      }
    }

    /// <summary>
    /// Returns the partially visible temporary occurrence fingerprints and removes them from the
    /// view's show list. They are collected first and removed afterwards, so EntitiesToShow is not
    /// changed while it is being enumerated.
    /// </summary>
    private List<TemporaryOccurrencesFingerprint> RemoveVeryTemporaryOccurrenceFingerprints( INamedView view )
    {
      List<TemporaryOccurrencesFingerprint> retVal = new List<TemporaryOccurrencesFingerprint>();
      foreach (ICoreFingerprint fp in view.EntitiesToShow)
      {
        TemporaryOccurrencesFingerprint temp = fp as TemporaryOccurrencesFingerprint;
        if (temp != null && temp.IsPartiallyVisible)
        {
          retVal.Add( temp );
        }
      }

      // Temporarily remove the "partially visibile" components to show, because they are really just
      // keeping track of hidden entities
      foreach (ICoreFingerprint fp in retVal)
      {
        view.RemoveEntityToShow( fp );
      }

      return retVal;
    }

    /// <summary>
    /// Builds a separate named view with the same action and owner and fills it only with the
    /// converted temporary occurrence fingerprints of the source view. Other show entries are not
    /// copied. The evaluation of that view is returned and drives the GD&amp;T visibility checks.
    /// </summary>
    private IEvaluatedNamedView GetEvaluatedVisibleOccurrences( INamedView view,
      Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap )
    {
      INamedView temp = CadProduct.CreateNamedView( "tempCopyView", RenderMode.DISPLAY_SOLID, view.ActionId, view.OwnerComponent );

      // Add the entities to show onto the temporary view
      foreach (ICoreFingerprint fp in view.EntitiesToShow)
      {
        if (fp is TemporaryOccurrencesFingerprint)
        {
          List<ICoreFingerprint> convertedFps =
            ConvertImportedFingerprintToCaxFingerprint( fp, view.PublishedName, null, null );
          ViewReplaceShowFingerprint( temp, fp, convertedFps );
        }
      }

      return CadProduct.GenerateEvaluatedNamedView( temp, occurrenceIdToSubTreeMap );
    }

    /// <summary>
    /// Checks in order: no evaluated view returns true; an assembly occurrence directly under the
    /// top occurrence returns true; a match with any partially visible fingerprint returns true.
    /// Otherwise the occurrence counts as visible unless its evaluated flag is exactly HIDDEN, so
    /// any other flag counts as visible.
    /// </summary>
    private bool CanShowPmiOnOccurrence( IEvaluatedNamedView visibleOccs,
      List<TemporaryOccurrencesFingerprint> partiallyVisibleFps, ICadComponentOccurrence componentOccurrence )
    {
      if (visibleOccs == null)
      {
        // This view is basically "broken" so just return true so we end up pointing it
        // at all PMI
        return true;
      }

      // We want to indiscriminately show all PMI in the root assembly because it is the owning assembly for temporary
      // fingerprints and replacing the occurrence with the actual root breadcrumb requires too much processing.
      if (componentOccurrence is ICadAssemblyOccurrence && componentOccurrence.Parent != null && componentOccurrence.Parent.Parent == null)
      {
        return true;
      }

      if (partiallyVisibleFps != null)
      {
        foreach (TemporaryOccurrencesFingerprint tempFp in partiallyVisibleFps)
        {
          if (MatchingBreadCrumbs( componentOccurrence.BreadCrumbPath, tempFp.BreadCrumbPath ))
          {
            return true;
          }
        }
      }

      return visibleOccs.GetVisibility( componentOccurrence ) != EHideFlag.HIDDEN;
    }

    /// <summary>
    /// [-999, id] matches an occurrence path whose second-to-last element is id. [-666, id] matches
    /// one whose last element is id. Everything else needs plain equality. Example: [-999, 7]
    /// matches [1, 7, 30] but not [1, 30, 7].
    /// </summary>
    private bool MatchingBreadCrumbs( CadDocBreadCrumbPath occPath, CadDocBreadCrumbPath tempPath )
    {
      // Check to see if tempPath contains the Instance or Component id's... which is an indication that it is a 'temporary' fingerprint
      // See TemporaryOccurrencesFingerprint for more info.
      if (tempPath.Path.Count == 2)
      {
        if (tempPath.Path[0] == -999)
        {
          int id = tempPath.Path[1];
          if (occPath.Path.Count >= 2 && (occPath.Path[occPath.Path.Count - 2] == id))
          {
            return true;
          }
        }
        else if (tempPath.Path[0] == -666)
        {
          int id = tempPath.Path[1];
          if (occPath.Path.Count >= 1 && (occPath.Path[occPath.Path.Count - 1] == id))
          {
            return true;
          }
        }
      }

      return occPath.Equals( tempPath );
    }

    /// <summary>
    /// For a view owned by a part, GD&amp;T and supplemental-geometry occurrence fingerprints must
    /// belong to that part: the last component in their parent occurrence path is compared with the
    /// owner. Then, for any owner, plain GD&amp;T or supplemental geometry fingerprints and any
    /// remaining temporary fingerprint are rejected.
    /// </summary>
    private static void ValidateFingerprintForView( ICoreFingerprint fingerprintToValidate, string viewName,
      ComponentFingerprint viewOwnerComponentFp  )
    {
      if (viewOwnerComponentFp is PartFingerprint)
      {
        OccurrenceFingerprint ofp = null;
        string issueFp = null;
        string issueName = null;

        SupplementalGeometryOccurrenceFingerprint sgfp = fingerprintToValidate as SupplementalGeometryOccurrenceFingerprint;
        if (sgfp != null)
        {
          ofp = sgfp.ParentOccurrenceFingerprint;
          issueName = "supplemental geometry";
          issueFp = sgfp.GetTargetName();
        }
        else
        {
          GdtOccurrenceFingerprint gfp = fingerprintToValidate as GdtOccurrenceFingerprint;
          if (gfp != null)
          {
            ofp = gfp.ParentOccurrenceFingerprint;
            issueName = "GD&T";
            issueFp = gfp.GetTargetName();
          }
        }

        if ((issueName != null) && !Equals( ofp.Path[ofp.Path.Count - 1].ComponentFingerprint, viewOwnerComponentFp ))
        {
          throw new Exception( $"Import problem:  View '{viewName}' under part '{viewOwnerComponentFp.GetTargetName()}' contains a {issueName} entity '{issueFp}' from a different component." );
        }
      }


      //
      // Blast... we really can't handle a view containing these.
      //

      if (fingerprintToValidate is GdtFingerprint
          || fingerprintToValidate is SupplementalGeometryFingerprint
          || fingerprintToValidate is TemporaryGdtFingerprint
          || fingerprintToValidate is TemporaryOccurrencesFingerprint
          || fingerprintToValidate is TemporarySupplementalGeometryFingerprint)
      {
        throw new Exception( $"Import problem:  View '{viewName}' contains invalid entities (fingerprint: {fingerprintToValidate})." );
      }
    }

    /// <summary>
    /// Only the first converted fingerprint replaces the override key; any others just produce a
    /// console line. With an empty list the temporary key stays in the view.
    /// </summary>
    private void ViewReplaceColorOverrideFingerprint( INamedView view, ICoreFingerprint importedFp,
      List<ICoreFingerprint> convertedFps )
    {
      for (int i = 0; i < convertedFps.Count; i++)
      {
        ICoreFingerprint FpN = convertedFps[i];
        if (i == 0)
        {
          view.ReplaceColorOverrideFingerprint( importedFp, FpN );
        }
        else
        {
          Console.WriteLine( "Surprise!" );
        }
      }
    }

    /// <summary>
    /// Same rule as for color overrides: the first converted fingerprint replaces the placement
    /// key, and an empty list leaves the temporary key unchanged.
    /// </summary>
    private void ViewReplacePlacementFingerprint( INamedView view, ICoreFingerprint importedFp,
      List<ICoreFingerprint> convertedFps )
    {
      for (int i = 0; i < convertedFps.Count; i++)
      {
        ICoreFingerprint FpN = convertedFps[i];
        if (i == 0)
        {
          view.ReplacePlacementFingerprint( importedFp, FpN );
        }
        else
        {
          Console.WriteLine( "Surprise!" );
        }
      }
    }

    /// <summary>
    /// Unlike placement and color, every converted fingerprint is added. With an empty list the
    /// temporary entry simply disappears from the show list.
    /// </summary>
    private void ViewReplaceShowFingerprint( INamedView view, ICoreFingerprint importedFp,
      List<ICoreFingerprint> convertedFps )
    {
      view.RemoveEntityToShow( importedFp );
      foreach (ICoreFingerprint convertedFp in convertedFps)
      {
        view.AddEntityToShow( convertedFp );
      }
    }

    /// <summary>
    /// Each imported view of the action optimizes itself and records its visible occurrences in one
    /// shared map. That map then becomes the VisibleInImportedViews attribute on occurrences and,
    /// through SetViewNameValue, on instances, GD&amp;T annotations and supplemental geometry.
    /// Occurrences from the ignored plug-in actions are passed through to the views unchanged.
    /// </summary>
    private void OptimizeImportedViews( int actionId,
      Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap,
      HashSet<int> actionIdsToIgnore )
    {
      ICadDocument cadDocument = CoreToolkitFactory.Instance.GetCadDocument();
      ICadProduct product = cadDocument.GetProduct();
      if (product?.RootOccurrence == null)
      {
        return;
      }

      // This maps skip assembly / sub-assembly component occurrences to their skip occurrences.
      Dictionary<ICadComponentOccurrence, ICadComponentOccurrence> skipAssemblyOccurrenceMap =
        product.Assemblies.Where( a => a.ActionId == actionId && (!a.ContainsAnythingThatCanBeSeen) )
          .SelectMany( a => a.Occurrences ).ToDictionary( o => o, o => o );

      //
      // Gather statistics.
      //
      MapMap<ICadOccurrence, string, bool> occurrenceToVisibleInViewNameMap =
        new MapMap<ICadOccurrence, string, bool>( 1000, 10 );
      MapMap<ICadInstance, string, bool> instanceToVisibleInViewNameMap =
        new MapMap<ICadInstance, string, bool>( 1000, 10 );
      MapMap<ICadGdtAnnotation, string, bool> gdtAnnotationToVisibleInViewNameMap =
        new MapMap<ICadGdtAnnotation, string, bool>( 1000, 10 );
      MapMap<ICadSupplementalGeometry, string, bool> supplementalGeometryToVisibleInViewNameMap =
        new MapMap<ICadSupplementalGeometry, string, bool>( 1000, 10 );
      foreach (INamedView view in product.ImportedViews.Where(v => v.ActionId == actionId))
      {
        view.OptimizeAndTrackVisibleOccurrences( cadDocument, skipAssemblyOccurrenceMap,
          occurrenceToVisibleInViewNameMap, occurrenceIdToSubTreeMap, actionIdsToIgnore );
      }

      //
      // Now that we are sure we have gotten all occurrences visible in imported views, let's set some attribute values.
      //
      foreach (ICadOccurrence occurrence in occurrenceToVisibleInViewNameMap.OuterKeys)
      {
        // Names are sorted, escaped with CsvLite and joined with ", ". Example: views "B" and "A"
        // give "A, B" when neither needs escaping. Every outer key must have at least one view,
        // because the last element is read without a length check.
        string[] viewArray = occurrenceToVisibleInViewNameMap.GetInnerKeys( occurrence ).OrderBy( vn => vn ).ToArray();
        string viewString = "";
        for (int i = 0; i < viewArray.Length - 1; i++)
        {
          string view = viewArray[i];
          viewString += CsvLite.Escape( view ) + ", ";
        }
        viewString += CsvLite.Escape( viewArray[viewArray.Length - 1] );

        // Sets the view flag on the instance, GD&T annotation or supplemental geometry behind each
        // visible occurrence, so those owners collect the union of their occurrences' views.
        for (int i = 0; i < viewArray.Length; i++)
        {
          ICadComponentOccurrence componentOccurrence = occurrence as ICadComponentOccurrence;
          if (componentOccurrence != null)
          {
            instanceToVisibleInViewNameMap[componentOccurrence.Instance, viewArray[i]] = true;
          }

          ICadGdtOccurrence gdtOccurrence = occurrence as ICadGdtOccurrence;
          if (gdtOccurrence != null)
          {
            gdtAnnotationToVisibleInViewNameMap[gdtOccurrence.Gdt, viewArray[i]] = true;
          }

          ICadSupplementalGeometryOccurrence supplementalGeometryOccurrence = occurrence as ICadSupplementalGeometryOccurrence;
          if (supplementalGeometryOccurrence != null)
          {
            supplementalGeometryToVisibleInViewNameMap[supplementalGeometryOccurrence.SupplementalGeometry, viewArray[i]] = true;
          }
        }

        // Written as the original value, so it counts as imported data.
        occurrence.SetOriginalValue( StandardAttributeIds.VisibleInImportedViews, viewString );
      }

      SetViewNameValue( instanceToVisibleInViewNameMap );
      SetViewNameValue( gdtAnnotationToVisibleInViewNameMap );
      SetViewNameValue( supplementalGeometryToVisibleInViewNameMap );
    }

    /// <summary>
    /// Uses the same sorted, escaped, comma-joined format as the occurrence attribute, applied to
    /// each collected owner object.
    /// </summary>
    private static void SetViewNameValue<T>( MapMap<T, string, bool> map )
      where T : IDynamicObject
    {
      foreach (T obj in map.OuterKeys)
      {
        string[] viewArray = map.GetInnerKeys( obj ).OrderBy( vn => vn ).ToArray();
        string viewString = "";
        for (int i = 0; i < viewArray.Length - 1; i++)
        {
          string view = viewArray[i];
          viewString += CsvLite.Escape( view ) + ", ";
        }

        viewString += CsvLite.Escape( viewArray[viewArray.Length - 1] );
        obj.SetOriginalValue( StandardAttributeIds.VisibleInImportedViews, viewString );
      }
    }

    /// <summary>
    /// Gets rid of extra PMI graphics that goes unused
    /// </summary>
    private void CompressPrimitives()
    {
      ICadProduct product = CadProduct;
      // With no product or no root occurrence there is nothing to compress.
      if (product?.RootOccurrence == null)
      {
        return;
      }

      foreach (ICadGdtAnnotation gdt in product.GdtAnnotations)
      {
        gdt.VisualRepresentation.Compress();
      }
    }

    /// <summary>
    /// Returns the first GD&amp;T node under the occurrence whose fingerprint matches the temporary
    /// one and carries the same name, or null. Every node's fingerprint is cast to GdtFingerprint,
    /// which throws for any other type.
    /// </summary>
    private static ICadGdtOccurrence FindGdtOccurrence( ICadComponentOccurrence componentOccurrence,
      TemporaryGdtFingerprint searchFp )
    {
      return componentOccurrence.GdtNodes.Select( o => new { o, fp = (GdtFingerprint) o.Gdt.Fingerprint } )
        .Where( a => a.fp.MatchesTemporaryFingerprint( searchFp ) && (a.fp.Name.Equals( searchFp.Name )) )
        .Select( a => a.o ).FirstOrDefault();
    }

    /// <summary>
    /// Like FindGdtOccurrence, but the match uses only MatchesTemporaryFingerprint, with no name
    /// comparison.
    /// </summary>
    private static ICadSupplementalGeometryOccurrence FindSupplementalGeometryOccurrence(
      ICadComponentOccurrence componentOccurrence, TemporarySupplementalGeometryFingerprint searchFp )
    {
      // NOTE:  This assumes that only temporary supplemental goemetry fingerprints have breadcrumbs.

      return componentOccurrence.SupplementalGeometryNodes.Select(
          o => new { o, fp = (SupplementalGeometryFingerprint) o.DisplayableChild.Fingerprint } )
        .Where( a => a.fp.MatchesTemporaryFingerprint( searchFp ) )
        .Select( a => a.o ).FirstOrDefault();
    }

    /// <summary>
    /// Builds the suppressed attribute lists per type from the command arguments. Every
    /// non-occurrence entity newer than the snapshot, except the root assembly, gets the action id
    /// and finishes attribute import. The workspace always finishes import as well.
    /// </summary>
    private void MapNewlyImportedEntities( IImportExportCmdArgs args )
    {
      int actionId = args.ActionId;

      ListMap<DynamicObjectTypeId, string> suppressedAttributesMap = new ListMap<DynamicObjectTypeId, string>( 10 );
      foreach (var typeId in (StandardDynamicObjectTypes.AllTypes.Select( o => o.Id )))
      {
        suppressedAttributesMap.SetList( typeId, args.GetSuppressedAttributes( typeId ) );     
      }

      ICadProduct product = CoreToolkitFactory.Instance.GetCadDocument().GetProduct();
      ICadAssembly rootAssembly = product.RootAssembly;
      List<ICadEntity> allNewEntities = GetNewEntities( product.AllEntitiesExceptOccurrences, beforeImportHighestId );

      // Only an option value that is a boxed true turns on depth sorting. A missing or non-bool
      // value keeps the order in which the product returned the entities.
      if ( args.GetOption( "Selmevex.Core.CadAdapter.Import.PreserveImportedAttributeNames" ) is bool preserveNames && preserveNames )
      {
        allNewEntities.Sort( new CadEntityDepthComparer( rootAssembly ) );
      }

      foreach (ICadEntity newEntity in allNewEntities)
      {
        if (newEntity != rootAssembly)
        {
          // Displayable children keep whatever action id they already have, but they still finish
          // attribute import.
          if (!(newEntity is ICadDisplayableChild))
          {
            newEntity.ActionId = actionId;
          }
          newEntity.FinishAttributeImport( actionId, suppressedAttributesMap.GetList(newEntity.ObjectType.Id), false );
        }
      }

      IList<string> workSpaceSuppressedAttributeIds = suppressedAttributesMap.GetList(StandardDynamicObjectTypes.WorkspaceType.Id);
      product.Workspace.FinishAttributeImport(actionId, workSpaceSuppressedAttributeIds, false);
    }

    /// <summary>
    /// Reads a complete CGX document into cadDocument, replacing the reference the caller passed
    /// in. A missing format, or a failed retrieval, returns with an error message; retrieval errors
    /// fall back to a generic text when the reader gave none. Old documents are upgraded, and some
    /// also have their signatures recalculated.
    /// </summary>
    public static ICommandOutputArgs ImportCgxFile( string fileName, ref ICadDocument cadDocument, ICadScriptDocument recipe,
      ProgressTracker progressTracker )
    {
      ICommandOutputArgs retVal = new CoreCommandOutputArgs();

      ICgxFileFormat cgxFileFormat =
        (ICgxFileFormat) CoreToolkitFactory.Instance.GetFormat( EFactoryTypes.CGX_FORMAT );
      if (cgxFileFormat == null)
      {
        retVal.ErrorMessage = $"CGX format is not available: {fileName}";
        return retVal;
      }

      IDataConnector acc = new CoreFileConnector( fileName, progressTracker );
      cadDocument = (ICadDocument) cgxFileFormat.RetrieveDocument( acc, out string errorMessage );
      if (cadDocument == null)
      {
        retVal.ErrorMessage = !string.IsNullOrEmpty( errorMessage ) ? errorMessage : $"RetrieveDocument failed: {fileName}";
        return retVal;
      }

      if (cadDocument.Version != null)
      {
        cgxFileFormat.UpgradeReallyOldDocumentIfNeeded( cadDocument.Version, cadDocument );
      }

      // Documents at or below this version get signatures for all their assemblies and instances,
      // not only new ones. They are taken from the recipe when it holds them.
      if (cadDocument.Version <= new Version( "3.2.0.5232" ))
      {
        GenerateEntityFingerprints( cadDocument.GetProduct().Assemblies, cadDocument.GetProduct().Instances, recipe );
      }

      cadDocument.FlushOccurrenceAttributeBuffer();
      retVal.Success = true;

      return retVal;
    }

    /// <summary>
    /// Checks that the full path exists, applies the command's named options to the XT format and
    /// reads with the action id. A failure while setting options stops before anything is read.
    /// </summary>
    private static ICommandOutputArgs ImportParasolidFile( string fileName, ref ICadDocument cadDocument,
      IImportExportCmdArgs importCmdArgs, ProgressTracker progressTracker)
    {
      ICommandOutputArgs retVal = new CoreCommandOutputArgs();

      string sAbsoluteFileName = Path.GetFullPath( fileName );

      FileInfo fileInfo = new FileInfo( sAbsoluteFileName );
      if (!fileInfo.Exists)
      {
        retVal.ErrorMessage = "File does not exist: " + sAbsoluteFileName;
        return retVal;
      }

      ICadFileFormat cadFileFormat =
        (ICadFileFormat) CoreToolkitFactory.Instance.GetFormat( EFactoryTypes.XT_FORMAT );
      if (cadFileFormat == null)
      {
        retVal.ErrorMessage = "XT format is not available: " + fileName;
        return retVal;
      }

      IOutputArgs optionResults = cadFileFormat.SetNamedOptions(importCmdArgs.GetOptionsListDictionary());
      if (!optionResults.Success)
      {
        retVal.Success = optionResults.Success;
        retVal.ErrorMessage = optionResults.ErrorMessage;
        return retVal;
      }

      IOutputArgs resultArgs = cadFileFormat.ReadDocument( fileName, ref cadDocument, importCmdArgs.ActionId, progressTracker);
      retVal.Success = resultArgs.Success;
      retVal.ErrorMessage = resultArgs.ErrorMessage;
      return retVal;
    }

    private ICommandOutputArgs ImportInteropFile( string fileNameMulti, ref ICadDocument cadDocument,
      IImportExportCmdArgs importCmdArgs, ProgressTracker progressTracker )
    {
      ICommandOutputArgs retVal = new CoreCommandOutputArgs();

      // NOTE:  We want to check that at least the first one in a multipart import actually exists.
      string fileName = fileNameMulti;
      // Only the first file of a multi-file string is checked for existence here, but the complete
      // encoded string is passed to ReadDocument.
      if (MultiFilenameHelpers.IsMultiFileEncodedString( fileNameMulti ))
      {
        fileName = MultiFilenameHelpers.DecodeMultipleFilenames( fileNameMulti )[0];
      }
      string sAbsoluteFileName = Path.GetFullPath( fileName );
      FileInfo fileInfo = new FileInfo( sAbsoluteFileName );
      if (!fileInfo.Exists)
      {
        retVal.ErrorMessage = "File does not exist: " + sAbsoluteFileName;
        return retVal;
      }

      ICadProduct product = null;
      // An explicit format id selects the adapter directly. A registered format that is not an
      // ICadFileFormat gives null, just like an unknown id.
      ICadFileFormat cadFileFormat = importCmdArgs.SpecifiedFormatId != FormatId.InvalidId
        ? CoreToolkitFactory.Instance.GetFormat( importCmdArgs.SpecifiedFormatId ) as ICadFileFormat
        : AutodetectImportFormat( fileName );

      if (cadFileFormat == null)
      {
        // The wording of the message depends on whether an explicit id was given: it either blames
        // that adapter or points toward the generic-file import.
        if (retVal.ErrorMessage.Length == 0)
        {
          retVal.ErrorMessage = "A matching file format adapter was not found for file '" + fileName + "'.\r\n";

          retVal.ErrorMessage += importCmdArgs.SpecifiedFormatId != FormatId.InvalidId
            ? $"The format adapter with the specified format id '{importCmdArgs.SpecifiedFormatId}' is not present or has not been configured correctly."
            : "If you are intending to import the file as generic file content, please make sure the corresponding file type is explicitly selected. Otherwise, you may need to ensure that the required file format adapter has been installed and is configured correctly.";

        }

        return retVal;
      }

      IOutputArgs optionResults = cadFileFormat.SetNamedOptions(importCmdArgs.GetOptionsListDictionary());
      if (!optionResults.Success)
      {
        retVal.Success = optionResults.Success;
        retVal.ErrorMessage = optionResults.ErrorMessage;
        return retVal;
      }

      IOutputArgs resultArgs = cadFileFormat.ReadDocument( fileNameMulti, ref cadDocument, importCmdArgs.ActionId, progressTracker );
      retVal.ErrorMessage = resultArgs.ErrorMessage;
      retVal.Success = resultArgs.Success;

      if (cadDocument != null)
      {
        product = cadDocument.GetProduct();
      }

      // After a successful read the adapter may hand options back, and they are written into the
      // command arguments so later steps see them.
      if (resultArgs.Success && cadFileFormat.OptionsToCopyBackToCommandArgs != null)
      {
        foreach (string key in cadFileFormat.OptionsToCopyBackToCommandArgs)
        {
          importCmdArgs.SetOption( key, cadFileFormat.OptionsToCopyBackToCommandArgs.Get( key ) );
        }
      }

      // Counts as nothing imported when the action produced no file-content entities, no workspace
      // attributes and the document has no generic files. The result is then marked Abort, even if
      // the reader reported success.
      if ((product == null || (!product.EntitiesByActionId(importCmdArgs.ActionId, EntityType.ALL_FILE_CONTENT).Any()))
        && (cadDocument == null || (!cadDocument.Workspace.GetImportedAttributeIdsWithActionId(importCmdArgs.ActionId).Any()) && cadDocument.FileCount == 0))
      {
        retVal.Abort = true;

        List<string> filenames;
        if (!MultiFilenameHelpers.IsMultiFileEncodedString( fileNameMulti ))
        {
          filenames = new List<string>();
          filenames.Add( fileNameMulti );
        }
        else
        {
          filenames = MultiFilenameHelpers.DecodeMultipleFilenames( fileNameMulti );
        }

        foreach (string fn in filenames)
        {
          // With no earlier message, the first file gets "Nothing was imported" and Success
          // becomes false. Each further file prefixes "Unable to import file". Example for files a
          // and b: "Unable to import file 'b'. Nothing was imported from file 'a'."
          if (retVal.ErrorMessage.Length == 0)
          {
            retVal.ErrorMessage = "Nothing was imported from file '" + fn + "'.";
            retVal.Success = false;
          }
          else
          {
            string temp = retVal.ErrorMessage;
            retVal.ErrorMessage = "Unable to import file '" + fn + "'. " + temp;
          }
        }
      }

      return retVal;
    }


    /// <summary>
    /// If no format was explicitly specified when importing, this function will determine the registered format
    /// adapter that is the best fit for a given file (used for WTS or recipe Import Cmd)
    /// </summary>
    private ICadFileFormat AutodetectImportFormat( String fileName )
    {
      if (fileName == null)
      {
        return null;
      }

      // Tries the formats in the factory's order and skips the generic-file format, so generic
      // import needs an explicit id. A format that throws is logged and skipped. The first format
      // that claims the file ends the search, even if it is not an ICadFileFormat, in which case
      // null is returned.
      foreach (IFormat format in CoreToolkitFactory.Instance.GetAllFormats())
      {
        if (format.Id == FormatIds.GenericFileImportFileFormat)
        {
          continue;
        }

        bool canHandle = false;
        try
        {
          canHandle = format.CanHandleImportFile( fileName );
        }
        catch (Exception e)
        {
          Log.Log( LoggingLevel.WARNING, "info", "Unable to determine if format '" + format.GetPopularName() + "' can handle file '" + fileName + "'. " + e.Message );
        }

        if (canHandle)
        {
          return format as ICadFileFormat;
        }
      }

      return null;
    }


    public IList<ICadPart> GetNewlyImportedParts()
    {
      // Parts newer than the snapshot, as a read-only list. The result is correct only after
      // ImportFile has set the snapshot for the file in question.
      return GetNewEntities( CoreToolkitFactory.Instance.GetCadDocument().GetProduct().Parts,
        beforeImportHighestId ).AsReadOnly();
    }

    private static List<T> GetNewEntities<T>( IEnumerable<T> allEntities, int previousHighestId ) where T : ICadEntity
    {
      // New means an id strictly greater than the snapshot. Example: with a snapshot of 500, id
      // 501 counts and id 500 does not.
      return allEntities.Where( (entity) => (entity.Id > previousHighestId) ).ToList();
    }

    public IList<ICadAssembly> GetNewlyImportedAssemblies()
    {
      // The root assembly is left out even when its id is above the snapshot. Without a root
      // assembly an empty list is returned.
      ICadAssembly rootAssembly = CoreToolkitFactory.Instance.GetCadDocument().GetProduct().RootAssembly;
      if (rootAssembly != null)
      {
        return GetNewEntities( CoreToolkitFactory.Instance.GetCadDocument().GetProduct().Assemblies.Where( a => ( a != rootAssembly ) ),
          beforeImportHighestId ).AsReadOnly();
      }

      return new List<ICadAssembly>();
    }

    public IList<ICadInstance> GetNewlyImportedInstances()
    {
      return GetNewEntities( CoreToolkitFactory.Instance.GetCadDocument().GetProduct().Instances,
        beforeImportHighestId ).AsReadOnly();
    }

    private static void GenerateEntityFingerprints( IEnumerable<ICadAssembly> newAssemblies,
      IEnumerable<ICadInstance> newInstances, ICadScriptDocument recipe )
    {
      // Assemblies are done before instances. An assembly signature uses part signatures and,
      // recursively, child assembly signatures, never instance signatures.
      foreach (ICadAssembly assembly in newAssemblies)
      {
        CalculateAssemblySignature( assembly, recipe );
      }

      foreach (ICadInstance instance in newInstances)
      {
        CalculateInstanceSignature( instance, recipe );
      }
    }

    /// <summary>
    /// Takes the signature from the recipe when it is there. Otherwise it uses the first two rows
    /// of the original transform as two direction vectors and its translation as the point.
    /// </summary>
    private static void CalculateInstanceSignature( ICadInstance instance, ICadScriptDocument recipe )
    {
      CadGeometricSignature foundSignature = TryToFindSignatureInRecipe( instance, recipe );
      if (foundSignature != null)
      {
        instance.GeometricSignature = foundSignature;
        return;
      }

      Vector3d v1 = new Vector3d( instance.OriginalTransform.M11, instance.OriginalTransform.M12, instance.OriginalTransform.M13 );
      Vector3d v2 = new Vector3d( instance.OriginalTransform.M21, instance.OriginalTransform.M22, instance.OriginalTransform.M23 );
      Vector3d pointOn = instance.OriginalTransform.GetTranslate();

      instance.GeometricSignature = new CadGeometricSignature( v1, v2, pointOn );
    }

    /// <summary>
    /// Adds up the child signatures, each moved into this assembly's frame by the instance
    /// transform. The centroid is the mean over InstanceCount, Amount is the sum, and PointOn is
    /// the transformed point farthest from the origin. Example: centroids (0,0,0) and (2,0,0) with
    /// amounts 1 and 3 give (1,0,0) and 4.
    /// </summary>
    public static CadGeometricSignature CalculateAssemblySignature( ICadAssembly assembly, ICadScriptDocument recipe )
    {
      CadGeometricSignature foundSignature = TryToFindSignatureInRecipe( assembly, recipe );
      if (foundSignature != null)
      {
        assembly.GeometricSignature = foundSignature;
        return foundSignature;
      }

      Vector3d centroidSum = new Vector3d();
      Vector3d pointOnAtMax = new Vector3d();
      double totalAmount = 0;
      double maxPointOnLength = -1;

      foreach (ICadInstance instance in assembly.Instances)
      {
        CadGeometricSignature childSig = new CadGeometricSignature();
        if (instance.ReferencedPart != null)
        {
          childSig.Set( instance.ReferencedPart.GeometricSignature );
        }
        else
        {
          // A negative Amount is taken as not yet computed. The child assembly is computed on the
          // spot, which also stores the result on it.
          if (instance.ReferencedAssembly.GeometricSignature.Amount < 0)
          {
            childSig.Set( CalculateAssemblySignature( instance.ReferencedAssembly, recipe ) );
          }
          else
          {
            childSig.Set( instance.ReferencedAssembly.GeometricSignature );
          }
        }

        childSig.Centroid.Set( instance.Transform.TransformPosition( childSig.Centroid ) );
        childSig.PointOn.Set( instance.Transform.TransformPosition( childSig.PointOn ) );

        centroidSum.AddInPlace( childSig.Centroid );

        totalAmount += childSig.Amount;
        if (maxPointOnLength < childSig.PointOn.Length())
        {
          maxPointOnLength = childSig.PointOn.Length();
          pointOnAtMax.Set( childSig.PointOn );
        }
      }

      CadGeometricSignature signature = new CadGeometricSignature();

      // With no instances the centroid keeps its default value and Amount stays 0.
      int instantCount = assembly.InstanceCount;
      if (instantCount > 0)
      {
        signature.Centroid.Set( centroidSum.ScaleInPlace( 1.0 / instantCount ) );
      }

      signature.PointOn.Set( pointOnAtMax );
      signature.Amount = totalAmount;

      assembly.GeometricSignature = signature;

      return signature;
    }

    /// <summary>
    /// Only names of the form "New Assembly.&lt;guid&gt;" are looked up: exactly two non-empty
    /// dot-separated parts, the second a parseable Guid. The search runs through the arguments of
    /// the recipe's first RestructureProductCmd. The first matching argument wins, and its
    /// signature is copied into a new object.
    /// </summary>
    private static CadGeometricSignature TryToFindSignatureInRecipe( ICadEntity entity, IScriptDocument recipe )
    {
      if (recipe == null)
      {
        return null;
      }

      if (!entity.Name.StartsWith( "New Assembly." ))
      {
        return null;
      }

      string[] nameParts = entity.Name.Split( new[] { '.' }, StringSplitOptions.RemoveEmptyEntries );
      if (nameParts.Length != 2)
      {
        return null;
      }

      try
      {
        // Used only as a format check: the Guid constructor throws on a malformed string, and that
        // case returns null.
        Guid temporaryGuid = new Guid( nameParts[1] );
      }
      catch (Exception)
      {
        return null;
      }

      ICommand restructureCmd = recipe.FindFirstCommandWithName( "RestructureProductCmd" );
      if (restructureCmd == null)
      {
        return null;
      }

      foreach (IRestructureProductCmdArgs cmdArgs in restructureCmd.CommandArgsList)
      {
        // Assemblies match CREATE_ASSEMBLY arguments by the new assembly's name, and instances
        // match CREATE_INSTANCE arguments by the destination instance's name. Other combinations
        // are skipped.
        if (entity.TypeOfEntity == EntityType.ASSEMBLY &&
            cmdArgs.RestuctureAction == ERestructureAction.CREATE_ASSEMBLY)
        {
          if (cmdArgs.CreateAssembly_NewAssemblyFP.Name != entity.Name)
          {
            continue;
          }

          return new CadGeometricSignature( cmdArgs.CreateAssembly_NewAssemblyFP.Signature );
        }

        if (entity.TypeOfEntity == EntityType.GEOMETRIC_INSTANCE &&
            cmdArgs.RestuctureAction == ERestructureAction.CREATE_INSTANCE &&
            cmdArgs.CreateInstance_DestinationInstanceFP.Name == entity.Name)
        {
          return new CadGeometricSignature( cmdArgs.CreateInstance_DestinationInstanceFP.Signature );
        }
      }

      return null;
    }

    /// <summary>
    /// The arguments carry CommandName, "ImportCmd", not the "Import" name given to the base
    /// constructor.
    /// </summary>
    public override ICommandArgs CreateCommandArgs()
    {
      return new ImportCmdArgs( CommandName );
    }

    public override string CommandName { get { return "ImportCmd"; } }

    public override bool IncludeInMinimalRead
    {
      get { return true; }
    }
  }
}
