using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;

using ExcelDataReader;

using Functions.tuple;


public class DelimitedFileFunctions {
	[Microsoft.SqlServer.Server.SqlFunction(SystemDataAccess = Microsoft.SqlServer.Server.SystemDataAccessKind.Read, FillRowMethodName = "columns", TableDefinition = "pos int, row nvarchar(max)")]
	public static System.Collections.IEnumerable RowToColumn(string path, string file, char delimitator, int row, int xls) {
		List<Pair<int, string>> d = new List<Pair<int, string>>();
		StreamReader i = null;
		FileStream p = null;
		IExcelDataReader r = null;
		FileHelper s = new FileHelper();
		try {
			if(!path.Substring(path.Length - 1, 1).Equals("\\"))
				path += "\\";
			string y;
			string v = null;
			row = Math.Max(1, row);
			string[] w = null;
			if (xls<0) {
				y = s.SetStreamReader(path + file, 0, out i);
				
				if(!y.Equals("")) throw new Exception(y);
				for (int j = 0; j < row; j++) v = i.ReadLine();
				w = v.Split(delimitator);
			} else {
				y = s.SetFileStream(path + file, FileMode.Open, FileAccess.Read, out p);
				if (!y.Equals("")) throw new Exception(y);
				r = ExcelReaderFactory.CreateBinaryReader(p);
				for (int j = 0; j < xls; j++) r.NextResult();
				for (int j = 0; j < row; j++) {
					r.Read();
					if (row > r.RowCount) throw new Exception("row out of range");
				}
				w = new string[r.FieldCount];
				for (int j = 0; j < w.Length; j++) {
					w[j] = r[j] + "";
				}
			}
			int t = w.Length;
			if (w[t - 1].Trim().Equals("")) t--;
			for (int j = 0; j < t; j++) {
				d.Add(new Pair<int, string>(j + 1, w[j]));
			}
			if (xls < 0) {
				if (i != null) i.Close();
			} else {
				if (r != null) r.Close();
				if (p != null) p.Close();
			}
			return d;
		} catch (Exception) {
			if (xls < 0) {
				if (i != null) i.Close();
			} else {
				if (r != null) r.Close();
				if (p != null) p.Close();
			}
		}
		return null;
	}

	private static void columns(Object resultObj,
		out int pos, out SqlString path) {
		Pair<int, string> s = (Pair<int, string>)resultObj;
		pos = s.Item1;
		path = s.Item2;
	}
}
