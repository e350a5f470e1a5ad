/*
 * Downloads a URL to path\file with Windows network credentials. It returns 1 on success or the
 * negated stage at which an exception occurred; a malformed URL, for instance, fails at stage 10
 * and returns -10.
 */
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
        string err;
        int stage = 1;
        try
        {
            FileHelper helper = new FileHelper();

            stage = 10;
            Uri uri = new Uri(url);

            stage = 20;

            WebClient client = new WebClient();
            client.Credentials = new NetworkCredential(user, pass, domain);
            client.Headers.Add(HttpRequestHeader.UserAgent,
                               "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)");

            stage = 30;

            err = helper.SetDirectory(path);
            if (!err.Equals(""))
            {
                throw new Exception(err);
            }

            stage = 40;
            // SecurityProtocol is a process-wide static, so this choice of TLS 1.1 and 1.2 also
            // applies to other requests in the same application domain.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            err = helper.SetDownloadFile(client, uri, path + "\\" + file);
            if (!err.Equals(""))
            {
                throw new Exception(err);
            }

            return 1;
        }
        catch (Exception)
        {
            return -stage;
        }
    }
}
