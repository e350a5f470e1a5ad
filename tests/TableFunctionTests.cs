/*
 * Runs the table-valued functions through Host.Rows, which gives each row as the columns its
 * fill-row method writes. Success and failure are told apart in two ways. Some functions return
 * null, while others return a single row whose first column holds a negative status code.
 */
using System;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using Xunit;

public class TableFunctionTests
{
    [Fact]
    public void FindFiles_ListsMatchingFiles_WithAndWithoutSubfolders()
    {
        string dir = Host.NewDir();
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
        File.WriteAllText(Path.Combine(dir, "b.csv"), "b");
        File.WriteAllText(Path.Combine(dir, "sub", "c.txt"), "c");

        // The arguments are folder, extension and include-subfolders. With false, only a.txt
        // matches, because b.csv has the wrong extension and c.txt sits in sub. Column 1 holds the
        // file name.
        var top = Host.Rows(typeof(FileFinder), "FindFiles", dir, ".txt", false);
        Assert.Single(top);
        Assert.Equal(new SqlString("a.txt"), top[0][1]);
        // With subfolders included, sub/c.txt also matches, giving 2 rows.
        Assert.Equal(2, Host.Rows(typeof(FileFinder), "FindFiles", dir, ".txt", true).Count);
        // A missing folder gives null, not an empty list.
        Assert.Null(Host.Rows(typeof(FileFinder), "FindFiles", Path.Combine(dir, "none"), ".txt", true));
    }

    [Fact]
    public void FindRowInFile_MatchesFieldOfRow_FiltersByDate_AndReportsMissingFolder()
    {
        string dir = Host.NewDir();
        // The second line's second field is " KEY ", with spaces and capitals. A match on "key"
        // therefore shows that the field is trimmed and compared without regard to case.
        File.WriteAllText(Path.Combine(dir, "f1.csv"), "head\nx; KEY ;y\n");
        File.WriteAllText(Path.Combine(dir, "f2.csv"), "head\nx;other;y\n");
        string today = DateTime.Now.ToString("yyyyMMdd");

        // Both position arguments are 2. Counting from 1, that selects line "x; KEY ;y" and field
        // " KEY ". The date filter uses yyyyMMdd, and files written just now carry today's date.
        var rows = Host.Rows(typeof(LineFinder), "FindRowInFile", dir, "", "key", 2, today, ';', 2, ".csv");
        Assert.Single(rows);
        // Column 0 holds the status, 0 for a match. Column 2 holds the file name.
        Assert.Equal(new SqlInt32(0), rows[0][0]);
        Assert.Equal(new SqlString("f1.csv"), rows[0][2]);
        // Naming the file directly, with an empty date and empty extension, still finds it. The
        // empty date turns the date filter off.
        Assert.Single(Host.Rows(typeof(LineFinder), "FindRowInFile", dir, "f1.csv", "key", 2, "", ';', 2, ""));
        // A date on which no file was written leaves every file out, which gives an empty result
        // rather than null.
        Assert.Empty(Host.Rows(typeof(LineFinder), "FindRowInFile", dir, "", "key", 2, "19000101", ';', 2, ".csv"));

        var missing = Host.Rows(typeof(LineFinder), "FindRowInFile", Path.Combine(dir, "none"), "", "key", 2, "", ';', 2, ".csv");
        // A missing folder yields one row with status -3 instead of null.
        Assert.Equal(new SqlInt32(-3), Assert.Single(missing)[0]);
    }

    [Fact]
    public void RowToColumn_SplitsRowOfTextFileAndOfXlsSheet()
    {
        string dir = Host.NewDir();
        // The second line ends with a delimiter, and the trailing empty field does not become a
        // row.
        File.WriteAllText(Path.Combine(dir, "r.txt"), "h1;h2\na;b;c;\n");

        // -1 reads a text file, while 1 below picks a sheet of the .xls file.
        var text = Host.Rows(typeof(DelimitedFileFunctions), "RowToColumn", dir, "r.txt", ';', 2, -1);
        Assert.Equal(3, text.Count);
        // Column 0 is the field's 1-based position as a plain int, so the third field gives 3 and
        // "c".
        Assert.Equal(new object[] { 3, new SqlString("c") }, text[2]);
        Assert.Null(Host.Rows(typeof(DelimitedFileFunctions), "RowToColumn", dir, "r.txt", ';', 5, -1));

        // sheets.xls is read from the "data" folder beside the test assembly.
        string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        var xls = Host.Rows(typeof(DelimitedFileFunctions), "RowToColumn", data, "sheets.xls", ';', 2, 1);
        Assert.Equal(new SqlString("apple"), xls[0][1]);
        // The numeric cell comes back as the text "3".
        Assert.Equal(new SqlString("3"), xls[1][1]);
        // Row 3 lies past the sheet's data, so the result is null.
        Assert.Null(Host.Rows(typeof(DelimitedFileFunctions), "RowToColumn", data, "sheets.xls", ';', 3, 1));
    }

    [Fact]
    public void InformationSchemaColumns_OutsideSqlServer_GivesOneErrorRow()
    {
        // Outside SQL Server the context connection fails. The error is returned as a row whose
        // first column holds the exception text, while the rest hold empty strings and 0.
        var rows = Host.Rows(typeof(InformationSchemaReader), "INFORMATION_SCHEMA_COLUMNS", "master");
        Assert.Contains("Exception", Assert.Single(rows)[0].ToString());
        Assert.Equal(new object[] { new SqlString(""), new SqlString(""), new SqlString(""), new SqlInt32(0) }, rows[0].Skip(1));
    }
}
