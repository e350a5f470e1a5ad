/*
 * Checks the user-defined Array and Array_old types and the InlineAggr aggregate. Each is also
 * passed through Host.Stored, the binary write and read SQL Server performs. The helpers Partial
 * and Aggregate build an aggregate and round-trip it before Merge or Terminate, so state lost in
 * serialization shows up as a wrong result.
 */
using System.Data.SqlTypes;
using Xunit;

public class UserTypeTests
{
    [Fact]
    public void Array_EditsItsValues_AndSurvivesStorage()
    {
        Array a = Array.Parse("a|b|c");
        // Parse splits "a|b|c" at '|', and value_add splits "d|e" the same way, giving a,b,c,d,e.
        // Removing "b" leaves a,c,d,e. Removing at "0|9" drops index 0 and ignores 9, which is out
        // of range, leaving c,d,e.
        a.value_add("d|e");
        a.value_remove("b");
        a.value_removeat("0|9");
        Assert.Equal("c|d|e", a.ToString());
        Assert.Equal(3, a.count);
        // value is zero-based, and an index past the end gives SQL null instead of an exception.
        Assert.Equal(new SqlString("d"), a.value(1));
        Assert.True(a.value(3).IsNull);

        a = Host.Stored(a);
        Assert.Equal('|', a.Delimiter);
        // "x,y" is added as a single item because the delimiter is still '|'.
        a.value_add("x,y");
        a.Delimiter = ',';
        // After the switch to ',', value splits the text "c|d|e|x,y" at commas into "c|d|e|x" and
        // "y". ToString keeps the text unchanged.
        Assert.Equal(new SqlString("y"), a.value(1));
        Assert.Equal("c|d|e|x,y", a.ToString());
        a.value_clear();
        Assert.Equal(0, a.count);
        Assert.Equal("", a.ToString());
    }

    [Fact]
    public void ArrayOld_SplitsByItsDelimiter_AndSurvivesStorage()
    {
        // Parse splits at '|' by default, so "a,b" is item 0.
        Array_old a = Array_old.Parse("a,b|c");
        Assert.Equal(new SqlString("a,b"), a.value(0));
        // setdel returns the whole raw text, and later reads split at ','.
        Assert.Equal(new SqlString("a,b|c"), a.setdel(','));
        Assert.Equal(new SqlString("b|c"), a.value(1));

        a = Host.Stored(a);
        // The delimiter set before storage survives the round trip.
        Assert.Equal(',', a.SetDel);
        a.Value = "x,y";
        Assert.Equal(new SqlString("y"), a.value(1));
        Assert.True(a.value(2).IsNull);
        Assert.Equal(new SqlString("x,y"), a.GetRaw());
        Assert.Equal("x,y", Host.Stored(a).ToString());

        // A value stored with the default delimiter still splits at '|' after being read back.
        a = Host.Stored(Array_old.Parse("a|b"));
        a.Value = "x|y";
        Assert.Equal(new SqlString("y"), a.value(1));
    }

    [Fact]
    public void Array_ValueDel_SplitsByTheGivenDelimiter()
    {
        Array a = Array.Parse("a,b|c");
        // value_del splits by the delimiter passed to it, here ',', giving "a" and "b|c". Index 2
        // is past the end, so it gives null.
        Assert.Equal(new SqlString("b|c"), a.value_del(1, ','));
        Assert.True(a.value_del(2, ',').IsNull);
    }

    // A partial aggregate, stored as SQL Server stores it.
    static InlineAggr Partial(bool distinct, int sort, params string[] values)
    {
        // Init comes before any Accumulate. A null entry is passed as SqlString.Null, and every
        // value is accumulated with ',' as the separator.
        InlineAggr g = new InlineAggr();
        g.Init();
        foreach (string v in values) g.Accumulate(v == null ? SqlString.Null : v, ',', distinct, sort);
        return Host.Stored(g);
    }

    static SqlString Aggregate(bool distinct, int sort, params string[] values)
    {
        // Terminate runs on the stored copy, so the result depends only on what survived
        // serialization.
        return Partial(distinct, sort, values).Terminate();
    }

    [Fact]
    public void InlineAggr_JoinsValues_SortedOrInOrder_DistinctOrNot()
    {
        // Sort 1 orders values ascending, -1 descending and 0 keeps input order. Nulls are
        // skipped, and duplicates stay unless distinct is on.
        Assert.Equal(new SqlString("a,b,b,c"), Aggregate(false, 1, "b", "c", null, "a", "b"));
        Assert.Equal(new SqlString("c,b,b,a"), Aggregate(false, -1, "b", "c", null, "a", "b"));
        Assert.Equal(new SqlString("b,c,a,b"), Aggregate(false, 0, "b", "c", null, "a", "b"));
        // Distinct keeps the first occurrence of each value, so b,c,a,b becomes b,c,a.
        Assert.Equal(new SqlString("b,c,a"), Aggregate(true, 0, "b", "c", null, "a", "b"));
        Assert.Equal(new SqlString("a,b,c"), Aggregate(true, 1, "b", "c", "a", "b"));
        // With only a null accumulated, the result is SQL null rather than an empty string.
        Assert.True(Aggregate(false, 0, (string)null).IsNull);
    }

    [Fact]
    public void InlineAggr_Merge_AddsTheOtherGroupsValues()
    {
        InlineAggr g = Partial(true, 1, "c", "a");
        // Merging distinct, sorted groups combines c,a with b,a,d. The repeated "a" is dropped,
        // giving a,b,c,d.
        g.Merge(Partial(true, 1, "b", "a", "d"));
        Assert.Equal(new SqlString("a,b,c,d"), g.Terminate());

        g = Partial(false, 0, "c", "a");
        g.Merge(Partial(false, 0, "b", "a", "b"));
        // Without sorting, this group's values come first, then the merged group's, in their input
        // order.
        Assert.Equal(new SqlString("c,a,b,a,b"), g.Terminate());
    }
}
