/*
 * Exposes a table-valued SQL function that checks one delimited field on one line of each
 * candidate file and returns a row for each file where it matches. Candidates are either the
 * single named file or every file under path matching filter, optionally limited to files last
 * written on a given yyyyMMdd date. Each row carries a log code: 0 for a match, -1 or -2 for an
 * error on one file, and -3 for an error outside the loop. Error rows put the stage number and
 * exception text in path_file.
 */
using System;
using Microsoft.SqlServer.Server;

using Functions.tuple;
using System.Data.SqlTypes;

using System.Collections;
using System.Collections.Generic;

using System.IO;
using System.Security.Principal;

using static System.Environment;

public class LineFinder
{
    [SqlFunction(FillRowMethodName = "columns", SystemDataAccess = SystemDataAccessKind.Read,
    TableDefinition = "log int,path nvarchar(max),filename nvarchar(255),path_file nvarchar(max),date_create datetime,date_modify datetime")]
    public static IEnumerable FindRowInFile(string path, string file, string find, int pos, string date, char delimitator, int row, string filter)
    {
        string err;
        List<Sextuple<int, string, string, string, SqlDateTime, SqlDateTime>> rows = new List<Sextuple<int, string, string, string, SqlDateTime, SqlDateTime>>();

        StreamReader f = null;
        string line = null;
        string[] fields = null;
        FileHelper.FileInfo fi = null;
        FileHelper helper = new FileHelper();

        int _log = 0;
        try
        {
            _log = 10;
            // pos and row are 1-based. pos 3 reads field index 2, pos 0 or below is clamped to
            // index 0, and row 0 or below reads the first line.
            pos--;
            row = Math.Max(1, row);
            pos = Math.Max(0, pos);

            if (!path.Substring(path.Length - 1, 1).Equals("\\")) path += "\\";

            _log = 20;
            string[] files;
            if (file != null && !file.Trim().Equals(""))
            {
                files = new string[] { path + file };
            }
            else
            {
                err = helper.SetDirectory(path, "*" + filter, SearchOption.AllDirectories, out files);
                if (!err.Equals("")) throw new Exception(err);
            }

            // The search value is trimmed and lowercased once, matching the treatment of each
            // field below.
            find = find.Trim().ToLower();

            foreach (var file1 in files)
            {
                try
                {
                    err = helper.SetFileInfo(file1, out fi);
                    if (!err.Equals("")) throw new Exception(err);
                    // An empty date disables the date filter.
                    if (date.Equals("") || fi.LastWriteTime.ToString("yyyyMMdd").Equals(date))
                    {
                        err = helper.SetStreamReader(file1, 0, out f);
                        if (!err.Equals("")) throw new Exception(err);

                        // Reads forward to line number row. If the file is shorter, line is null,
                        // the Split below throws and the file gets an error row.
                        for (int i = 0; i < row; i++) line = f.ReadLine();

                        fields = line.Split(delimitator);

                        if (fields.Length > pos)
                        {
                            if (fields[pos].Trim().ToLower().Equals(find))
                                rows.Add(new Sextuple<int, string, string, string, SqlDateTime, SqlDateTime>(0,
                                fi.Directory.FullName, fi.Name, fi.Directory.FullName + "\\" + fi.Name,
                                fi.CreationTime, fi.LastWriteTime));
                        }

                        f.Close();
                    }
                }
                catch (Exception e3)
                {
                    // The code -1 is used when fi is set, so its directory and dates can be
                    // reported; otherwise the code is -2. Either way the loop moves on to the next
                    // file.
                    if (fi != null)
                    {
                        rows.Add(new Sextuple<int, string, string, string, SqlDateTime, SqlDateTime>(-1,
                        fi.Directory.FullName, fi.Name, "" + _log + " " + e3.ToString(),
                        fi.CreationTime, fi.LastWriteTime));
                        if (f != null) f.Close();
                    }
                    else
                    {
                        rows.Add(new Sextuple<int, string, string, string, SqlDateTime, SqlDateTime>(-2,
                        "", "", "" + _log + " " + e3.ToString(),
                        SqlDateTime.Null, SqlDateTime.Null));
                    }
                }
            }

            return rows;
        }
        catch (Exception e1)
        {
            if (f != null) f.Close();
            rows.Add(new Sextuple<int, string, string, string, SqlDateTime, SqlDateTime>(-3,
                "", "", "" + _log + " " + e1.ToString(),
                SqlDateTime.Null, SqlDateTime.Null));
            return rows;
        }
    }

    /// <summary>
    /// Maps each list element to the six output columns in TableDefinition order.
    /// </summary>
    private static void columns(Object resultObj, out SqlInt32 log, out SqlString path, out SqlString filename,
    out SqlString path_file, out SqlDateTime date_create, out SqlDateTime date_modify)
    {
        Sextuple<int, string, string, string, SqlDateTime, SqlDateTime> result =
          (Sextuple<int, string, string, string, SqlDateTime, SqlDateTime>)resultObj;
        log = result.Item1;
        path = result.Item2;
        filename = result.Item3;
        path_file = result.Item4;
        date_create = result.Item5;
        date_modify = result.Item6;
    }

}
