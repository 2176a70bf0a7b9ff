/*
 * Lets a caller pause and resume updates of a tree control around a batch of changes.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.CustomEventArgs;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;

namespace Selmevex.Core.Framework.Utility
{
    public interface ISelmevexTreeControlObsolete
    {
        void PauseUpdates();

        /// <summary>
        /// Ends a pause begun by PauseUpdates.
        /// </summary>
        void ResumeUpdates();
    }
}
