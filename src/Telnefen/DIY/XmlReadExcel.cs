using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace Telnefen.DIY
{
	/// <summary>
	/// Reads the first worksheet of an .xlsx file and writes its rows back with Save.
	/// </summary>
	public class XmlReadExcel
	{
		private const string WorkbookRelsEntry = "xl/_rels/workbook.xml.rels";
		private const string ContentTypesEntry = "[Content_Types].xml";
		private const string SharedStringsRelType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/sharedStrings";
		private const string SharedStringsContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml";

		protected Sheet1Data _sheetData;
		protected ShareStringData _shareData;

		private string _path;
		private string _sheetEntry;
		private string _shareEntry;

		protected void Parse(string path)
		{
			_path = path;
			_sheetData = new Sheet1Data();
			_shareData = new ShareStringData();
			using (ZipArchive zip = new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read))
			{
				Dictionary<string, XmlElement> rels = ReadWorkbookRels(zip);
				_sheetEntry = FindFirstSheet(zip, rels);
				XmlElement shareRel = SharedStringsRel(rels);
				_shareEntry = shareRel != null ? EntryName(shareRel.GetAttribute("Target")) : "xl/sharedStrings.xml";

				ZipArchiveEntry shareEntry = zip.GetEntry(_shareEntry);
				if (shareEntry != null)
				{
					foreach (XmlNode si in LoadXml(shareEntry).DocumentElement.ChildNodes)
					{
						if (si.LocalName == "si")
							_shareData.Load(ReadText(si));
					}
				}

				ZipArchiveEntry sheetEntry = zip.GetEntry(_sheetEntry);
				if (sheetEntry == null)
					throw new InvalidDataException("No worksheet found in " + path);
				ReadRows(LoadXml(sheetEntry));
			}
		}

		internal void Save()
		{
			using (ZipArchive zip = new ZipArchive(new FileStream(_path, FileMode.Open, FileAccess.ReadWrite), ZipArchiveMode.Update))
			{
				ZipArchiveEntry sheetEntry = zip.GetEntry(_sheetEntry);
				XmlDocument sheet = LoadXml(sheetEntry);
				XmlElement sheetData = Child(sheet.DocumentElement, "sheetData");
				if (sheetData == null)
					throw new InvalidDataException("No sheetData in " + _sheetEntry);
				string ns = sheetData.NamespaceURI;
				sheetData.RemoveAll();

				int refCount = 0, maxCol = 0, lastRow = 0;
				foreach (Sheet1RowData row in _sheetData.GetAllData())
				{
					if (row == null)
						continue;
					List<Sheet1CollumData> collums = row.GetCollumDatas();
					XmlElement rowElement = sheet.CreateElement("row", ns);
					rowElement.SetAttribute("r", row.Row.ToString(CultureInfo.InvariantCulture));
					int spans = Math.Max(row.SpansMax, collums.Count);
					if (spans > 0)
						rowElement.SetAttribute("spans", "1:" + spans.ToString(CultureInfo.InvariantCulture));
					for (int j = 0; j < collums.Count; j++)
					{
						if (collums[j] == null)
							continue;
						XmlElement cell = sheet.CreateElement("c", ns);
						cell.SetAttribute("r", ColumnName(j) + row.Row.ToString(CultureInfo.InvariantCulture));
						cell.SetAttribute("t", "s");
						XmlElement value = sheet.CreateElement("v", ns);
						value.InnerText = collums[j].ShareIndex.ToString(CultureInfo.InvariantCulture);
						cell.AppendChild(value);
						rowElement.AppendChild(cell);
						refCount++;
						maxCol = Math.Max(maxCol, j + 1);
						lastRow = row.Row;
					}
					sheetData.AppendChild(rowElement);
				}

				XmlElement dimension = Child(sheet.DocumentElement, "dimension");
				if (dimension != null)
					dimension.SetAttribute("ref", lastRow > 0 ? "A1:" + ColumnName(maxCol - 1) + lastRow.ToString(CultureInfo.InvariantCulture) : "A1");
				WriteXml(sheetEntry, sheet);

				XmlDocument sst = new XmlDocument();
				sst.AppendChild(sst.CreateXmlDeclaration("1.0", "UTF-8", "yes"));
				XmlElement root = sst.CreateElement("sst", ns);
				root.SetAttribute("count", refCount.ToString(CultureInfo.InvariantCulture));
				root.SetAttribute("uniqueCount", _shareData.Count.ToString(CultureInfo.InvariantCulture));
				sst.AppendChild(root);
				for (int i = 0; i < _shareData.Count; i++)
				{
					XmlElement si = sst.CreateElement("si", ns);
					XmlElement t = sst.CreateElement("t", ns);
					XmlAttribute space = sst.CreateAttribute("xml", "space", "http://www.w3.org/XML/1998/namespace");
					space.Value = "preserve";
					t.Attributes.Append(space);
					t.InnerText = _shareData[i];
					si.AppendChild(t);
					root.AppendChild(si);
				}
				WriteXml(zip.GetEntry(_shareEntry) ?? zip.CreateEntry(_shareEntry), sst);

				AddSharedStringsParts(zip);
			}
		}

		private void AddSharedStringsParts(ZipArchive zip)
		{
			ZipArchiveEntry typesEntry = zip.GetEntry(ContentTypesEntry);
			if (typesEntry != null)
			{
				XmlDocument types = LoadXml(typesEntry);
				string partName = "/" + _shareEntry;
				bool found = false;
				foreach (XmlNode node in types.DocumentElement.ChildNodes)
				{
					XmlElement element = node as XmlElement;
					if (element != null && element.LocalName == "Override" && string.Equals(element.GetAttribute("PartName"), partName, StringComparison.OrdinalIgnoreCase))
						found = true;
				}
				if (!found)
				{
					XmlElement element = types.CreateElement("Override", types.DocumentElement.NamespaceURI);
					element.SetAttribute("PartName", partName);
					element.SetAttribute("ContentType", SharedStringsContentType);
					types.DocumentElement.AppendChild(element);
					WriteXml(typesEntry, types);
				}
			}

			Dictionary<string, XmlElement> rels = ReadWorkbookRels(zip);
			if (SharedStringsRel(rels) != null)
				return;
			ZipArchiveEntry relsEntry = zip.GetEntry(WorkbookRelsEntry);
			XmlDocument relsDoc;
			if (relsEntry != null)
			{
				relsDoc = LoadXml(relsEntry);
			}
			else
			{
				relsEntry = zip.CreateEntry(WorkbookRelsEntry);
				relsDoc = new XmlDocument();
				relsDoc.AppendChild(relsDoc.CreateXmlDeclaration("1.0", "UTF-8", "yes"));
				relsDoc.AppendChild(relsDoc.CreateElement("Relationships", "http://schemas.openxmlformats.org/package/2006/relationships"));
			}
			int id = rels.Count + 1;
			while (rels.ContainsKey("rId" + id))
				id++;
			XmlElement newRel = relsDoc.CreateElement("Relationship", relsDoc.DocumentElement.NamespaceURI);
			newRel.SetAttribute("Id", "rId" + id);
			newRel.SetAttribute("Type", SharedStringsRelType);
			newRel.SetAttribute("Target", _shareEntry.StartsWith("xl/") ? _shareEntry.Substring(3) : "/" + _shareEntry);
			relsDoc.DocumentElement.AppendChild(newRel);
			WriteXml(relsEntry, relsDoc);
		}

		private void ReadRows(XmlDocument sheet)
		{
			XmlElement sheetData = Child(sheet.DocumentElement, "sheetData");
			if (sheetData == null)
				return;
			List<Sheet1RowData> rows = _sheetData.GetAllData();
			int rowNum = 0;
			foreach (XmlNode rowNode in sheetData.ChildNodes)
			{
				XmlElement rowElement = rowNode as XmlElement;
				if (rowElement == null || rowElement.LocalName != "row")
					continue;
				rowNum = ReadPositive(rowElement.GetAttribute("r"), rowNum + 1);
				while (rows.Count < rowNum)
					rows.Add(null);
				Sheet1RowData row = rows[rowNum - 1];
				if (row == null)
				{
					row = new Sheet1RowData(_shareData);
					row.Row = rowNum;
					string spans = rowElement.GetAttribute("spans");
					row.SpansMax = ReadPositive(spans.Substring(spans.IndexOf(':') + 1), 0);
					rows[rowNum - 1] = row;
				}

				int col = -1;
				foreach (XmlNode cellNode in rowElement.ChildNodes)
				{
					XmlElement cell = cellNode as XmlElement;
					if (cell == null || cell.LocalName != "c")
						continue;
					int index = ColumnIndex(cell.GetAttribute("r"));
					col = index >= 0 ? index : col + 1;
					string value = ReadCell(cell);
					if (!string.IsNullOrEmpty(value))
						row.AddValue(value, col);
				}
			}
		}

		private string ReadCell(XmlElement cell)
		{
			string type = cell.GetAttribute("t");
			if (type == "inlineStr")
				return ReadText(Child(cell, "is"));
			XmlElement value = Child(cell, "v");
			if (value == null)
				return null;
			if (type != "s")
				return value.InnerText;
			int index;
			if (int.TryParse(value.InnerText, NumberStyles.None, CultureInfo.InvariantCulture, out index))
				return _shareData[index];
			return null;
		}

		// Text of an si or is element: its t element, or the t elements of its r runs.
		private static string ReadText(XmlNode node)
		{
			if (node == null)
				return null;
			StringBuilder text = new StringBuilder();
			foreach (XmlNode child in node.ChildNodes)
			{
				if (child.LocalName == "t")
				{
					text.Append(child.InnerText);
				}
				else if (child.LocalName == "r")
				{
					XmlElement t = Child(child, "t");
					if (t != null)
						text.Append(t.InnerText);
				}
			}
			return text.ToString();
		}

		private static Dictionary<string, XmlElement> ReadWorkbookRels(ZipArchive zip)
		{
			Dictionary<string, XmlElement> rels = new Dictionary<string, XmlElement>();
			ZipArchiveEntry entry = zip.GetEntry(WorkbookRelsEntry);
			if (entry == null)
				return rels;
			foreach (XmlNode node in LoadXml(entry).DocumentElement.ChildNodes)
			{
				XmlElement rel = node as XmlElement;
				if (rel != null && rel.LocalName == "Relationship")
					rels[rel.GetAttribute("Id")] = rel;
			}
			return rels;
		}

		// The last relationship of the workbook to its shared string table, or null.
		private static XmlElement SharedStringsRel(Dictionary<string, XmlElement> rels)
		{
			XmlElement found = null;
			foreach (XmlElement rel in rels.Values)
			{
				if (rel.GetAttribute("Type").EndsWith("/sharedStrings"))
					found = rel;
			}
			return found;
		}

		private static string FindFirstSheet(ZipArchive zip, Dictionary<string, XmlElement> rels)
		{
			ZipArchiveEntry entry = zip.GetEntry("xl/workbook.xml");
			XmlElement sheets = entry != null ? Child(LoadXml(entry).DocumentElement, "sheets") : null;
			if (sheets != null)
			{
				foreach (XmlNode node in sheets.ChildNodes)
				{
					XmlElement sheet = node as XmlElement;
					if (sheet == null || sheet.LocalName != "sheet")
						continue;
					XmlElement rel;
					string id = sheet.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
					if (rels.TryGetValue(id, out rel) && rel.GetAttribute("Type").EndsWith("/worksheet"))
						return EntryName(rel.GetAttribute("Target"));
				}
			}
			return "xl/worksheets/sheet1.xml";
		}

		// Turns a target of xl/_rels/workbook.xml.rels into a zip entry name.
		private static string EntryName(string target)
		{
			return target.StartsWith("/") ? target.Substring(1) : "xl/" + target;
		}

		private static XmlElement Child(XmlNode parent, string localName)
		{
			foreach (XmlNode node in parent.ChildNodes)
			{
				if (node.NodeType == XmlNodeType.Element && node.LocalName == localName)
					return (XmlElement)node;
			}
			return null;
		}

		private static XmlDocument LoadXml(ZipArchiveEntry entry)
		{
			XmlDocument doc = new XmlDocument();
			doc.PreserveWhitespace = true;
			doc.XmlResolver = null;
			using (Stream stream = entry.Open())
				doc.Load(stream);
			return doc;
		}

		private static void WriteXml(ZipArchiveEntry entry, XmlDocument doc)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = new UTF8Encoding(false);
			using (Stream stream = entry.Open())
			{
				stream.SetLength(0);
				using (XmlWriter writer = XmlWriter.Create(stream, settings))
					doc.Save(writer);
			}
		}

		private static int ReadPositive(string text, int fallback)
		{
			int value;
			if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value > 0)
				return value;
			return fallback;
		}

		// "AB12" -> 27; -1 when the reference has no column letters.
		private static int ColumnIndex(string reference)
		{
			int col = 0;
			foreach (char ch in reference)
			{
				char upper = char.ToUpperInvariant(ch);
				if (upper < 'A' || upper > 'Z')
					break;
				col = col * 26 + (upper - 'A' + 1);
			}
			return col - 1;
		}

		// 27 -> "AB"
		private static string ColumnName(int index)
		{
			string name = "";
			for (int n = index + 1; n > 0; n = (n - 1) / 26)
				name = (char)('A' + (n - 1) % 26) + name;
			return name;
		}
	}

	/// <summary>
	/// The workbook's shared string table. Cells keep an index into it.
	/// </summary>
	public class ShareStringData
	{
		private List<string> _values = new List<string>();
		private Dictionary<string, int> _indexes = new Dictionary<string, int>();

		public int Count
		{
			get { return _values.Count; }
		}

		public string this[int index]
		{
			get { return index >= 0 && index < _values.Count ? _values[index] : null; }
		}

		// Appends a string read from sharedStrings.xml, so indices stay those of the file.
		internal void Load(string value)
		{
			_values.Add(value);
			if (!_indexes.ContainsKey(value))
				_indexes.Add(value, _values.Count - 1);
		}

		// Index of value, appending it when the table does not have it yet.
		public int GetIndex(string value)
		{
			int index;
			if (_indexes.TryGetValue(value, out index))
				return index;
			Load(value);
			return _values.Count - 1;
		}
	}
}
