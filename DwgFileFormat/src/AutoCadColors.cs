/*
 * Translates between AutoCAD colour-index numbers and packed 32-bit colours through a fixed lookup
 * table whose row number is the index and whose three columns hold component bytes. ConvertAci2Rgb
 * reads a row and packs it, ConvertRgbToAci scans the rows for a packed colour's bytes, and
 * GetColor picks between the table and the colour's own components depending on how the AutoCAD
 * colour is defined. Both directions share one byte layout, so a colour built from row i converts
 * back to the first row holding the same bytes. The only shared state is the read-only table, so
 * the methods may be called in any order.
 */
using System;
using Selmevex.Core.Framework.Utility.Math;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Microsoft.Extensions.Logging;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Stateless helper: every member is static and the table is never written after type
    /// initialisation.
    /// </summary>
    public static class AutoCadColors
    {
		#region AutoCAD color index and RGB color reference 
		/// <summary>
		/// Row i is the entry for colour index i. Column 0 goes to byte 2 of the packed value,
		/// column 1 to byte 1 and column 2 to byte 0. Some rows repeat the same bytes, for example
		/// rows 1 and 10, and rows 0 and 7.
		/// </summary>
		private static readonly byte[,] aci2rgb = new byte[,]
		{
			{	0   ,   0,   0	},
			{	255 ,   0,   0	},
			{	255 , 255,   0	},
			{	0   , 255,   0	},
			{	0   , 255, 255  },
			{	0   ,   0, 255	},
			{	255 ,   0, 255	},
			{	0   ,   0,   0	},
			{	128 , 128, 128	},
			{	192 , 192, 192	},
			{	255 ,   0,   0	},
			{	255 , 127, 127	},
			{	165 ,   0,   0  },
			{	165 ,  82,  82  },
			{	127 ,   0,   0  },
			{	127 ,  63,  63  },
			{	76  ,   0,   0  },
			{	76  ,  38,  38  },
			{	38  ,   0,   0	},
			{	38  ,  19,  19	},
			{	255 ,  63,   0	},
			{	255 , 159, 127	},
			{	165 ,  41,   0	},
			{	165 , 103,  82	},
			{	127 ,  31,   0	},
			{	127 ,  79,  63	},
			{	76  ,  19,   0	},
			{	76  ,  47,  38	},
			{	38  ,   9,   0	},
			{	38  ,  23,  19	},
			{	255 , 127,   0	},
			{	255 , 191, 127	},
			{	165 ,  82,   0	},
			{	165 , 124,  82	},
			{	127 ,  63,   0	},
			{	127 ,  95,  63	},
			{	76  ,  38,   0	},
			{	76  ,  57,  38	},
			{	38  ,  19,   0	},
			{	38  ,  28,  19	},
			{	255 , 191,   0	},
			{	255 , 223, 127	},
			{	165 , 124,   0	},
			{	165 , 145,  82	},
			{	127 ,  95,   0	},
			{	127 , 111,  63	},
			{	76  ,  57,   0	},
			{	76  ,  66,  38	},
			{	38  ,  28,   0	},
			{	38  ,  33,  19	},
			{	255 , 255,   0	},
			{	255 , 255, 127	},
			{	165 , 165,   0	},
			{	165 , 165,  82	},
			{	127 , 127,   0	},
			{	127 , 127,  63	},
			{	76  ,  76,   0	},
			{	76  ,  76,  38	},
			{	38  ,  38,   0	},
			{	38  ,  38,  19	},
			{	191 , 255,   0	},
			{	223 , 255, 127	},
			{	124 , 165,   0	},
			{	145 , 165,  82	},
			{	95  , 127,   0	},
			{	111 , 127,  63	},
			{	57  ,  76,   0	},
			{	66  ,  76,  38	},
			{	28  ,  38,   0	},
			{	33  ,  38,  19	},
			{	127 , 255,   0	},
			{	191 , 255, 127	},
			{	82  , 165,   0	},
			{	124 , 165,  82	},
			{	63  , 127,   0	},
			{	95  , 127,  63	},
			{	38  ,  76,   0	},
			{	57  ,  76,  38	},
			{	19  ,  38,   0	},
			{	28  ,  38,  19	},
			{	63  , 255,   0	},
			{	159	, 255, 127	},
			{	41  , 165,   0	},
			{	103 , 165,  82	},
			{	31  , 127,   0	},
			{	79  , 127,  63	},
			{	19  ,  76,   0	},
			{	47  ,  76,  38	},
			{	9   ,  38,   0	},
			{	23  ,  38,  19	},
			{	0   , 255,   0	},
			{	127 , 255, 127	},
			{	0   , 165,   0	},
			{	82  , 165,  82	},
			{	0   , 127,   0	},
			{	63  , 127,  63	},
			{	0   ,  76,   0	},
			{	38  ,  76,  38	},
			{	0   ,  38,   0	},
			{	19  ,  38,  19	},
			{	0   , 255,  63	},
			{	127 , 255, 159	},
			{	0   , 165,  41	},
			{	82  , 165, 103	},
			{	0   , 127,  31	},
			{	63  , 127,  79	},
			{	0   ,  76,  19	},
			{	38  ,  76,  47	},
			{	0   ,  38,   9	},
			{	19  ,  38,  23	},
			{	0   , 255, 127	},
			{	127 , 255, 191	},
			{	0   , 165,  82	},
			{	82  , 165, 124	},
			{	0   , 127,  63	},
			{	63  , 127,  95	},
			{	0   ,  76,  38	},
			{	38  ,  76,  57	},
			{	0   ,  38,  19	},
			{	19  ,  38,  28	},
			{	0   , 255, 191	},
			{	127 , 255, 223	},
			{	0   , 165, 124	},
			{	82  , 165, 145	},
			{	0   , 127,  95	},
			{	63  , 127, 111	},
			{	0   ,  76,  57	},
			{	38  ,  76,  66	},
			{	0   ,  38,  28	},
			{	19  ,  38,  33	},
			{	0   , 255, 255	},
			{	127 , 255, 255	},
			{	0   , 165, 165	},
			{	82  , 165, 165	},
			{	0   , 127, 127	},
			{	63  , 127, 127	},
			{	0   ,  76,  76	},
			{	38  ,  76,  76	},
			{	0   ,  38,  38	},
			{	19  ,  38,  38	},
			{	0   , 191, 255	},
			{	127 , 223, 255	},
			{	0   , 124, 165	},
			{	82  , 145, 165	},
			{	0   ,  95, 127	},
			{	63  , 111, 127	},
			{	0   ,  57,  76	},
			{	38  ,  66,  76	},
			{	0   ,  28,  38	},
			{	19  ,  33,  38	},
			{	0   , 127, 255	},
			{	127 , 191, 255	},
			{	0   ,  82, 165	},
			{	82  , 124, 165	},
			{	0   ,  63, 127	},
			{	63  ,  95, 127	},
			{	0   ,  38,  76	},
			{	38  ,  57,  76	},
			{	0   ,  19,  38	},
			{	19  ,  28,  38	},
			{	0   ,  63, 255	},
			{	127 , 159, 255	},
			{	0   ,  41, 165	},
			{	82  , 103, 165	},
			{	0   ,  31, 127	},
			{	63  ,  79, 127	},
			{	0   ,  19,  76	},
			{	38  ,  47,  76	},
			{	0   ,   9,  38	},
			{	19  ,  23,  38	},
			{	0   ,   0, 255	},
			{	127 , 127, 255	},
			{	0   ,   0, 165	},
			{	82  ,  82, 165	},
			{	0   ,   0, 127	},
			{	63  ,  63, 127	},
			{	0   ,   0,  76	},
			{	38  ,  38,  76	},
			{	0   ,   0,  38	},
			{	19  ,  19,  38	},
			{	63  ,   0, 255	},
			{	159 , 127, 255	},
			{	41  ,   0, 165	},
			{	103 ,  82, 165	},
			{	31  ,   0, 127	},
			{	79  ,  63, 127	},
			{	19  ,   0,  76	},
			{	47  ,  38,  76	},
			{	9   ,   0,  38	},
			{	23  ,  19,  38	},
			{	127 ,   0, 255	},
			{	191 , 127, 255	},
			{	82  ,   0, 165	},
			{	124 ,  82, 165	},
			{	63  ,   0, 127	},
			{	95  ,  63, 127	},
			{	38  ,   0,  76	},
			{	57  ,  38,  76	},
			{	19  ,   0,  38	},
			{	28  ,  19,  38	},
			{	191 ,   0, 255	},
			{	223 , 127, 255	},
			{	124 ,   0, 165	},
			{	145 ,  82, 165	},
			{	95  ,   0, 127	},
			{	111 ,  63, 127	},
			{	57  ,   0,  76	},
			{	66  ,  38,  76	},
			{	28  ,   0,  38	},
			{	33  ,  19,  38	},
			{	255 ,   0, 255	},
			{	255 , 127, 255	},
			{	165 ,   0, 165	},
			{	165 ,  82, 165	},
			{	127 ,   0, 127	},
			{	127 ,  63, 127	},
			{	76  ,   0,  76	},
			{	76  ,  38,  76	},
			{	38  ,   0,  38	},
			{	38  ,  19,  38	},
			{	255 ,   0, 191	},
			{	255 , 127, 223	},
			{	165 ,   0, 124	},
			{	165 ,  82, 145	},
			{	127 ,   0,  95	},
			{	127 ,  63, 111	},
			{	76  ,   0,  57	},
			{	76  ,  38,  66	},
			{	38  ,   0,  28	},
			{	38  ,  19,  33	},
			{	255 ,   0, 127	},
			{	255 , 127, 191	},
			{	165 ,   0,  82	},
			{	165 ,  82, 124	},
			{	127 ,   0,  63	},
			{	127 ,  63,  95	},
			{	76  ,   0,  38	},
			{	76  ,  38,  57	},
			{	38  ,   0,  19	},
			{	38  ,  19,  28	},
			{	255 ,   0,  63	},
			{	255 , 127, 159	},
			{	165 ,   0,  41	},
			{	165 ,  82, 103	},
			{	127 ,   0,  31	},
			{	127 ,  63,  79	},
			{	76  ,   0,  19	},
			{	76  ,  38,  47	},
			{	38  ,   0,   9	},
			{	38  ,  19,  23	},
			{	51  ,  51,  51	},
			{	91  ,  91,  91	},
			{	132 , 132, 132	},
			{	173 , 173, 173	},
			{	214 , 214, 214	},
			{	255 , 255, 255  }
		};


		/// <summary>
		/// Returns the lowest table row whose three bytes equal the colour's, or -1 when no row
		/// matches.
		/// </summary>
		public static int ConvertRgbToAci(Color4f color)
		{
			// BitConverter follows the machine's byte order; on a little-endian machine byte 0 is
			// the least significant byte of the packed value, the same order ConvertAci2Rgb writes
			// in.
			var acColor = BitConverter.GetBytes(color.ToUint32()); // color argb

			// The loop reads rows 0 to 255 upward, so duplicate rows resolve to the first one: a
			// colour whose bytes 2, 1, 0 are 255, 0, 0 returns 1, never 10.
			for (var i = 0; i < 256; ++i)
			{
				// Byte 3, the top byte, is not compared, so two colours differing only there map
				// to the same index.
				if ((acColor[2] == aci2rgb[i, 0]) && (acColor[1] == aci2rgb[i, 1]) && (acColor[0] == aci2rgb[i, 2]))
				{
					return i;
				}
			}
			// -1 is not a valid row; passing it straight on to ConvertAci2Rgb throws
			// IndexOutOfRangeException.
			return -1;
		}

		/// <summary>
		/// Any index outside the table's rows, including negative values, throws
		/// IndexOutOfRangeException from the array access.
		/// </summary>
		public static Color4f ConvertAci2Rgb(int index)
		{
			// Bytes are listed lowest first, so on little-endian hardware row 8, {128,128,128},
			// becomes 0x00808080, with the top byte always 0.
			return new Color4f(BitConverter.ToUInt32(new[]{aci2rgb[index, 2], aci2rgb[index, 1], aci2rgb[index, 0], (byte)0 }, 0));
		}

		/// <summary>
		/// Both branches produce the same packed layout, so indexed and component colours can be
		/// compared with each other and passed to ConvertRgbToAci alike.
		/// </summary>
		public static Color4f GetColor(Autodesk.AutoCAD.Colors.Color acColor)
		{
			// Indexed colours go through the table; any other colour method reads Red, Green and
			// Blue directly, packed with Red in byte 2 and Blue in byte 0 to match ConvertAci2Rgb.
			if (acColor.IsByAci)
				return ConvertAci2Rgb(acColor.ColorIndex); // get from aci
			else
				return new Color4f(BitConverter.ToUInt32(new byte[] { acColor.Blue, acColor.Green, acColor.Red, (byte)0 }, 0));
		}
		#endregion

	}


}
