using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Media.Imaging;

namespace Selmevex.Core.Solidworks.Addin.Support
{
	/// <summary>
	/// Writes the picture of an OLE object (a table, a spreadsheet, a drawing placed in the model)
	/// to image files that the PDF publisher places on the PDF's pages.
	/// </summary>
	public static class OLEObjectImageGenerator
	{
		/// <summary>
		/// Writes the data object's content in the given format (a bitmap or an enhanced
		/// metafile) to fileName.
		/// </summary>
		/// <returns>The file written; none when the data object holds no such content.</returns>
		public static IEnumerable<string> GenerateImage(System.Windows.IDataObject dataObject, string fileName, string format)
		{
			var files = new List<string>();
			if (dataObject == null || !dataObject.GetDataPresent(format))
				return files;
			var data = dataObject.GetData(format);
			if (data is BitmapSource bitmapSource)
			{
				var encoder = new BmpBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
				using (var stream = File.Create(fileName))
					encoder.Save(stream);
			}
			else if (data is Image image)
				image.Save(fileName);
			else if (data is MemoryStream memoryStream)
				File.WriteAllBytes(fileName, memoryStream.ToArray());
			else
				return files;
			files.Add(fileName);
			return files;
		}

		/// <summary>
		/// Finds the pictures held in an OLE object's stored data (its presentation streams: device
		/// independent bitmaps, enhanced metafiles and PNG images) and writes each to folder as
		/// fileNameWithoutExtension, numbered from the second on.
		/// </summary>
		/// <returns>The files written.</returns>
		public static IEnumerable<string> GenerateImage(string oleDataFile, string folder, string fileNameWithoutExtension)
		{
			var files = new List<string>();
			var data = File.ReadAllBytes(oleDataFile);
			int offset = 0;
			while (offset < data.Length)
			{
				string extension;
				int length = PictureAt(data, offset, out extension);
				if (length == 0)
				{
					offset++;
					continue;
				}
				var fileName = Path.Combine(folder, fileNameWithoutExtension + (files.Count == 0 ? "" : "_" + files.Count) + extension);
				using (var stream = File.Create(fileName))
					stream.Write(data, offset, length);
				files.Add(fileName);
				offset += length;
			}
			return files;
		}

		/// <summary>
		/// The length of a whole picture that starts at offset (0 when none does) and its file
		/// extension.
		/// </summary>
		private static int PictureAt(byte[] data, int offset, out string extension)
		{
			extension = null;
			int left = data.Length - offset;
			// A bitmap file: "BM", its size, and the offset of its bits inside it.
			if (left >= 26 && data[offset] == 'B' && data[offset + 1] == 'M')
			{
				int size = BitConverter.ToInt32(data, offset + 2);
				int bits = BitConverter.ToInt32(data, offset + 10);
				int header = BitConverter.ToInt32(data, offset + 14);
				if (size > 26 && size <= left && bits >= 14 + header && bits < size && (header == 12 || header == 40 || header == 108 || header == 124))
				{
					extension = ".bmp";
					return size;
				}
			}
			// An enhanced metafile: header record (type 1) with the " EMF" signature at 40 and the
			// file's size at 48.
			if (left >= 88 && BitConverter.ToInt32(data, offset) == 1 && data[offset + 40] == ' ' && data[offset + 41] == 'E'
				&& data[offset + 42] == 'M' && data[offset + 43] == 'F')
			{
				int size = BitConverter.ToInt32(data, offset + 48);
				if (size >= 88 && size <= left)
				{
					extension = ".emf";
					return size;
				}
			}
			// A PNG image: its signature, then chunks up to IEND.
			byte[] png = { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A };
			if (left >= 8 + 12)
			{
				for (int i = 0; i < png.Length; i++)
					if (data[offset + i] != png[i])
						return 0;
				int position = offset + 8;
				while (position + 12 <= data.Length)
				{
					int chunk = (data[position] << 24) | (data[position + 1] << 16) | (data[position + 2] << 8) | data[position + 3];
					if (chunk < 0)
						return 0;
					bool end = data[position + 4] == 'I' && data[position + 5] == 'E' && data[position + 6] == 'N' && data[position + 7] == 'D';
					position += 12 + chunk;
					if (end)
					{
						if (position > data.Length)
							return 0;
						extension = ".png";
						return position - offset;
					}
				}
			}
			return 0;
		}
	}
}
