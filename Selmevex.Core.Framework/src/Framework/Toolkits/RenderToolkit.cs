/*
 * Holds one shared document and passes it to an optional renderer; the stored document changes
 * only when there is no renderer or the renderer accepts it.
 */
using System;
using Selmevex.Core.Component.Render.Implementation.Toolkits;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Toolkits
{
    /// <summary>The render toolkit: holds the shown document and hands it to the render target.</summary>
    public class RenderToolkit : IRenderToolkit
    {
        private static RenderToolkit cachedCopy;
        private ICadDocument document;

        /// <summary>The one toolkit of the program.</summary>
        public static RenderToolkit GetCachedCopy()
        {
            // Created on the first call and reused afterwards, so every caller shares one document
            // and render target.
            return cachedCopy ?? (cachedCopy = new RenderToolkit());
        }

        public IRenderer RenderTarget { get; set; }

        public bool IgnoreDocumentUpdateNotifications { get; set; }

        public ICadDocument GetDocument()
        {
            return document;
        }

        public bool SetDocument(ICadDocument newDocument)
        {
            // A refusal keeps the previous document and returns false.
            if (RenderTarget != null && !RenderTarget.SetDocument(newDocument))
            {
                return false;
            }

            document = newDocument;
            return true;
        }
    }
}
