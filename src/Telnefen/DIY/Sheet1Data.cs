using System.Collections.Generic;

namespace Telnefen.DIY
{
	public class Sheet1Data
	{
		// Index i holds row i + 1 of the sheet; rows missing from the sheet are null.
		private List<Sheet1RowData> _rows = new List<Sheet1RowData>();

		public List<Sheet1RowData> GetAllData()
		{
			return _rows;
		}

		public void Clear()
		{
			_rows.Clear();
		}
	}

	public class Sheet1RowData
	{
		private ShareStringData _shareData;
		// Index j holds column j; absent cells are null.
		private List<Sheet1CollumData> _collums = new List<Sheet1CollumData>();

		public Sheet1RowData(ShareStringData shareData)
		{
			_shareData = shareData;
		}

		// 1-based row number, the r attribute of the row element.
		public int Row { get; set; }

		// Last column of the row's spans attribute.
		public int SpansMax { get; set; }

		public List<Sheet1CollumData> GetCollumDatas()
		{
			return _collums;
		}

		public int GetCollumnCount()
		{
			return _collums.Count;
		}

		public void TryExpandCollumn(int collumn)
		{
			while (_collums.Count <= collumn)
				_collums.Add(null);
		}

		public void AddValue(string value, int collumn)
		{
			TryExpandCollumn(collumn);
			_collums[collumn] = new Sheet1CollumData(_shareData, _shareData.GetIndex(value));
		}
	}

	public class Sheet1CollumData
	{
		private ShareStringData _shareData;

		public Sheet1CollumData(ShareStringData shareData, int shareIndex)
		{
			_shareData = shareData;
			ShareIndex = shareIndex;
		}

		public int ShareIndex { get; private set; }

		public string ShareValue
		{
			get { return _shareData[ShareIndex]; }
		}
	}
}
