using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.SqlServer.Server;

// Calls the assembly's objects the way SQL Server does.
static class Host
{
    public static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // A table-valued function: each row goes through the fill-row method its attribute names.
    public static List<object[]> Rows(Type type, string function, params object[] args)
    {
        MethodInfo f = type.GetMethod(function);
        IEnumerable rows = (IEnumerable)f.Invoke(null, args);
        if (rows == null) return null;
        MethodInfo fill = type.GetMethod(f.GetCustomAttribute<SqlFunctionAttribute>().FillRowMethodName,
            BindingFlags.NonPublic | BindingFlags.Static);
        List<object[]> result = new List<object[]>();
        foreach (object row in rows)
        {
            object[] columns = new object[fill.GetParameters().Length];
            columns[0] = row;
            fill.Invoke(null, columns);
            result.Add(columns.Skip(1).ToArray());
        }
        return result;
    }

    // A user-defined type or aggregate, stored and read back.
    public static T Stored<T>(T value) where T : IBinarySerialize, new()
    {
        MemoryStream m = new MemoryStream();
        value.Write(new BinaryWriter(m));
        m.Position = 0;
        T read = new T();
        read.Read(new BinaryReader(m));
        return read;
    }
}
