/*
 * Wraps one kernel session for its lifetime. The constructor starts it, and ShutDown, whether
 * called directly, through ReStartUp or through Dispose(true), tidies the kernel and frustrum
 * state, then destroys and frees the native session object and clears its pointer. Other members
 * build a root assembly named "root", turn an ArrayList of ids into a list for body combining, and
 * run per-body work over an assembly's bodies.
 */
using System;
using System.Collections.Generic;
using Selmevex.Core.Component.Cad.Framework;
using System.Collections;
using Selmevex.Core.Framework.Metadata;
using System.Runtime.InteropServices;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Parasolid
{
    public partial class CPkModel : IDisposable
    {
        #region Private Members
        /// <summary>
        /// Cleared by ShutDown; the null check there keeps a repeated ShutDown from destroying or
        /// deleting the same native object twice.
        /// </summary>
        private unsafe CSession* m_PkSession = null;
        private int m_pkVersionNumber;
        #endregion

        public CPkModel()
        {
            m_pkVersionNumber = 0;
            StartUp();
        }
        
        #region IDisposable Members
        private void ReleaseSession()
        {
            // Close down the internal Parasolid data structure. 
            ShutDown();
        }
        #endregion

        #region CPkModel Members
        public unsafe void ShutDown()
        {
            // Kernel and frustrum tidying come before the session object is destroyed, because the
            // frustrum tidy still takes the pointer. A failing status is logged and shutdown goes
            // on, unless CheckForError throws for 945 or 901.
            PkUtil.CheckForError(NativeMethods.PK_SESSION_tidy());
            PkUtil.CheckForError(NativeMethods.SHM_FRUSTRUM_tidy(m_PkSession));

            CSession* sessionPtr = m_PkSession;
            if (sessionPtr != null)
            {
                NativeMethods.DestroySession(sessionPtr);
                NativeMethods.delete(sessionPtr, 1ul);
            }

            m_PkSession = null;

            // Keeps this object reachable until the native calls above have finished with its
            // session pointer.
            System.GC.KeepAlive(this);
        }

        public void ReStartUp()
        {
            ShutDown();
            StartUp();
        }

        //
        // Function:
        //     Cleans up the current Parasolid model.
        // Returns:
        //     None
        //
        //
        public void SessionTidy()
        {
            PkUtil.CheckForError(NativeMethods.PK_SESSION_tidy());
            System.GC.KeepAlive(this);
        }



        //
        // Function:
        //     Creates the root assembly.
        // Returns:
        //     The new assembly
        //
        //
        public int CreateRootAssembly()
        {
            int inAssembly = CPkAssemblyLib.CreateAssembly();
            CPkAssemblyLib.SetName(inAssembly, "root");


            return inAssembly;
        }

        /// <summary>
        /// Each element is unboxed to int, so a non-int entry throws InvalidCastException; true is
        /// passed here, where CPkGeneralFeature passes false.
        /// </summary>
        public int CombineDisjointBodiesInSamePart(ArrayList inPartIds )
        {
            List<int> partIds = new List<int>();
            for (int i = 0; i < inPartIds.Count; ++i)
            {
                partIds.Add((int)inPartIds[i]);
            }
            return CPkPartLib.CombineDisjointBodiesInSamePart(partIds, true);
        }
        #endregion

        #region Private Members

        private void ScanRootAssembly( int inRootAssembly)
        {
        }

        private void ScanBody(int inBody, int indent)
        {
        }

        private void ScanAttribs(int partId, int indent)
        {
        }

        #endregion

        #region Debug Methods

        /// <summary>
        /// A failing deletion on one body is logged and the loop moves on to the next body, unless
        /// the status is 945 or 901.
        /// </summary>
        private void CombineMergeableFacesAndEdges(int inAssembly)
        {
            List<int> inParts = GetAllBodyIds(inAssembly);
            for (int i = 0; i < inParts.Count; ++i)
            {
                PkUtil.CheckForError(NativeMethods.PK_TOPOL_delete_redundant(inParts[i]));
            }

            System.GC.KeepAlive(this);
        }

        private void AttachPersistentIdAttributes(int inAssembly)
        {
            List<int> inParts = GetAllBodyIds(inAssembly);
            for (int i = 0; i < inParts.Count; ++i)
            {
                CPkPartLib.AttachSelmevexPersistentIdAttributes(inParts[i]);
            }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Only a true argument shuts the session down.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseSession();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
