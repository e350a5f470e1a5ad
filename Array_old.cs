/*
 * Implements an earlier form of the delimited-list user-defined type, keeping the raw text s next
 * to its split array s_val. Parse fixes the delimiter to '|', and the Value and SetDel setters
 * re-split the raw text whenever it or the delimiter changes. Write emits the item count, the
 * items, the raw text and the delimiter, and Read takes them back in that order.
 */
using System;
using System.IO;
using Microsoft.SqlServer.Server;
using System.Data.SqlTypes;

[Serializable]
[SqlUserDefinedType(Format.UserDefined, MaxByteSize = -1)]
public struct Array_old : INullable, IBinarySerialize
{
    private bool is_Null;
    private SqlString s;
    private string[] s_val;
    private char del;

    public bool IsNull
    {
        get
        {
            return is_Null;
        }
    }

    public static Array_old Null
    {
        get
        {
            return new Array_old() { is_Null = true };
        }
    }

    public override string ToString()
    {
        return s.Value;
    }

    public static Array_old Parse(SqlString s)
    {
        Array_old u = new Array_old();
        u.s = s.Value;
        u.del = '|';
        u.s_val = s.ToString().Split(u.del);
        return u;
    }

    public void Read(BinaryReader r)
    {
        int d = r.ReadInt32();
        s_val = new string[d];

        for (int i = 0; i < d; i++)
        {
            s_val[i] = r.ReadString();
        }

        s = r.ReadString();
        del = r.ReadChar();
    }

    public void Write(BinaryWriter w)
    {
        w.Write(s_val.Length);

        foreach (string s1 in s_val)
        {
            w.Write(s1);
        }

        w.Write(s.Value);
        w.Write(del);
    }

    public SqlString value(int pos)
    {
        // Positions outside the array return SQL NULL.
        if (pos > s_val.Length - 1 || pos < 0) return null;
        else return s_val[pos];
    }

    public SqlString Reset()
    {
        // Only the split array is emptied; s is kept, so GetRaw still returns the old text.
        s_val = new string[0];
        return "";
    }

    public SqlString GetRaw()
    {
        return s;
    }

    public SqlString setdel(char del)
    {
        SetDel = del;
        return Value;
    }

    public SqlString Value
    {
        get
        {
            return s;
        }
        set
        {
            s = value;
            s_val = s.Value.Split(del);
        }
    }

    public char SetDel
    {
        get
        {
            return del;
        }
        set
        {
            del = value;
            // Re-splits the stored raw text, not the current array, so items cleared by Reset come
            // back.
            s_val = s.Value.Split(del);
        }
    }
}
