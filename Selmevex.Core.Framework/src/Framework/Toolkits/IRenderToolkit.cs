using System;
using System.Collections.Generic;
using Selmevex.Core.Component.Render.Implementation.Toolkits;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Toolkits
{
    /// <summary>Gives the workstation's renderer its document.</summary>
    public interface IRenderToolkit
    {
        /// <summary>The renderer the document is drawn by.</summary>
        IRenderer RenderTarget { get; set; }

        /// <summary>While true, document updates are not passed to the renderer.</summary>
        bool IgnoreDocumentUpdateNotifications { get; set; }

        ICadDocument GetDocument();

        /// <summary>Shows the document (null empties the scene); false when the renderer refused it.</summary>
        bool SetDocument(ICadDocument document);
    }
}
