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
        string _rtn_0;
        List<Quintuple<string, string, string, SqlDateTime, SqlDateTime>> _rtn_1 = new List<Quintuple<string, string, string, SqlDateTime, SqlDateTime>>();
        WindowsImpersonationContext _impersonation = null;
        FileHelper v = new FileHelper();
        try
        {
            if (!path.Substring(path.Length - 1, 1).Equals("\\")) path += "\\";

            SearchOption searchOption;

            if (subdir) searchOption = SearchOption.AllDirectories;
            else searchOption = SearchOption.TopDirectoryOnly;

            _rtn_0 = v.SetDirectory(path, "*" + filter, searchOption,
                out string[] files);

            if (!_rtn_0.Equals("")) throw new Exception(_rtn_0);

            foreach (var file in files)
            {
                _rtn_0 = v.SetFileInfo(file, out FileHelper.FileInfo file_info);
                if (!_rtn_0.Equals("")) throw new Exception(_rtn_0);

                _rtn_1.Add(new Quintuple<string, string, string, SqlDateTime, SqlDateTime>(file_info.Path, file_info.Name,
                    file_info.FullName, new SqlDateTime(file_info.CreationTime), new SqlDateTime(file_info.LastWriteTime)));
            }

            return _rtn_1;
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
        Quintuple<string, string, string, SqlDateTime, SqlDateTime> _tmp_1 =
          (Quintuple<string, string, string, SqlDateTime, SqlDateTime>)resultObj;
        path = _tmp_1.Item1;
        filename = _tmp_1.Item2;
        path_file = _tmp_1.Item3;
        date_create = _tmp_1.Item4;
        date_modify = _tmp_1.Item5;
    }
}
