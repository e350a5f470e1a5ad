/*
 * Checks MailSender and NetworkFileDownloader against real local servers started by Host. Each
 * server is killed in a finally block before the results are inspected, even when a call fails. On
 * success the methods return 1, and on failure they return a negative number that identifies the
 * stage that failed.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class NetworkTests
{
    [Fact]
    public void SendMail_DeliversToEachAddress_WithBodyAndAttachment_AndGivesTheStageOnAClosedPort()
    {
        string box = Host.NewDir();
        // The aiosmtpd Mailbox handler stores mail as a maildir, which needs cur, new and tmp
        // folders.
        foreach (string d in new[] { "cur", "new", "tmp" }) Directory.CreateDirectory(Path.Combine(box, d));
        string file = Path.Combine(Host.NewDir(), "note.txt");
        File.WriteAllText(file, "attached text");
        int port = Host.FreePort();
        Process smtp = Host.Server("-m aiosmtpd -n -l 127.0.0.1:" + port + " -c aiosmtpd.handlers.Mailbox " + box, port);
        try
        {
            // The user name and password are empty. The To field takes a comma-separated list, and
            // the body is HTML.
            Assert.Equal(1, MailSender.SendMail("127.0.0.1", "", "", port, false, "me@example.org",
                "a@example.org,b@example.org", "c@example.org", "Report", "<b>done</b>", file));
        }
        finally { smtp.Kill(); }
        // Single confirms that the two To addresses and one Cc produced exactly one stored
        // message.
        string mail = File.ReadAllText(Directory.GetFiles(Path.Combine(box, "new")).Single());
        Assert.Contains("To: a@example.org, b@example.org", mail);
        Assert.Contains("Cc: c@example.org", mail);
        Assert.Contains("Subject: Report", mail);
        Assert.Contains("text/html", mail);
        Assert.Contains("<b>done</b>", mail);
        Assert.Contains("attachment; filename=note.txt", mail);
        // The attachment is sent base64 encoded, so the encoding of its ASCII text must appear in
        // the raw mail.
        Assert.Contains(System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("attached text")), mail);

        // Nothing listens on a newly freed port, so sending fails at the connection stage with
        // -50, even with an empty body and no attachment.
        Assert.Equal(-50, MailSender.SendMail("127.0.0.1", "", "", Host.FreePort(), false, "me@example.org",
            "a@example.org", "", "Report", "", ""));
    }

    [Fact]
    public void DownloadFromNetwork_SavesTheSameBytes_AndGivesTheStageOnAMissingUrl()
    {
        string served = Host.NewDir();
        // The bytes 250 and 255 would not survive a text conversion, so equality shows a
        // byte-for-byte copy.
        byte[] bytes = { 0, 1, 2, 250, 255 };
        File.WriteAllBytes(Path.Combine(served, "f.bin"), bytes);
        // The "sub" folder does not exist yet. The read below succeeds only because the download
        // creates it.
        string target = Host.NewDir() + "\\sub";
        int port = Host.FreePort();
        Process http = Host.Server("-m http.server " + port + " --bind 127.0.0.1 --directory " + served, port);
        try
        {
            string url = "http://127.0.0.1:" + port + "/";
            Assert.Equal(1, NetworkFileDownloader.DownloadFromNetwork("", "", "", url + "f.bin", target, "g.bin"));
            Assert.Equal(bytes, File.ReadAllBytes(target + "\\g.bin"));
            // Python's http.server answers a missing path with an HTTP error, which the downloader
            // reports as -40.
            Assert.Equal(-40, NetworkFileDownloader.DownloadFromNetwork("", "", "", url + "none", target, "h.bin"));
        }
        finally { http.Kill(); }
    }
}
