using System.Drawing;
using System.Drawing.Drawing2D;

namespace Selmevex.Core.Solidworks.Addin.Properties
{
	/// <summary>
	/// The progress animation's pictures (72x70): a ring of four marks on a plain background, and
	/// one picture per frame with the top, right, bottom or left mark lit.
	/// </summary>
	internal static class Resources
	{
		private const int Width = 72;
		private const int Height = 70;
		private static Bitmap background, top, right, bottom, left;

		internal static Bitmap progressbackground => background ?? (background = Draw(-1));

		internal static Bitmap progresstop => top ?? (top = Draw(0));

		internal static Bitmap progressright => right ?? (right = Draw(1));

		internal static Bitmap progressbottom => bottom ?? (bottom = Draw(2));

		internal static Bitmap progressleft => left ?? (left = Draw(3));

		/// <summary>
		/// The background (lit = -1: the four marks unlit on white) or one frame (the lit mark
		/// only, on a transparent ground, to lie over the background).
		/// </summary>
		private static Bitmap Draw(int lit)
		{
			var bitmap = new Bitmap(Width, Height);
			using (var graphics = Graphics.FromImage(bitmap))
			{
				graphics.SmoothingMode = SmoothingMode.AntiAlias;
				graphics.Clear(lit < 0 ? Color.White : Color.Transparent);
				var centres = new[] { new Point(36, 14), new Point(58, 35), new Point(36, 56), new Point(14, 35) };
				for (int i = 0; i < centres.Length; i++)
				{
					if (lit >= 0 && i != lit)
						continue;
					using (var brush = new SolidBrush(lit < 0 ? Color.Gainsboro : Color.SteelBlue))
						graphics.FillEllipse(brush, centres[i].X - 9, centres[i].Y - 9, 18, 18);
				}
			}
			return bitmap;
		}
	}
}
