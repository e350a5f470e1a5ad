/*
 * Exposes a table-valued SQL function that lists files under a directory, one row per file with
 * its folder, name, full path, creation time and last write time. FindFiles collects every row
 * into a list before returning. SQL Server then hands each element to columns, the fill-row method
 * named in the attribute. Any error, whether reported by FileHelper as a non-empty string or
 * thrown, ends the whole call with null.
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

public class FileFinder
{
    [SqlFunction(FillRowMethodName = "columns", SystemDataAccess = SystemDataAccessKind.Read,
        TableDefinition = "path nvarchar(max),filename nvarchar(255),path_file nvarchar(max),date_create datetime,date_modify datetime")]
    public static IEnumerable FindFiles(string path, string filter, bool subdir)
    {
        string err;
        List<Quintuple<string, string, string, SqlDateTime, SqlDateTime>> rows = new List<Quintuple<string, string, string, SqlDateTime, SqlDateTime>>();
        WindowsImpersonationContext _impersonation = null;
        FileHelper helper = new FileHelper();
        try
        {
            // Ensures a trailing backslash. An empty path makes Substring throw, which ends in the
            // null result.
            if (!path.Substring(path.Length - 1, 1).Equals("\\")) path += "\\";

            SearchOption searchOption;

            if (subdir) searchOption = SearchOption.AllDirectories;
            else searchOption = SearchOption.TopDirectoryOnly;

            // The filter gets a leading wildcard, so ".csv" becomes "*.csv".
            err = helper.SetDirectory(path, "*" + filter, searchOption,
                out string[] files);

            if (!err.Equals("")) throw new Exception(err);

            foreach (var file in files)
            {
                err = helper.SetFileInfo(file, out FileHelper.FileInfo file_info);
                if (!err.Equals("")) throw new Exception(err);

                rows.Add(new Quintuple<string, string, string, SqlDateTime, SqlDateTime>(file_info.Path, file_info.Name,
                    file_info.FullName, new SqlDateTime(file_info.CreationTime), new SqlDateTime(file_info.LastWriteTime)));
            }

            return rows;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            if (_impersonation != null) _impersonation.Undo();
        }
    }

    private static void columns(Object resultObj, out SqlString path, out SqlString filename,
    out SqlString path_file, out SqlDateTime date_create, out SqlDateTime date_modify)
    {
        // The cast and the order of Item1 to Item5 must match the list built in FindFiles and the
        // column order in TableDefinition.
        Quintuple<string, string, string, SqlDateTime, SqlDateTime> result =
          (Quintuple<string, string, string, SqlDateTime, SqlDateTime>)resultObj;
        path = result.Item1;
        filename = result.Item2;
        path_file = result.Item3;
        date_create = result.Item4;
        date_modify = result.Item5;
    }
}
