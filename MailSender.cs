/*
 * Sends one HTML e-mail through an SMTP server with the given credentials, port and SSL setting,
 * optionally with file attachments. The return value is 1 on success. If an exception occurs, it
 * is the negated stage reached, from -1 to -50, which shows roughly where sending failed. The
 * message, once created, is disposed on every exit.
 */
using System;
using System.Net.Mail;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Linq;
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

public class MailSender
{
    [SqlFunction(SystemDataAccess = SystemDataAccessKind.Read)]
    public static int SendMail(string smtpserver, string user, string pass, int port, bool EnableSsl, string from, string to, string cc, string subject, string body, string attachment)
    {
        FileHelper helper;
        Attachment attach = null;

        int stage = 1;
        MailMessage mail = null;
        try
        {
            helper = new FileHelper();

            stage = 10;
            mail = new MailMessage();
            SmtpClient SmtpServer = new SmtpClient(smtpserver);

            stage = 20;
            SmtpServer.Port = port;
            SmtpServer.Credentials = new NetworkCredential(user, pass);
            SmtpServer.EnableSsl = EnableSsl;

            stage = 30;
            mail.From = new MailAddress(from);
            // Addresses are split on commas and each bad one is skipped on its own. An empty cc
            // string splits into one empty entry, which adds nobody without failing the send.
            string[] to2 = to.Split(',');
            foreach (var address in to2)
            {
                try
                {
                    mail.To.Add(address);
                }
                catch (Exception)
                {
                }
            }
            string[] cc2 = cc.Split(',');
            foreach (var address in cc2)
            {
                try
                {
                    mail.CC.Add(address);
                }
                catch (Exception)
                {
                }
            }

            mail.Subject = subject;
            mail.Body = body;
            mail.IsBodyHtml = true;

            stage = 40;
            string[] attachs = new string[0];
            // An empty attachment string means no attachments. Otherwise each comma-separated
            // entry is passed to FileHelper.SetAttachment, and the attachment it gives is added to
            // the message.
            if (attachment.Length > 0)
            {
                attachs = attachment.Split(',');
            }
            foreach (var file in attachs)
            {
                helper.SetAttachment(file, out attach);
                mail.Attachments.Add(attach);
            }

            stage = 50;
            SmtpServer.Send(mail);

            return 1;
        }
        catch (System.Exception)
        {
            // For example, a null to or cc string throws during stage 30 and returns -30.
            return -stage;
        }
        finally
        {
            if (mail != null) mail.Dispose();
        }
    }
}
