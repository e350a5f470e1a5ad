/*
 * SQL Server CLR table function that reads one row from a delimited text file, or from a sheet of
 * a binary Excel workbook, and returns its fields as numbered rows. RowToColumn builds (position,
 * text) pairs, and SQL Server calls columns on each pair to fill the pos and row columns. On any
 * exception it closes the readers it opened and returns null.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;

using ExcelDataReader;

using Functions.tuple;


public class DelimitedFileFunctions {
	[Microsoft.SqlServer.Server.SqlFunction(SystemDataAccess = Microsoft.SqlServer.Server.SystemDataAccessKind.Read, FillRowMethodName = "columns", TableDefinition = "pos int, row nvarchar(max)")]
	public static System.Collections.IEnumerable RowToColumn(string path, string file, char delimitator, int row, int xls) {
		List<Pair<int, string>> rows = new List<Pair<int, string>>();
		StreamReader reader = null;
		FileStream stream = null;
		IExcelDataReader excel = null;
		FileHelper helper = new FileHelper();
		try {
			if(!path.Substring(path.Length - 1, 1).Equals("\\"))
				path += "\\";
			string err;
			string line = null;
			// Zero or negative row numbers read the first row.
			row = Math.Max(1, row);
			string[] fields = null;
			// A negative xls means text mode; otherwise it is the sheet index, reached by calling
			// NextResult that many times.
			if (xls<0) {
				err = helper.SetStreamReader(path + file, 0, out reader);
				
				if(!err.Equals("")) throw new Exception(err);
				// After row reads, line holds that line; past end of file it is null, so Split
				// throws and the catch runs.
				for (int j = 0; j < row; j++) line = reader.ReadLine();
				fields = line.Split(delimitator);
			} else {
				err = helper.SetFileStream(path + file, FileMode.Open, FileAccess.Read, out stream);
				if (!err.Equals("")) throw new Exception(err);
				excel = ExcelReaderFactory.CreateBinaryReader(stream);
				for (int j = 0; j < xls; j++) excel.NextResult();
				for (int j = 0; j < row; j++) {
					excel.Read();
					if (row > excel.RowCount) throw new Exception("row out of range");
				}
				fields = new string[excel.FieldCount];
				for (int j = 0; j < fields.Length; j++) {
					// Appending "" turns null cells into empty strings.
					fields[j] = excel[j] + "";
				}
			}
			int count = fields.Length;
			// A blank last field is dropped, so "a;b;" gives pos 1 "a" and pos 2 "b".
			if (fields[count - 1].Trim().Equals("")) count--;
			for (int j = 0; j < count; j++) {
				rows.Add(new Pair<int, string>(j + 1, fields[j]));
			}
			if (xls < 0) {
				if (reader != null) reader.Close();
			} else {
				if (excel != null) excel.Close();
				if (stream != null) stream.Close();
			}
			return rows;
		} catch (Exception) {
			if (xls < 0) {
				if (reader != null) reader.Close();
			} else {
				if (excel != null) excel.Close();
				if (stream != null) stream.Close();
			}
		}
		return null;
	}

	private static void columns(Object resultObj,
		out int pos, out SqlString row) {
		Pair<int, string> result = (Pair<int, string>)resultObj;
		pos = result.Item1;
		row = result.Item2;
	}
}
