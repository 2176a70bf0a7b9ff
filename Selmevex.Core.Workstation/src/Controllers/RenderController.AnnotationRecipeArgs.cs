/*
 * Links annotation occurrences in the 3D view back to the recipe arguments that created them. The
 * first method finds the argument that added an overlay text box. The second writes a moved or
 * edited 3D annotation into the argument found for a GD&T occurrence, regenerates that argument
 * and flags the project as unsaved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Globalization;
using System.Diagnostics;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Component.UI;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Component.UI.Implementation.CommonControls.Render;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Component.UI.Interfaces;
using Selmevex.Core.Component.UI.Implementation;
using Selmevex.Core.Framework.Documents.Animation;
using Selmevex.Core.Framework.Utility.CustomEventArgs;
using Selmevex.Core.Workstation.Interfaces;
using RenderMode = Selmevex.Core.Framework.Utility.RenderMode;
using EEntityType = Selmevex.Core.Framework.Utility.EntityType;

namespace Selmevex.Core.Workstation.Controllers
{
    public partial class RenderController
    {
        /// <summary>The recipe argument that added the overlay text box of the occurrence, null when none.</summary>
        IAddOverlayTextBoxCmdArgs GetCommandRunningAssociatedWithCadOverlayTextBoxOccurrence(ICadOverlayTextBoxOccurrence graphNode)
        {
            // The result is null when the recipe has no command with this name, when that command
            // is not an overlay text box command, or when none of its arguments has the
            // occurrence's ActionId.
            return (this.CadScriptDocument.FindFirstCommandWithName("AddOverlayTextBoxCmd") as IAddOverlayTextBoxCmd)?.GetCommandArgByActionId(graphNode.ActionId) as IAddOverlayTextBoxCmdArgs;
        }

        /// <summary>
        /// Keeps a moved or edited 3D annotation in the recipe: the argument that added it takes
        /// the annotation and only that argument is regenerated; the project is then unsaved.
        /// </summary>
        void CorrectAutomaticPlacementOfTextLocation(IAnnotation3d annotation3D, ICadGdtOccurrence graphNode)
        {
            var args = this.GetCommandRunningAssociatedWithGdtOccurrence(graphNode);
            // With either value missing nothing is regenerated, and the project's saved state is
            // left as it was.
            if (args == null || annotation3D == null)
            {
                return;
            }

            // The annotation is assigned only when it is a different instance. An instance that
            // was edited in place is already held by the argument.
            if (!ReferenceEquals(args.Annotation3D, annotation3D))
            {
                args.Annotation3D = annotation3D;
            }

            // Regeneration runs even when no assignment happened, so edits made inside the same
            // annotation object still reach the recipe.
            this.CadScriptDocument.RegenerateSingleArg(args.ActionId, new ProgressTracker());
            this.appCtrl.SetVariableInCommandContainer("IsProjectSaved", false);
        }
    }
}
