using System;
using System.Net;
using Microsoft.SqlServer.Server;

using Functions.tuple;
using System.Data.SqlTypes;

public class NetworkFileDownloader
{
    [SqlFunction(SystemDataAccess = SystemDataAccessKind.Read)]
    public static int DownloadFromNetwork(string domain, string user, string pass, string url, string path, string file)
    {
        string _rtn_0;
        int _rtn_1 = 1;
        try
        {
            FileHelper v = new FileHelper();

            _rtn_1 = 10;
            Uri uri = new Uri(url);

            _rtn_1 = 20;

            WebClient client = new WebClient();
            client.Credentials = new NetworkCredential(user, pass, domain);
            client.Headers.Add(HttpRequestHeader.UserAgent,
                               "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)");

            _rtn_1 = 30;

            _rtn_0 = v.SetDirectory(path);
            if (!_rtn_0.Equals(""))
            {
                throw new Exception(_rtn_0);
            }

            _rtn_1 = 40;
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            _rtn_0 = v.SetDownloadFile(client, uri, path + "\\" + file);
            if (!_rtn_0.Equals(""))
            {
                throw new Exception(_rtn_0);
            }

            return 1;
        }
        catch (Exception)
        {
            return -_rtn_1;
        }
    }
}
