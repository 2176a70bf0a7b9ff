/*
 * Holds a run of text together with the rectangles it occupies, both set once and exposed
 * read-only. The list is stored as passed in, so any later change to it by the caller shows
 * through RectList.
 */
using System;
using System.Collections.Generic;
using FloatRect = Selmevex.Core.Component.Cad.Interfaces.Documents.TextRect;
using Selmevex.Core.Component.Cad.Interfaces.Documents;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
	[Serializable]
	public class TextRegion : ITextRegion
	{
		private readonly string text;
		private readonly List<TextRect> rectList;

		public TextRegion(string text, List<TextRect> rectList)
		{ 
			this.text = text;
			this.rectList = rectList;
		}

		public string Text => text;

		public IEnumerable<TextRect> RectList => rectList;
	}
}
