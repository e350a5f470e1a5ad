/*
 * Exposes a table-valued SQL function that lists the columns of every table in a named database by
 * querying its INFORMATION_SCHEMA.COLUMNS view over the context connection. Calls are serialized
 * by a lock on the static obj, and the full row list is built inside the lock before it is
 * returned. columns then maps each list element to the five output columns, with SCHEMA_TABLE
 * formed as schema.table.
 */
using System;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using System.Security.Principal;

using Functions.tuple;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;

public class InformationSchemaReader
{
    /// <summary>
    /// Shared by all calls in the application domain, so concurrent invocations run one at a time.
    /// </summary>
    private static readonly object obj = new object();
    private static bool free = true;

    [SqlFunction(FillRowMethodName = "columns", SystemDataAccess = SystemDataAccessKind.Read,
        TableDefinition = "TABLE_SCHEMA nvarchar(255),TABLE_NAME nvarchar(255),SCHEMA_TABLE nvarchar(255),COLUMN_NAME nvarchar(255),ORDINAL_POSITION int")]
    public static IEnumerable INFORMATION_SCHEMA_COLUMNS(string db)
    {
        List<Quintuple<string, string, string, string, SqlInt32>> rows;
        try
        {
            lock (obj)
            {
                rows = new List<Quintuple<string, string, string, string, SqlInt32>>();
                SqlConnection c1 = new SqlConnection("context connection=true");
                c1.Open();

                // The database name is bracket-quoted with any ] doubled: "my]db" becomes
                // [my]]db].
                string _sql = "select TABLE_SCHEMA,TABLE_NAME,COLUMN_NAME,ORDINAL_POSITION from [" + db.Replace("]", "]]") +
                              "].INFORMATION_SCHEMA.COLUMNS";
                SqlCommand cmd = new SqlCommand(_sql, c1);
                SqlDataReader r = cmd.ExecuteReader();

                while (r.Read())
                {
                    rows.Add(new Quintuple<string, string, string, string, SqlInt32>(r[0].ToString(), r[1].ToString(), r[0] + "." + r[1],
                        r[2].ToString(), SqlInt32.Parse(r[3].ToString())));
                }

                cmd.Dispose();
                r.Dispose();
                c1.Close();

                return rows;
            }
        }
        catch (Exception e1)
        {
            rows = new List<Quintuple<string, string, string, string, SqlInt32>>();
            string message = e1.ToString();
            // Errors become one row whose TABLE_SCHEMA holds up to 254 characters of the exception
            // text, with the other columns empty and the position 0.
            rows.Add(new Quintuple<string, string, string, string, SqlInt32>(message.Substring(0, Math.Min(254, message.Length)), "", "", "", 0));
            return rows;
        }
    }

    private static void columns(Object resultObj, out SqlString TABLE_SCHEMA, out SqlString TABLE_NAME,
    out SqlString SCHEMA_TABLE, out SqlString COLUMN_NAME, out SqlInt32 ORDINAL_POSITION)
    {
        Quintuple<string, string, string, string, SqlInt32> result =
          (Quintuple<string, string, string, string, SqlInt32>)resultObj;
        TABLE_SCHEMA = result.Item1;
        TABLE_NAME = result.Item2;
        SCHEMA_TABLE = result.Item3;
        COLUMN_NAME = result.Item4;
        ORDINAL_POSITION = result.Item5;
    }

}
