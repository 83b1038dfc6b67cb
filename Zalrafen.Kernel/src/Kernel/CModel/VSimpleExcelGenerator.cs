/*
 * Writes an xlsx workbook listing a scene's data inputs. Generate first walks the externals
 * recursively through AddRows, which fills two builders (sheet rows and defined names) and moves a
 * shared row counter by ref. Only then does it write the package parts, because workbook.xml needs
 * the finished defined names. Row turns one row into cells, and Put stores each part as a UTF-8
 * zip entry.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

namespace Zalrafen.Kernel.CModel
{
	#region VSimpleExcelGenerator
	/// <summary>
	/// Writes an Excel template of a scene's externals: one row per data input on the sheet
	/// "ZALRAFEN" (path, current value, type), the value cell named by the path with '_' for '/',
	/// which is the name VSimpleExcelImporter reads back. The workbook is an Office Open XML package.
	/// </summary>
	public class VSimpleExcelGenerator
	{
		public void Generate(VExternalCollection externals, Stream stream)
		{
			externals.MakePaths();
			var rows = new StringBuilder();
			var names = new StringBuilder();
			// Row 1 holds the header; AddRows raises the counter before each data row, so the
			// first input lands in row 2.
			int row = 1;
			rows.Append(Row(row, "Name", "Value", "Type"));
			AddRows(externals, externals, rows, names, ref row);

			// With IsStreamOwner false, the caller's stream stays the caller's to close; Finish
			// writes the zip directory without closing it.
			var zip = new ZipOutputStream(stream) { IsStreamOwner = false };
			Put(zip, "[Content_Types].xml",
				"<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
				"<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
				"<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
				"<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
				"<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
				"</Types>");
			Put(zip, "_rels/.rels",
				"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
				"<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>" +
				"</Relationships>");
			Put(zip, "xl/_rels/workbook.xml.rels",
				"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
				"<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
				"</Relationships>");
			// The definedNames element is left out when no input got a row.
			Put(zip, "xl/workbook.xml",
				"<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
				"<sheets><sheet name=\"ZALRAFEN\" sheetId=\"1\" r:id=\"rId1\"/></sheets>" +
				(names.Length > 0 ? "<definedNames>" + names + "</definedNames>" : "") + "</workbook>");
			Put(zip, "xl/worksheets/sheet1.xml",
				"<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" + rows + "</sheetData></worksheet>");
			zip.Finish();
		}

		/// <summary>Data inputs only; an external whose path clashes with another gets no row.</summary>
		void AddRows(VExternalCollection root, VExternalCollection current, StringBuilder rows, StringBuilder names, ref int row)
		{
			foreach (VExternal ext in current)
			{
				var prop = ext as VExternalProperty;
				string path = root.GetPath(ext);
				if (prop == null || !ext.IsInput || ext.DuplicateName || path == null) continue;
				row++;
				object value = null;
				// A getter that throws leaves value null, so the row keeps its name and type but
				// its value cell is skipped.
				try { value = prop.GetValue(); }
				catch { }
				rows.Append(Row(row, path, value, ext.DataType == null ? "" : ext.DataType.Name));
				// Each name points at column B of its row: path "Cam/Fov" in row 3 gives name
				// "Cam_Fov" for ZALRAFEN!$B$3.
				names.AppendFormat("<definedName name=\"{0}\">ZALRAFEN!$B${1}</definedName>", SecurityElement.Escape(path.Replace("/", "_")), row);
			}
			// Sub-folders come after the folder's own inputs, depth first, all sharing one row
			// counter.
			foreach (VExternalCollection sub in current.SubFolders)
				AddRows(root, sub, rows, names, ref row);
		}

		static string Row(int row, params object[] values)
		{
			var sb = new StringBuilder();
			sb.AppendFormat("<row r=\"{0}\">", row);
			for (int i = 0; i < values.Length; i++)
			{
				// The column letter is 'A' plus the value's index: index 1 in row 2 gives "B2".
				string r = (char)('A' + i) + row.ToString(CultureInfo.InvariantCulture);
				object v = values[i];
				if (v == null) continue;
				// Numbers are written with the invariant culture, so 1.5 stays "1.5" in any
				// locale; other values become escaped inline strings.
				if (v is bool)
					sb.AppendFormat("<c r=\"{0}\" t=\"b\"><v>{1}</v></c>", r, (bool)v ? 1 : 0);
				else if (v is float || v is double || v is int || v is long || v is short || v is byte || v is uint || v is decimal)
					sb.AppendFormat("<c r=\"{0}\"><v>{1}</v></c>", r, Convert.ToString(v, CultureInfo.InvariantCulture));
				else
					sb.AppendFormat("<c r=\"{0}\" t=\"inlineStr\"><is><t>{1}</t></is></c>", r, SecurityElement.Escape(Convert.ToString(v, CultureInfo.InvariantCulture)));
			}
			return sb.Append("</row>").ToString();
		}

		static void Put(ZipOutputStream zip, string name, string xml)
		{
			// Every part gets the same XML declaration in front of its content.
			byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
			zip.PutNextEntry(new ZipEntry(name));
			zip.Write(bytes, 0, bytes.Length);
			zip.CloseEntry();
		}
	}
	#endregion
}
