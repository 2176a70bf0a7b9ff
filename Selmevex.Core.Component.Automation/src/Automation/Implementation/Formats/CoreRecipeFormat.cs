/*
 * Stores and loads Recipe documents in a database through an IDatabaseConnector. Ordinary recipes
 * live in the recipes table and temporary ones in temp_recipes, with the same three columns.
 * Saving inserts or updates according to the recipe's IsPersisted and IsDirty flags, then marks it
 * clean and persisted. Loading builds recipes marked the same way, so saving a loaded recipe
 * without changes issues no SQL. A single lookup by id falls back to the temporary table, while
 * listing and iteration read only the permanent table; non-database connectors raise
 * NotSupportedException.
 */
namespace Selmevex.Core.Component.Automation.Implementation.Formats
{
   using System;
   using System.Collections;
   using Selmevex.Core.Component.Automation.Implementation.Documents;
   using Selmevex.Core.Framework.Documents;
   using Selmevex.Core.Framework.Formats;
   using Selmevex.Core.Framework.Connectors;

   public class CoreRecipeFormat : CoreFormat
   {
      /// <summary>
      /// The readers below take row values by index 0, 1 and 2, which relies on the column order
      /// recipe_pk, name, contents.
      /// </summary>
      private const string SQL_SELECTRECIPES = "select recipe_pk, name, contents from recipes";
      private const string SQL_INSERTRECIPE = "insert into recipes (recipe_pk, name, contents) values (@recipe_pk, @name, @contents)";
      private const string SQL_UPDATERECIPE = "update recipes set name=@name, contents=@contents where recipe_pk = @recipe_pk";
      private const string SQL_DELETERECIPE = "delete from recipes where recipe_pk = @recipe_pk";

      /// <summary>
      /// These mirror the statements above for temp_recipes; a recipe's IsTemporary flag picks
      /// between the two sets when saving or deleting.
      /// </summary>
      private const string SQL_SELECTTEMPRECIPES = "select recipe_pk, name, contents from temp_recipes";
      private const string SQL_INSERTTEMPRECIPE = "insert into temp_recipes (recipe_pk, name, contents) values (@recipe_pk, @name, @contents)";
      private const string SQL_UPDATETEMPRECIPE = "update temp_recipes set name=@name, contents=@contents where recipe_pk = @recipe_pk";
      private const string SQL_DELETETEMPRECIPE = "delete from temp_recipes where recipe_pk = @recipe_pk";

      public CoreRecipeFormat()
      {
      }

      /// <summary>
      /// A new FormatId is built on every read, each time from the same fixed GUID and name.
      /// </summary>
      public override FormatId Id => new FormatId(new Guid("A59C8B0A-6812-4b47-BA96-C4E8051FB8EA"), "CoreRecipeFormat");

      public override string GetPopularName()
      {
         return "CoreRecipeFormat";
      }

      public override uint GetFormatGroupType()
      {
         return 2;
      }

      public override bool SaveDocument(
         object document, 
         IDataConnector dataConnector, 
         ProgressTracker progressTracker)
      {
         int result = 0;
         bool doSave= true;
         // Anything other than a Recipe, including null, reaches the generic exception at the end
         // of the method.
         Recipe recipe = document as Recipe;
         if (recipe != null)
         {
            if (dataConnector.GetDataConnectorType() == DataConnectorType.Database)
            {
               Hashtable parameters = new Hashtable()
                                         {
                                             { "@recipe_pk", recipe.Id },
                                             { "@name", recipe.Name },
                                             { "@contents", recipe.Contents }
                                         };
               // A recipe that has not been persisted is inserted. A persisted one is updated only
               // when dirty, and a persisted clean one is skipped with doSave cleared.
               if (!recipe.IsPersisted)
               {
                  result = ((IDatabaseConnector)dataConnector).NonQuery(recipe.IsTemporary ? SQL_INSERTTEMPRECIPE : SQL_INSERTRECIPE, parameters);
               }
               else
               {
                  if (recipe.IsDirty)
                  {
                     result = ((IDatabaseConnector)dataConnector).NonQuery(recipe.IsTemporary ? SQL_UPDATETEMPRECIPE : SQL_UPDATERECIPE, parameters);
                  }
                  else
                  {
                     doSave = false;
                  }
               }

               // The flags are reset on every database path, including the skipped one, so the
               // next save of an unchanged recipe runs nothing.
               recipe.IsDirty = false;
               recipe.IsPersisted = true;
            }
            else
            {
               throw new NotSupportedException();
            }
         }
         else
         {
            throw new Exception("Can only use Recipe documents when saving using the Recipe format.");
         }

         // Returns true when the statement touched at least one row or when no save was needed.
         // For example, a persisted clean recipe returns true with no SQL run, while an update
         // that matches no row returns false.
         return ((result != 0) || (!doSave)); 
      }

      public override ArrayList RetrieveDocuments(Hashtable filters, IDataConnector dataConnector)
      {
         // The filters argument does not narrow this query. Every row of the permanent recipes
         // table becomes a clean, persisted Recipe whose IsTemporary is not set.
         ArrayList recipes = new ArrayList();

         IDatabaseConnector dbConnector = dataConnector as IDatabaseConnector;
         if (dbConnector != null)
         {
            ArrayList rows = dbConnector.Query(SQL_SELECTRECIPES, new Hashtable());
            foreach (Hashtable row in rows)
            {
               var recipe = new Recipe
               {
                  Id = (Guid) row[0],
                  Name = (string)row[1],
                  Contents = (string)row[2],
                  IsDirty = false,
                  IsPersisted = true
               };
               recipes.Add(recipe);
            }
         }
         else
         {
            throw new NotSupportedException();
         }

         return recipes;
      }

      /// <summary>
      /// Passes the id and name of each permanent recipe to the callback without building Recipe
      /// objects or reading contents. The callback returns false to stop the loop early.
      /// </summary>
      public void IterateRecipes(IDataConnector dataConnector, Func<Guid, string, bool> recipeObjectFunc)
      {

         IDatabaseConnector dbConnector = dataConnector as IDatabaseConnector;
         if (dbConnector != null)
         {
            ArrayList rows = dbConnector.Query(SQL_SELECTRECIPES, new Hashtable());
            foreach (Hashtable row in rows)
            {
               Guid id = (Guid)row[0];
               string name = (string)row[1];

               if (!recipeObjectFunc(id, name))
               {
                  break;
               }
            }
         }
         else
         {
            throw new NotSupportedException();
         }
      }

      public override IDocument RetrieveDocument(Hashtable filters, IDataConnector dataConnector)
      {
         Recipe recipe = null;

         IDatabaseConnector dbConnector = dataConnector as IDatabaseConnector;
         if (dbConnector != null)
         {
            bool isTemp = false;
            Hashtable parameters = new Hashtable();
            string sql = SQL_SELECTRECIPES;
            // The GUID filter wins over the NAME filter; with neither, the unfiltered select runs
            // and its first row is used.
            if (filters[FilterHashKeys.GUID] != null)
            {
               parameters.Add("@guid", filters[FilterHashKeys.GUID]);
               sql += " where recipe_pk = @guid";
            }
            else if (filters[FilterHashKeys.NAME] != null)
            {
               parameters.Add("@name", filters[FilterHashKeys.NAME]);
               sql += " where name = @name";
            }

            ArrayList rows = dbConnector.Query(sql, parameters);
            // Only a GUID lookup that finds nothing in recipes retries against temp_recipes,
            // reusing the same @guid parameter; a lookup by name never reaches the temporary
            // table.
            if ((rows.Count == 0) && (filters[FilterHashKeys.GUID] != null))
            {
               isTemp = true;
               sql = "select recipe_pk, name, contents from temp_recipes where recipe_pk = @guid";
               rows = dbConnector.Query(sql, parameters);
            }

            // Only the first row becomes a Recipe, and IsTemporary records which table it came
            // from; when no query returns a row, the method returns null.
            foreach (Hashtable row in rows)
            {
               recipe = new Recipe
               {
                  Id = (Guid)row[0],
                  Name = (string)row[1],
                  Contents = (string)row[2],
                  IsTemporary = isTemp,
                  IsDirty = false,
                  IsPersisted = true
               };
               break;
            }
         }
         else
         {
            throw new NotSupportedException();
         }

         return recipe;
      }

      public override bool DeleteDocument(
         IDocument document, 
         IDataConnector dataConnector)
      {
         bool result;

         var databaseConnector = dataConnector as IDatabaseConnector;
         if (databaseConnector != null)
         {
            // Only IDatabaseDocument is checked before the document is treated as a Recipe, whose
            // IsTemporary flag selects the table to delete from.
            if (document is IDatabaseDocument)
            {
               Recipe recipe = (Recipe)document;
               result = DeleteRecipe(recipe.Id, recipe.IsTemporary, databaseConnector);
            }
            else
            {
               throw new Exception("Database operations cannot be run with non IDatabaseDocuments.");
            }
         }
         else
         {
            throw new NotSupportedException();
         }

         return result;
      }

      /// <summary>
      /// Needs only an id and the temporary flag, not a document. Returns true when at least one
      /// row was removed.
      /// </summary>
      public static bool DeleteRecipe(Guid recipeId, bool recipeIsTemporary, IDatabaseConnector databaseConnector)
      {
         var parameters = new Hashtable { { "@recipe_pk", recipeId } };
         return databaseConnector.NonQuery(recipeIsTemporary ? SQL_DELETETEMPRECIPE : SQL_DELETERECIPE, parameters) != 0;
      }

      public sealed override int ReadBit => 0;
      public sealed override int WriteBit => 0;
   }
}
