/*
 * Wraps a parsed spreadsheet as a string grid: the constructor parses the file through the base
 * class and keeps its sheet data, the indexer reads shared values or grows the grid before
 * writing, and GetLength reports the row count or the first row's column count.
 */
using System;
using System.Collections.Generic;

namespace Telnefen.DIY
{
	public class Cells : XmlReadExcel
	{
		private Sheet1Data _datas;

		public Cells(string excelPath)
		{
			Parse(excelPath);
			_datas = _sheetData;
		}

		public string this[int i, int j]
		{
			get
			{
				List<Sheet1RowData> rows = _datas.GetAllData();
				if (rows == null || i >= rows.Count)
					 return null;
				Sheet1RowData rowData = rows[i];
				if (rowData == null) return null;

				List<Sheet1CollumData> colums = rowData.GetCollumDatas();
				if (j >= colums.Count || colums[j] == null)
					return null;
				return colums[j].ShareValue;
			}
			set
			{
				if (string.IsNullOrEmpty(value))
					return;

				// AddValue needs row i and column j to exist, so the grid grows to reach them;
				// empty values returned above and never grow it.
				TryExpandSheet(i, j);

				List<Sheet1RowData> rows = _datas.GetAllData();
				Sheet1RowData row = rows[i];
				row.AddValue(value, j);
			}
		}

		public int GetLength(int dimension)
		{
			List<Sheet1RowData> rows = _datas.GetAllData();
			if (dimension == 0)
			{				//row
				return rows.Count;
			}
			//Column
			return GetColumnNum(0);
		}

		public int GetColumnNum(int row)
		{
			List<Sheet1RowData> rows = _datas.GetAllData();
			if(row >= 0 && row < rows.Count && rows[row] != null)
				return rows[row].GetCollumnCount();
			return 0;
		}

		internal void Clear()
		{
			if (_sheetData != null)
			{
				_sheetData.Clear();
			}
		}

		private void TryExpandSheet(int row, int collumn)
		{
			List<Sheet1RowData> rows = _datas.GetAllData();
			int max = 0;
			if (row >= rows.Count)
			{//扩展行
				if (rows.Count > 0)
					max = rows[rows.Count - 1].GetCollumnCount();

				int expandLength = row - rows.Count + 1;
				for (int idx = 0; idx < expandLength; idx++)
				{
					rows.Add(null);
				}
			}

			// New rows are numbered from 1 (index 4 gets Row 5), and SpansMax takes the column
			// count of the last row that existed before growing, or 0 if there were none.
			if (rows[row] == null)
			{
				rows[row] = new Sheet1RowData(_shareData);
				rows[row].Row = row + 1;
				rows[row].SpansMax = max;
			}

			Sheet1RowData rowData = rows[row];

			rowData.TryExpandCollumn(collumn);
		}

	}
}
