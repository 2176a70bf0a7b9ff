using System;
using System.Data.SqlClient;
using System.Runtime.InteropServices;

using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Component.Automation.Implementation.Documents
{
	/// <summary>
	/// A conversion recipe. A fresh instance gets a new random id.
	/// </summary>
	public class Recipe : CoreDatabaseDocument
	{
        #region Recipe data fields

        /// <summary>
        /// The Id of this specific Recipe
        /// </summary>
        private Guid recipeId = Guid.NewGuid();
        /// <summary>
        /// Only setting the Id marks the document dirty. Changes to the name, contents or temporary
        /// flag do not.
        /// </summary>
        public override Guid Id { get { return recipeId; } set { this.SetDirty(); recipeId = value; } }

        /// <summary>
        /// The name of this recipe
        /// </summary>
        private string recipeName;
        public string Name { get { return recipeName; } set { recipeName = value; } }

        /// <summary>
        /// The contents of this recipe: It is the xml format
        /// </summary>
        private string recipeContents;
        /// <summary>
        /// Holds the recipe as XML text. It is not parsed here.
        /// </summary>
        public string Contents { get { return recipeContents; } set { recipeContents = value; } }

        /// <summary>
        /// A flag to mark if this recipe is only temporary
        /// </summary>
        private bool isTemporary;
        public bool IsTemporary { get { return isTemporary; } set { isTemporary = value; } }


        /// <summary>
        /// ToString implements the string conversion of a Recipe
        /// </summary>
        public override string ToString ()
        {
            return recipeName;
        }

        #endregion
    }
}
