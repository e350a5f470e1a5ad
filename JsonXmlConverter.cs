/*
 * Converts between JSON and XML text with Json.NET. Every exception is swallowed, so input that
 * cannot be converted returns SQL NULL.
 */
using System;
using System.IO;
using System.Xml;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Principal;

using System.IO.Compression;

using HtmlAgilityPack;
using ICSharpCode.SharpZipLib.Zip;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Microsoft.SqlServer.Server;
using System.Data.SqlClient;
using System.Data.SqlTypes;


using Functions.tuple;

public class JsonXmlConverter
{
    [SqlFunction(SystemDataAccess = SystemDataAccessKind.Read)]
    public static string JsonXml(string json)
    {
        string result = null;
        StringWriter sw = null;
        XmlWriter xw = null;
        try
        {
            // Json.NET needs the JSON to have a single root property to form the XML root element,
            // so {"a":1,"b":2} fails and yields null.
            XmlDocument xml = JsonConvert.DeserializeXmlNode(json);

            sw = new StringWriter();
            // Omitting the declaration returns only the element markup.
            XmlWriterSettings s = new XmlWriterSettings { OmitXmlDeclaration = true };
            xw = XmlWriter.Create(sw, s);
            xml.WriteTo(xw);
            xw.Flush();

            result = sw.GetStringBuilder().ToString();
        }
        catch (Exception)
        {
        }
        finally
        {
            if (xw != null) xw.Close();
            if (sw != null) sw.Close();
        }
        return result;
    }

    [SqlFunction(SystemDataAccess = SystemDataAccessKind.Read)]
    public static string XmlJson(string xml)
    {
        string result = null;
        try
        {
            var doc = new XmlDocument();
            // With no resolver, external entities and DTDs are not fetched while the text is
            // loaded.
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            // Formatting.None produces compact JSON on one line.
            result = JsonConvert.SerializeXmlNode(doc, Newtonsoft.Json.Formatting.None);
        }
        catch (Exception)
        {
        }
        return result;
    }
}
