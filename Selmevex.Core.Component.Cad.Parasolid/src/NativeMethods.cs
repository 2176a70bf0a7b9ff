using System;
using System.Runtime.InteropServices;
using PkKernel;
using Selmevex.Core.Framework.Metadata;

namespace Selmevex.Core.Component.Cad.Framework
{
    /// <summary>
    /// The kernel entry points the managed side of the wrappers calls directly: managed calls into
    /// the kernel interface (PkKernel) where native calls stood, plus the native session object's
    /// life cycle.
    /// </summary>
    internal static unsafe class NativeMethods
    {
        /// <summary>
        /// Upper bound on removal passes in DeleteConvexInnerLoopsOnRegularPart.
        /// </summary>
        internal const int MaxConvexLoopDeletions = 10;

        internal static int PK_SESSION_tidy()
        {
            return PK.SESSION_tidy();
        }

        internal static int PK_TOPOL_delete_redundant(int inBody)
        {
            return PK.TOPOL_delete_redundant(inBody);
        }

        internal static int PK_INSTANCE_change_part(int inInstance, int inPart)
        {
            return PK.INSTANCE_change_part(inInstance, inPart);
        }

        /// <summary>
        /// Allocates the session object and starts the kernel session; the frustrum (the file
        /// callbacks) is opened with it.
        /// </summary>
        internal static CSession* CreateSession()
        {
            CSession* session = (CSession*)Marshal.AllocHGlobal(sizeof(CSession));
            session->Started = PK.SESSION_start() == PK.NoErrors ? 1 : 0;
            session->FrustrumOpen = session->Started;
            if (session->Started == 0)
            {
                Marshal.FreeHGlobal((IntPtr)session);
                throw new ApplicationException("The geometry kernel session could not be started.");
            }

            return session;
        }

        /// <summary>
        /// Closes the frustrum of a session; a null session is an error.
        /// </summary>
        internal static int SHM_FRUSTRUM_tidy(CSession* inSession)
        {
            if (inSession == null)
            {
                return PK.ErrorNotRunning;
            }

            inSession->FrustrumOpen = 0;
            return PK.NoErrors;
        }

        /// <summary>
        /// Stops the kernel session the object started.
        /// </summary>
        internal static void DestroySession(CSession* inSession)
        {
            if (inSession->Started != 0)
            {
                PK.SESSION_stop();
                inSession->Started = 0;
            }
        }

        /// <summary>
        /// Frees the memory of a session object.
        /// </summary>
        internal static void delete(CSession* inSession, ulong inSize)
        {
            Marshal.FreeHGlobal((IntPtr)inSession);
        }
    }
}
