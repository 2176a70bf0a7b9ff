/*
 * Validates, removes, refreshes and edits attribute suppression for one import step of a project
 * recipe, on top of the shared file-strategy base. ErrorText checks the import arguments (files
 * exist, the chosen format can read them and is ready) and returns an empty string when nothing is
 * wrong. The attribute editor builds per-object-type lists from the attributes this import's
 * action created plus its recorded suppressions, hands them to a view, and on commit rewrites the
 * suppression list, strips suppressed attributes from entities and object types, marks the project
 * dirty and re-runs any queries. The view is held in a static property so a caller can supply its
 * own instance; otherwise a window is created per edit and dropped afterwards.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Selmevex.Core.Component.UI.Interfaces;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using System;
using Selmevex.Core.Framework.Factory;
using System.IO;
using Selmevex.Core.Framework.Formats;
using System.Linq;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.Interfaces;

namespace Selmevex.Core.Workstation.Controllers
{
    public class ImportFileStrategy : FileStrategy
    {
        public ImportFileStrategy( ICadBaseController appController ,
                                 WorkspaceItem             item ,
                                 ICadScriptDocument        recipe ,
                                 IScriptDocument           commandContainer ,
                                 IUserInputService         userInputService ,
                                 IEnumerable<IFormat>      allFormats )
            : base( appController ,
                    FileDirection.Import ,
                    item ,
                    recipe ,
                    commandContainer ,
                    userInputService ,
                    allFormats )
        {
        }

        public override string ErrorText
        {
            get
            {
                IImportExportCmdArgs importArgs = (IImportExportCmdArgs)PreprocessedArgs;

                // The filename argument may encode several paths in one string; it is split so
                // each file is checked on its own, otherwise it is treated as a single path.
                var filenames = MultiFilenameHelpers.IsMultiFileEncodedString(importArgs.Filename)
                    ? MultiFilenameHelpers.DecodeMultipleFilenames( importArgs.Filename ).Select( s => s ).ToArray()
                    : new[] { importArgs.Filename };
                var errorText  = "";
                foreach ( var filename in filenames )
                {
                    if ( !File.Exists( filename ) )
                    {
                        errorText += "File '" + filename + "' does not exist.";
                    }
                }
                // Missing files are reported on their own and stop here, so format checks never
                // run against paths that do not exist.
                if ( errorText != "" )
                {
                    return errorText;
                }

                // Format checks run only when the arguments name a specific format; with
                // FormatId.InvalidId, only file existence is validated.
                if ( importArgs.SpecifiedFormatId != FormatId.InvalidId )
                {
                    // A lookup that fails or yields a format that is not an ICadFileFormat both
                    // end in the same "not available" message.
                    var cadFileFormat = CoreToolkitFactory.Instance.GetFormat( importArgs.SpecifiedFormatId ) as ICadFileFormat;
                    if ( cadFileFormat == null )
                    {
                        return "The specified file format is not available (it might not be licensed).";
                    }
                    var formatName = cadFileFormat.GetPopularName();

                    // Messages are appended without separators, so with two unreadable files and a
                    // format that is not ready the result holds three sentences in one string.
                    foreach ( var filename in filenames )
                    {
                        if ( !cadFileFormat.CanHandleImportFile( filename ) )
                        {
                            errorText += "The file '" + Path.GetFileName( filename ) + "' cannot be opened by the file format '" + formatName + "'. Try using Browse to change the file type.";
                        }
                    }

                    if ( !cadFileFormat.IsReadyForUse() )
                    {
                        errorText += "The file format '" + formatName + "' is not ready for use. Please check the installation instructions.";
                    }
                }
                // An empty string means the arguments passed every check.
                return errorText;
            }
        }

        public override void Remove()
        {
            // The last remaining import cannot be removed here; the user is told to start a new
            // project instead.
            if ( Recipe.ImportCount == 1 )
            {
                UserInputService.ShowInformationMessage( "To remove all imports, please create a new project." );
                return;
            }
            var importArgs = (IImportExportCmdArgs)Item.CommandArgs;
            // Only an explicit yes removes the import; any other answer leaves the recipe
            // unchanged.
            if ( UserInputService.AskYesNoQuestion( "Are you sure you want to remove the import '" + importArgs.Description + "'?" ,
                                                    "Remove Import?" ) == true )
            {
                AppController.RemoveImportCmd( importArgs , new ProgressTracker() );
            }
        }

        public override void Refresh()
        {
            // Trans_RefreshImport reads the target import from the SelectedImportActionId
            // variable, so it must be set before the command runs.
            CommandContainer.SetVariable( "SelectedImportActionId" , Item.CommandArgs.ActionId );
            try
            {
                CommandContainer.ExecuteCommand( "Trans_RefreshImport" );
            }
            finally
            {
                // Resetting to -1 in finally clears the selection even when the command throws, so
                // later commands do not act on a stale import.
                CommandContainer.SetVariable( "SelectedImportActionId" , -1 );
            }
        }

        public override void EditImportedAttributes()
        {
            EditAndRemoveImportedAttributes();
        }

        /// <summary>
        /// When a caller assigns this, the editor uses that view and leaves it in place; when null,
        /// a window is created for one edit and the property is cleared again afterwards.
        /// </summary>
        public static ISuppressAttributesView SuppressAttributesView { get; set; }

        private void EditAndRemoveImportedAttributes()
        {
            var firstTimeForClass = InitializeAttributeListForSuppression();
            var suppressionListsByDynamicObjectId = new Dictionary<IDynamicObjectType, BindingList<AttributeSuppressionItem>>();

            bool privateInstance = false;
            if ( SuppressAttributesView == null )
            {
                SuppressAttributesView = new SuppressedAttributesWindow();
                privateInstance = true;
            }

            // Workspace, occurrence and component-occurrence types are not offered in the view, so
            // nothing for them is shown or committed.
            foreach ( var keyValue in firstTimeForClass )
            {
                if ( keyValue.Key == StandardDynamicObjectTypes.WorkspaceType  ||
                     keyValue.Key == StandardDynamicObjectTypes.OccurrenceType ||
                     keyValue.Key == StandardDynamicObjectTypes.ComponentOccurrenceType )
                {
                    continue;
                }

                // Suppressed attributes sort first, then by ordinal name within each group: (b,
                // not suppressed), (a, suppressed), (c, suppressed) becomes a, c, b.
                keyValue.Value.Sort( ( a , b ) =>
                    {
                        if ( a.IsSuppressed && !b.IsSuppressed )
                        {
                            return -1;
                        }
                        if ( !a.IsSuppressed && b.IsSuppressed )
                        {
                            return 1;
                        }
                        return string.Compare( a.AttributeName , b.AttributeName , StringComparison.Ordinal );
                    } );
                // The BindingList wraps the sorted list, and the same instance is given to the
                // view and kept in the dictionary, so the commit loop below reads whatever the
                // user changed.
                suppressionListsByDynamicObjectId[keyValue.Key] = new BindingList<AttributeSuppressionItem>( keyValue.Value );
                SuppressAttributesView.AddCategory( keyValue.Key.DisplayName , suppressionListsByDynamicObjectId[keyValue.Key] );
            }

            // Nothing is written back unless the view reports that changes are to be committed.
            if ( SuppressAttributesView.CommitChanges )
            {
                // Attributes referenced elsewhere in the recipe are collected into a set keyed by
                // object type id and display name, so a name can be checked for use in constant
                // time.
                var usages = AttributeUsageHelper.GetAttributeUsages( Recipe );
                var usageDictionary = new Dictionary<SuppressedAttributeRecipeInfo, bool>();
                foreach ( var usage in usages )
                {
                    var info = new SuppressedAttributeRecipeInfo( usage.ObjectTypeId , usage.AttributeDisplayName );
                    usageDictionary[info] = true ;
                }
                ( (IImportExportCmdArgs)Item.CommandArgs ).ClearSuppressedAttributes();
                foreach ( var keyValue in suppressionListsByDynamicObjectId )
                {
                    foreach ( var item in keyValue.Value )
                    {
                        if ( item.IsSuppressed )
                        {
                            var info = new SuppressedAttributeRecipeInfo( keyValue.Key.Id , item.AttributeName );
                            // An attribute still in use is not added to the list, even if it was
                            // suppressed before, and the user sees one error per such attribute.
                            if ( !usageDictionary.ContainsKey( info ) )
                            {
                                ((IImportExportCmdArgs)Item.CommandArgs).AddSuppressedAttribute(info);
                            }
                            else
                            {
                                // The matching usage is fetched again only to show its description
                                // in the error.
                                var usage = usages.First( u => u.ObjectTypeId == info.ObjectTypeID && u.AttributeDisplayName == info.AttributeName );
                                UserInputService.ShowErrorMessage( $"The attribute '{item.AttributeName}' is currently in use:  {usage.Description}" , "Cannot suppress attribute" );
                            }
                        }
                    }
                }
                // The entities and object types are cleaned up after the suppression list is
                // final, because RemoveImportedAttributes reads that list from the command
                // arguments.
                RemoveImportedAttributes();
                SetProjectDirty();
                // Queries are refreshed only when the recipe has any, and the scene is redrawn
                // afterwards so results reflect the removed attributes.
                if ( Recipe.Queries.Any() )
                {
                    Recipe.RefreshQueries( AppController.CadProduct , new ProgressTracker() , true );
                    AppController.GetVariableFromCommandContainer<ICoreRenderer>( "RenderView" ).RedrawScene();
                    UserInputService.HandlePostToolApply( CoreScriptOutputArgs.SucceededArgs , true );
                }
            }

            if ( privateInstance )
            {
                SuppressAttributesView = null;
            }
        }

        private void RemoveImportedAttributes()
        {
            var args = (IImportExportCmdArgs)Item.CommandArgs;
            var actionId = args.ActionId;
            // Only workspace, instance and GD&T entities created by this import's action are
            // updated.
            var changedEntities = AppController.CadProduct.EntitiesByActionId( actionId , EntityType.CADWorkspace | EntityType.CADInstance | EntityType.CADGDT );
            // Suppressed names are gathered up front for the three types whose entities are
            // processed, so each entity looks up its own type's list once.
            var suppressedAttributes = new Dictionary<DynamicObjectTypeId, IList<string>>( 3 )
                                       {
                                           { StandardDynamicObjectTypes.ComponentType.Id , args.GetSuppressedAttributes(StandardDynamicObjectTypes.ComponentType.Id) },
                                           { StandardDynamicObjectTypes.InstanceType.Id , args.GetSuppressedAttributes(StandardDynamicObjectTypes.InstanceType.Id) },
                                           { StandardDynamicObjectTypes.GdtType.Id , args.GetSuppressedAttributes(StandardDynamicObjectTypes.GdtType.Id) }
                                       };
            foreach ( ICadEntity entity in changedEntities )
            {
                // Each entity finishes its import for this action with the suppressed names for
                // its object type passed in.
                entity.FinishAttributeImport( actionId , suppressedAttributes[entity.ObjectType.Id], false );
            }
            // Then remove suppressed attribute values
            foreach ( IDynamicObjectType objectType in StandardDynamicObjectTypes.AllTypes )
            {
                // Types outside the three gathered above, or with no list, give null and are
                // skipped.
                suppressedAttributes.TryGetValue( objectType.Id , out var attrNames );
                if ( attrNames != null )
                {
                    foreach ( var attributeName in attrNames )
                    {
                        // Imported attributes are identified by the shared imported-attribute id
                        // base plus the attribute name, scoped to this import's action id.
                        objectType.RemoveAttributeWithActionIdAndAttributeId( actionId , new DynamicAttributeId( DynamicAttributeId.ImportedAttributeIdBase , attributeName ) );
                    }
                }
            }
        }

        private Dictionary<IDynamicObjectType , List<AttributeSuppressionItem>> InitializeAttributeListForSuppression()
        {
            var suppressionItemsByObjectType = new Dictionary<IDynamicObjectType , List<AttributeSuppressionItem>>();
            // Every standard object type gets an entry, even when empty, so the indexer below
            // finds a list for any type that TypeById returns from this set.
            foreach ( IDynamicObjectType objectType in StandardDynamicObjectTypes.AllTypes )
            {
                List<AttributeSuppressionItem> suppressionItems = new List<AttributeSuppressionItem>();
                suppressionItemsByObjectType.Add( objectType , suppressionItems );
                foreach ( IDynamicAttributeType attributeType in objectType.Attributes )
                {
                    // Only attributes created by this import's action are listed, all starting as
                    // not suppressed.
                    if ( attributeType.HasCreatingActionId( Item.CommandArgs.ActionId ) )
                    {
                        suppressionItems.Add( new AttributeSuppressionItem( attributeType.DisplayName , false ) );
                    }
                }
            }
            // Recorded suppressions are merged in: a name already listed is marked suppressed, and
            // a name not among the type's current attributes is added as a suppressed item so it
            // can still be shown and unchecked.
            foreach ( SuppressedAttributeRecipeInfo recipeInfo in ( (IImportExportCmdArgs)Item.CommandArgs ).SuppressedAttributes )
            {
                var objectType = StandardDynamicObjectTypes.TypeById( recipeInfo.ObjectTypeID );
                // Suppressions whose object type id no longer resolves are ignored.
                if ( objectType != null )
                {
                    var existingItems = suppressionItemsByObjectType[objectType];
                    string suppressAttrName = recipeInfo.AttributeName;
                    AttributeSuppressionItem item = existingItems.FirstOrDefault( a => a.AttributeName == suppressAttrName );
                    if ( item == null )
                    {
                        existingItems.Add( new AttributeSuppressionItem( suppressAttrName , true ) );
                    }
                    else
                    {
                        item.IsSuppressed = true;
                    }
                }
            }
            return suppressionItemsByObjectType;
        }
    }
}
