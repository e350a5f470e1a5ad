/*
 * Implements a SQL Server CLR user-defined type that stores a list of strings split on a delimiter
 * character, '|' by default. The list s_val holds the items. After each mutator changes the list,
 * text() rebuilds the joined string s, which ToString, value_del and the Delimiter setter read
 * back. Read and Write carry the list, the joined text, the delimiter and p in a fixed order, and
 * both do nothing for an instance flagged null.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.Server;

[Serializable]
[SqlUserDefinedType(Format.UserDefined, MaxByteSize = -1, IsFixedLength = false)]
public struct Array : INullable, IBinarySerialize
{
    private bool is_Null;
    /// <summary>
    /// Joined form of s_val, rebuilt by text(). A Parse of empty text leaves it null.
    /// </summary>
    private StringBuilder s;
    private List<string> s_val;
    private char d;
    private int p;

    public bool IsNull
    {
        get
        {
            return is_Null;
        }
    }

    public static Array Null
    {
        get
        {
            return new Array() { is_Null = true };
        }
    }

    public override string ToString()
    {
        return s.ToString();
    }

    [SqlMethod(InvokeIfReceiverIsNull = true, OnNullCall = true)]
    public static Array Parse(SqlString s)
    {
        Array u = new Array();
        u.is_Null = s.IsNull;

        u.s_val = new List<string>();
        u.d = '|';
        // Empty input keeps an empty list and leaves s unset, so value and value_del return null
        // until a mutator runs text().
        if (!u.IsNull && !s.Equals(""))
        {
            u.value_add(s.Value);
        }

        return u;
    }

    public void Read(BinaryReader r)
    {
        if (!is_Null && r != null)
        {
            int c = r.ReadInt32();
            s_val = new List<string>();
            for (int i = 0; i < c; i++)
            {
                s_val.Add(r.ReadString());
            }

            bool t1 = r.ReadBoolean();
            if (t1)
            {
                s = new StringBuilder(r.ReadString());
            }
            else
            {
                r.ReadString();
                s = new StringBuilder();
            }
            d = r.ReadChar();
            p = r.ReadInt32();
        }
    }

    public void Write(BinaryWriter w)
    {
        if (!is_Null && w != null)
        {
            w.Write(s_val.Count);
            foreach (var s1 in s_val)
            {
                w.Write(s1);
            }

            if (s == null || s.Length == 0)
            {
                w.Write(false);
                w.Write("");
            }
            else
            {
                w.Write(true);
                w.Write(s.ToString());
            }

            w.Write(d);
            w.Write(p);
        }
    }

    public SqlString value(int pos)
    {
        // Out-of-range positions give SQL NULL. Items longer than 4000 characters are cut, so a
        // 5000-character item returns its first 4000.
        if (s == null || pos > s_val.Count - 1 || pos < 0) return null;
        else return s_val[pos].Substring(0, Math.Min(4000, s_val[pos].Length));
    }

    public SqlString value_del(int pos, char del)
    {
        if (s == null) return null;
        // Splits the joined text on a caller-chosen delimiter instead of d, so with text "a,b|c"
        // value_del(1, ',') returns "b|c".
        string[] v = s.ToString().Split(del);
        if (pos > v.Length - 1 || pos < 0) return null;
        else return v[pos].Substring(0, Math.Min(4000, v[pos].Length));
    }

    [SqlMethod(IsMutator = true, InvokeIfReceiverIsNull = true, OnNullCall = true)]
    public void value_add(string v)
    {
        if (!is_Null && v != null)
        {
            // A list holding a single empty string comes from splitting empty text, as the
            // Delimiter setter can do. Clearing it first keeps that placeholder from becoming a
            // leading empty item.
            if (s_val.Count == 1 && s_val[0].Equals(""))
            {
                s_val.Clear();
            }
            // Split keeps empty pieces, so "a||b" adds three items, the middle one empty.
            s_val.AddRange(v.Split(d));
            text();
        }

    }

    [SqlMethod(IsMutator = true, InvokeIfReceiverIsNull = true, OnNullCall = true)]
    public void value_remove(string v)
    {
        if (!is_Null && v != null)
        {
            string[] array = v.Split(d);

            foreach (var c1 in array)
            {
                // Every occurrence of each listed value is removed, not just the first.
                s_val.RemoveAll(t => t == c1);
            }
            text();
        }
    }

    [SqlMethod(IsMutator = true, InvokeIfReceiverIsNull = true, OnNullCall = true)]
    public void value_clear()
    {
        if (!is_Null)
        {
            s_val.Clear();
            text();
        }
    }

    [SqlMethod(IsMutator = true, InvokeIfReceiverIsNull = true, OnNullCall = true)]
    public void value_removeat(string p)
    {
        if (!is_Null && p != null)
        {
            // Non-numeric pieces are dropped, so "0|x|2" yields positions 0 and 2.
            int[] positions = p.Split(d).Where(t => int.TryParse(t, out int parsed)).Select(int.Parse).ToArray();
            foreach (var item in positions)
            {
                if (item < s_val.Count && item >= 0)
                {
                    // Marking with null first and compacting afterwards keeps every position
                    // relative to the list as it was before this call: on [a,b,c], "0|2" leaves
                    // [b].
                    s_val[item] = null;
                }
            }
            s_val = s_val.Where(t => t != null).ToList();
            text();
        }
    }

    private string text()
    {
        s = new StringBuilder();
        foreach (var s1 in s_val)
        {
            s.Append(s1).Append(d);
        }
        // Drops the trailing delimiter, so [a,b] gives "a|b|" and then "a|b". On an empty list
        // both arguments are 0 and nothing is removed.
        s.Remove(Math.Max(0, s.Length - 1), Math.Min(s.Length, 1));
        return s.ToString();
    }

    public char Delimiter
    {
        [SqlMethod(InvokeIfReceiverIsNull = true)]
        get
        {
            return d;
        }
        [SqlMethod(InvokeIfReceiverIsNull = true)]
        set
        {
            if (!is_Null && value != d)
            {
                // The current joined text is re-split on the new delimiter: text "a,b|c" with ','
                // becomes ["a", "b|c"].
                d = value;
                s_val.Clear();
                value_add(s.ToString());
            }
        }
    }

    public int count
    {
        get { return s_val.Count; }
    }
}
