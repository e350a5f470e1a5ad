// SqlHost: a stand-in for SQL Server, which loads Functions.dll and calls its objects. It finds the
// object by reflection, converts each argument as SQL Server converts T-SQL values, and prints what
// SQL Server would return, NULL for null.
//   SqlHost Class.Method args...                    a [SqlFunction]: its rows, or its value
//   SqlHost Type literal step...                    a user-defined type: Parse(literal), then each step
//   SqlHost Aggregate args... -- values... [-- ...] a user-defined aggregate, one instance a group
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.SqlServer.Server;

static class Program
{
    /// <summary>
    /// The part before the first dot names a type in the assembly holding InlineAggr, and GetType
    /// throws if it is absent. A second part selects function mode; otherwise the aggregate
    /// attribute decides between aggregate and user-defined type modes.
    /// </summary>
    static void Main(string[] args)
    {
        string[] name = args[0].Split('.');
        Type type = typeof(InlineAggr).Assembly.GetType(name[0], true);
        if (name.Length > 1) Function(type, type.GetMethod(name[1]), args.Skip(1).ToArray());
        else if (type.GetCustomAttribute<SqlUserDefinedAggregateAttribute>() != null) Aggregate(type, args.Skip(1).ToArray());
        else UserType(type, args[1], args.Skip(2).ToArray());
    }

    static object Value(Type type, string arg)
    {
        // Only int, bool, char and SqlString are converted, and any other parameter type receives
        // the raw string. A bool is true only for "1" or "true" in any case, so "yes" gives false;
        // char takes just the first character.
        if (type == typeof(int)) return int.Parse(arg);
        if (type == typeof(bool)) return arg == "1" || arg.Equals("true", StringComparison.OrdinalIgnoreCase);
        if (type == typeof(char)) return arg[0];
        if (type == typeof(SqlString)) return new SqlString(arg);
        return arg;
    }

    static object[] Values(ParameterInfo[] parameters, IEnumerable<string> args)
    {
        // Zip stops at the shorter sequence, so surplus arguments are dropped, while too few leave
        // the array short and Invoke then throws a parameter-count error.
        return parameters.Zip(args, (p, a) => Value(p.ParameterType, a)).ToArray();
    }

    static string Text(object value)
    {
        // Both a CLR null and a SqlTypes value whose IsNull is true print as NULL.
        return value == null || (value as INullable)?.IsNull == true ? "NULL" : value.ToString();
    }

    // Stored and read back, as SQL Server stores a user-defined type or a partial aggregate.
    static object Stored(Type type, object value)
    {
        MemoryStream m = new MemoryStream();
        ((IBinarySerialize)value).Write(new BinaryWriter(m));
        // Rewinds so Read starts at the bytes Write produced; the copy is then built with a
        // parameterless constructor before reading.
        m.Position = 0;
        object read = Activator.CreateInstance(type);
        ((IBinarySerialize)read).Read(new BinaryReader(m));
        return read;
    }

    static void Function(Type type, MethodInfo function, string[] args)
    {
        object result = function.Invoke(null, Values(function.GetParameters(), args));
        // The method must carry [SqlFunction]; without a fill-row method name it is scalar and its
        // value is printed directly.
        string fill = function.GetCustomAttribute<SqlFunctionAttribute>().FillRowMethodName;
        if (string.IsNullOrEmpty(fill))
        {
            Console.WriteLine(Text(result));
            return;
        }
        MethodInfo row = type.GetMethod(fill, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        // A null result yields no rows. Each row object is passed as the fill method's first
        // argument, and Invoke writes the remaining out parameters back into columns, which are
        // printed tab-separated.
        foreach (object r in (IEnumerable)result ?? new object[0])
        {
            object[] columns = new object[row.GetParameters().Length];
            columns[0] = r;
            row.Invoke(null, columns);
            Console.WriteLine(string.Join("\t", columns.Skip(1).Select(Text)));
        }
    }

    static void UserType(Type type, string literal, string[] steps)
    {
        MethodInfo parse = type.GetMethod("Parse");
        object value = parse.Invoke(null, Values(parse.GetParameters(), new[] { literal }));
        for (int i = 0; i < steps.Length; )
        {
            // Each step works on a freshly serialized and read copy, as SQL Server would store the
            // value between statements.
            value = Stored(type, value);
            // A step "Name=value" sets a property and "Name" prints a property. Any other name is
            // a method whose arguments are the following steps, which are consumed by advancing i
            // by its parameter count.
            string[] set = steps[i++].Split(new[] { '=' }, 2);
            PropertyInfo property = type.GetProperty(set[0]);
            if (set.Length == 2) property.SetValue(value, Value(property.PropertyType, set[1]));
            else if (property != null) Console.WriteLine(Text(property.GetValue(value)));
            else
            {
                MethodInfo method = type.GetMethod(set[0]);
                object result = method.Invoke(value, Values(method.GetParameters(), steps.Skip(i)));
                i += method.GetParameters().Length;
                if (method.ReturnType != typeof(void)) Console.WriteLine(Text(result));
            }
        }
        Console.WriteLine(Text(value));
    }

    static void Aggregate(Type type, string[] args)
    {
        List<List<string>> groups = new List<List<string>>();
        // Arguments before the first "--" are extra Accumulate arguments shared by every call, and
        // each "--" starts a new group, so "x -- 1 2 -- 3" gives rest [x] and groups [1,2] and
        // [3].
        foreach (string a in args.SkipWhile(a => a != "--"))
        {
            if (a == "--") groups.Add(new List<string>());
            else groups.Last().Add(a);
        }
        MethodInfo accumulate = type.GetMethod("Accumulate");
        ParameterInfo[] parameters = accumulate.GetParameters();
        object[] rest = Values(parameters.Skip(1).ToArray(), args.TakeWhile(a => a != "--"));
        object first = null;
        foreach (List<string> group in groups)
        {
            object aggregate = Activator.CreateInstance(type);
            type.GetMethod("Init").Invoke(aggregate, null);
            foreach (string v in group)
            {
                accumulate.Invoke(aggregate, new[] { Value(parameters[0].ParameterType, v) }.Concat(rest).ToArray());
            }
            // The first group's instance is kept as is; each later one is stored and read back,
            // then merged into it, and Terminate on the first gives the printed result.
            if (first == null) first = aggregate;
            else type.GetMethod("Merge").Invoke(first, new[] { Stored(type, aggregate) });
        }
        Console.WriteLine(Text(type.GetMethod("Terminate").Invoke(first, null)));
    }
}
