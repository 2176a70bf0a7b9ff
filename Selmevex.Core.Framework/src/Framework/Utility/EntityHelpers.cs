using System;
using System.Collections.Generic;
using System.Globalization;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Names of entities for messages and logs.
    /// </summary>
    public static class EntityHelpers
    {
        /// <summary>
        /// A view is named by its published name, which is also recorded in listedViewNames.
        /// Other model entities use their own name, then their published name, then "id=N".
        /// </summary>
        public static string GetEntityName(ICadEntity entity, Dictionary<string, bool> listedViewNames)
        {
            if (entity == null)
            {
                return string.Empty;
            }

            if (entity is INamedView view)
            {
                string viewName = view.PublishedName ?? string.Empty;
                if (listedViewNames != null)
                {
                    listedViewNames[viewName] = true;
                }
                return viewName;
            }

            if (entity is ICadDagBase dagEntity)
            {
                if (!string.IsNullOrEmpty(dagEntity.Name))
                {
                    return dagEntity.Name;
                }
                if (!string.IsNullOrEmpty(dagEntity.PublishedName))
                {
                    return dagEntity.PublishedName;
                }
                return string.Format(CultureInfo.InvariantCulture, "id={0}", dagEntity.Id);
            }

            return entity.Name;
        }
    }
}
