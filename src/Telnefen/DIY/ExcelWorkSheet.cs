namespace Telnefen.DIY
{
	public class ExcelWorkSheet
	{
		private Cells _cells;

		// sheetName is not used: the first worksheet of the workbook is read.
		public ExcelWorkSheet(string path, string sheetName)
		{
			_cells = new Cells(path);
		}

		public Cells Cells
		{
			get { return _cells; }
		}

		public void Append(int column, string value)
		{
			_cells[_cells.GetLength(0), column] = value;
		}

		public void Save()
		{
			_cells.Save();
		}
	}
}
