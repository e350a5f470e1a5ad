/*
 * Checks FileHelper's file operations against a fresh temporary folder. SetFile's mode argument
 * picks copy, move or delete, and streams and attributes are opened through out parameters.
 * Success is reported as an empty string and failure as text starting "ERRORE".
 */
using System.IO;
using Xunit;

public class FileHelperTests
{
    [Fact]
    public void SetFile_CopiesMovesAndDeletes_AndReportsMissingSource()
    {
        string dir = Host.NewDir() + "\\";
        File.WriteAllText(dir + "a.txt", "data");
        FileHelper h = new FileHelper();

        // Mode 0 copies. The "copy" folder was never created, so SetFile creates the target folder
        // itself.
        Assert.Equal("", h.SetFile(dir, "a.txt", dir + "copy\\", "b.txt", 0, false));
        Assert.Equal("data", File.ReadAllText(dir + "copy\\b.txt"));
        // Mode 1 moves the file, so the source is gone afterwards.
        Assert.Equal("", h.SetFile(dir, "a.txt", dir + "moved\\", "c.txt", 1, false));
        Assert.False(File.Exists(dir + "a.txt"));
        Assert.True(File.Exists(dir + "moved\\c.txt"));
        // Mode 2 deletes. The target folder and name are left empty because a delete needs
        // neither.
        Assert.Equal("", h.SetFile(dir + "moved\\", "c.txt", "", "", 2, false));
        Assert.False(File.Exists(dir + "moved\\c.txt"));

        // a.txt was moved away above, so this copy fails and its message carries the code 2 after
        // the prefix.
        string err = h.SetFile(dir, "a.txt", dir, "d.txt", 0, false);
        Assert.StartsWith("ERRORE - 2 - ", err);
        Assert.Contains("does not exists", err);
    }

    [Fact]
    public void StreamWriterThenReader_AndFileAttributes()
    {
        string file = Host.NewDir() + "\\w.txt";
        FileHelper h = new FileHelper();

        Assert.Equal("", h.SetStreamWriter(file, 0, out StreamWriter w));
        w.Write("line");
        w.Close();
        Assert.Equal("", h.SetStreamReader(file, 0, out StreamReader r));
        Assert.Equal("line", r.ReadLine());
        r.Close();

        // The attributes come back as a FileHelper.FileAttributes value whose Length matches
        // FileInfo's.
        Assert.Equal("", h.SetFileAttributes(file, out FileHelper.FileAttributes a));
        Assert.Equal("w.txt", a.Name);
        Assert.Equal(new FileInfo(file).Length, a.Length);
        // A missing file makes the reader fail with an ERRORE message instead of throwing.
        Assert.StartsWith("ERRORE", h.SetStreamReader(file + ".none", 0, out r));
    }
}
