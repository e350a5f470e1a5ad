/*
 * Stands in for SQL Server and for outside services in the tests. It makes unique temporary
 * folders, finds free loopback ports and starts python3 servers, waiting until they accept
 * connections. It also enumerates table-valued functions through their fill-row methods and
 * round-trips IBinarySerialize values through a stream.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Microsoft.SqlServer.Server;

// Calls the assembly's objects the way SQL Server does.
static class Host
{
    public static string NewDir()
    {
        // The "N" format gives 32 hex digits with no hyphens, so every call gets a new folder
        // name. The folder exists before the path is returned.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static int FreePort()
    {
        // Port 0 lets the operating system choose an unused port. The listener is stopped so a
        // server started afterwards can bind that port.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // A server of Debian's python3 on 127.0.0.1:port, returned once it takes connections.
    public static Process Server(string args, int port)
    {
        Process p = Process.Start(new ProcessStartInfo("/usr/bin/python3", args) { UseShellExecute = false });
        // The server is polled up to 100 times, 100 ms apart, so it has about 10 seconds. If it
        // never accepts a connection, the process is killed and an exception is thrown.
        for (int i = 0; i < 100; ++i)
        {
            try { new TcpClient("127.0.0.1", port).Close(); return p; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        p.Kill();
        throw new Exception("no server on port " + port);
    }

    // A table-valued function: each row goes through the fill-row method its attribute names.
    public static List<object[]> Rows(Type type, string function, params object[] args)
    {
        MethodInfo f = type.GetMethod(function);
        IEnumerable rows = (IEnumerable)f.Invoke(null, args);
        // A null enumerable is passed through, so tests can assert that a function returned null.
        if (rows == null) return null;
        // The fill-row method is looked up by the name in the function's SqlFunction attribute, as
        // a non-public static method.
        MethodInfo fill = type.GetMethod(f.GetCustomAttribute<SqlFunctionAttribute>().FillRowMethodName,
            BindingFlags.NonPublic | BindingFlags.Static);
        List<object[]> result = new List<object[]>();
        foreach (object row in rows)
        {
            // The argument array has one slot per fill-row parameter, and slot 0 holds the row.
            // Invoke writes the out values back into the array, and Skip(1) drops the row so only
            // the columns remain.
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
        // Rewinding to 0 lets Read start at the first written byte. The value is read into a fresh
        // T, so only the serialized state carries over.
        m.Position = 0;
        T read = new T();
        read.Read(new BinaryReader(m));
        return read;
    }
}
