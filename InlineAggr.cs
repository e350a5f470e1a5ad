/*
 * Implements a user-defined aggregate that joins the non-null strings of a group with a delimiter,
 * optionally keeping only distinct values and optionally sorting them. s_val maps each value to
 * its first-appearance index and its count. s_pos records that index once per accepted row, so the
 * order of arrival can be replayed. Merge replays another group's rows through Accumulate, and
 * Terminate builds the result either in arrival order or by sorted key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.SqlServer.Server;
using System.Data.SqlTypes;
using System.Linq;

[Serializable]
[SqlUserDefinedAggregate(Format.UserDefined, MaxByteSize = -1, Name = "CountNulls", IsInvariantToNulls = true,
   IsInvariantToDuplicates = false, IsInvariantToOrder = true, IsNullIfEmpty = true)]

public struct InlineAggr : IBinarySerialize
{
    private List<int> s_pos;

    /// <summary>
    /// Each entry is [index, count]. The index is the number of keys present when the value was
    /// first seen.
    /// </summary>
    private Dictionary<string, int[]> s_val;
    private char del;
    private bool distinct;
    private int sort;
    private StringBuilder sb;

    public void Init()
    {
        s_pos = new List<int>();
        s_val = new Dictionary<string, int[]>();
        sb = new StringBuilder();
    }

    //Esto se va a indexar porque voy a guardar la posIcion
    public void Accumulate(SqlString Value, char del, bool distinct, int sort)
    {
        // The delimiter, distinct flag and sort direction come with every row, and the last row's
        // values are the ones used.
        this.del = del;
        this.distinct = distinct;
        this.sort = sort;

        if (!Value.IsNull)
        {
            if (!distinct)
            {
                if (!s_val.ContainsKey(Value.Value))
                {
                    s_val.Add(Value.Value, new int[] { s_val.Count, 0 });
                }
                // In non-distinct mode, rows b, a, b give b→[0,2], a→[1,1] and s_pos [0,1,0].
                s_val[Value.Value][1]++;
                s_pos.Add(s_val[Value.Value][0]);
            }
            else
            {
                if (!s_val.ContainsKey(Value.Value))
                {
                    // In distinct mode a value is kept once with count 1, so rows b, a, b give
                    // s_pos [0,1].
                    s_val.Add(Value.Value, new int[] { s_val.Count, 1 });
                    s_pos.Add(s_val[Value.Value][0]);
                }
            }

        }
    }

    public void Merge(InlineAggr Group)
    {
        List<string> lista_keys = Group.s_val.Keys.ToList();
        foreach (var pos in Group.s_pos)
        {
            // lista_keys[pos] turns each stored index back into its value.
            Accumulate(lista_keys[pos], Group.del, Group.distinct, Group.sort);
        }
    }

    [return: SqlFacet(MaxSize = -1)]
    public SqlString Terminate()
    {
        if (s_val.Count > 0)
        {
            sb = new StringBuilder();
            if (sort != 0)
            {
                // A positive sort orders keys with the default string comparer, and a negative
                // sort reverses that order. Each key is repeated by its count, so rows b, a, b
                // with '|' and sort 1 give "a|b|b".
                List<string> lista_keys = new SortedDictionary<string, int[]>(s_val).Keys.ToList();
                if (sort < 0)
                {
                    lista_keys.Reverse();
                }
                foreach (var key in lista_keys)
                {
                    for (int i = 0; i < s_val[key][1]; ++i)
                    {
                        sb.Append(key).Append(del.ToString());
                    }
                    s_val.Remove(key);
                }
                return sb.ToString(0, sb.Length - 1);

            }
            else
            {
                List<string> lista_keys = s_val.Keys.ToList();
                foreach (var pos in s_pos)
                {
                    sb.Append(lista_keys[pos]).Append(del.ToString());
                }
                return sb.ToString(0, sb.Length - 1);
            }
        }
        // A group with no non-null values yields SQL NULL.
        return null;
    }

    public void Read(BinaryReader r)
    {
        int count = r.ReadInt32();
        s_val = new Dictionary<string, int[]>(count);
        for (int i = 0; i < count; ++i)
        {
            s_val.Add(r.ReadString(), new int[] { r.ReadInt32(), r.ReadInt32() });
        }
        count = r.ReadInt32();
        s_pos = new List<int>(count);
        for (int i = 0; i < count; ++i)
        {
            s_pos.Add(r.ReadInt32());
        }
        distinct = r.ReadBoolean();
        del = r.ReadChar();
        sort = r.ReadInt16();
    }

    public void Write(BinaryWriter w)
    {
        w.Write(s_val.Count);
        foreach (var aux1 in s_val)
        {
            w.Write(aux1.Key);
            w.Write(aux1.Value[0]);
            w.Write(aux1.Value[1]);
        }
        w.Write(s_pos.Count);
        foreach (var i in s_pos)
        {
            w.Write(i);
        }
        w.Write(distinct);
        w.Write(del);
        w.Write(sort);
    }
}
