using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Metadata;
using System.Runtime.CompilerServices;
using System.IO;
using Selmevex.Core.Component.Cad.Framework;

namespace Selmevex.Core.Component.Cad.Parasolid
{
    public partial class PkUtil
    {
        /// <summary>
        /// Keyed by part id, then by persistent id, giving a face id; it lives per instance, so a
        /// new PkUtil starts with an empty cache.
        /// </summary>
        private Dictionary<int, Dictionary<int, int>> pidToFaceCache;

        public PkUtil()
        {
            pidToFaceCache = new Dictionary<int, Dictionary<int, int>>();
        }

        public static string StripOffFileExtension(string inFileName)
        {
            // Keeps the directory and drops only the last extension, so "a/b.x_t" gives "a/b" and
            // "a/b.c.x_t" gives "a/b.c".
            return Path.Combine(Path.GetDirectoryName(inFileName), Path.GetFileNameWithoutExtension(inFileName));
        }

        #region Static Methods
     
        /// <summary>
        /// Gets the last error and writes it to the console.
        /// </summary>
        /// <param name="inErrorCode">The error code. 0 indicates success, any other value indicates an error</param>
        /// <returns>True if the call was not successful</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool CheckForError(int inErrorCode)
        {
            // The call was not successful.
            if (inErrorCode != 0)
            {
                // The message is read before any throw, so it is printed even for the two codes
                // that end in an exception.
                string errorMsg = GetLastError();

                Console.WriteLine("CheckForError " + errorMsg);
                // Code 945 ends the operation by throwing OperationCanceledException and code 901
                // by throwing ApplicationException; every other nonzero code only returns true.
                if (inErrorCode == 945)
                {
                    throw new OperationCanceledException("ParasolidAborted");
                } else if (inErrorCode == 901)
                {
                    throw new ApplicationException("Out of memory performing kernel operation.");
                }
                return true;
            }

            // The call was successful
            return false;
        }

      
        /// <summary>
        /// Reads the integer attribute named XT_ENTITY_ID; despite the parameter name, edge ids are
        /// passed here too.
        /// </summary>
        public static int GetXTEntityId(int inFaceId)
        {
            return GetIdAttribute(inFaceId, "XT_ENTITY_ID");
        }
        #endregion
    }
}
