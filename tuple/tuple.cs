/*
 * Gives System.Tuple fixed-arity, named subclasses. The parameter class adds Name and Value
 * properties over Item1 and Item4. ParameterStore builds parameter instances from name, id,
 * description, value and modification date.
 */
using System;

namespace Functions.tuple
{
    public class Pair<T1, T2> : Tuple<T1, T2>
    {
        public Pair(T1 item1, T2 item2) : base(item1, item2) { }
    }

    public class Quintuple<T1, T2, T3, T4, T5> : Tuple<T1, T2, T3, T4, T5>
    {
        public Quintuple(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5) : base(item1, item2, item3, item4, item5) { }
    }

    public class Sextuple<T1, T2, T3, T4, T5, T6> : Tuple<T1, T2, T3, T4, T5, T6>
    {
        public Sextuple(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6) : base(item1, item2, item3, item4, item5, item6) { }
    }

    public class parameter<T1, T2, T3, T4, T5> : Tuple<T1, T2, T3, T4, T5>
    {
        public parameter(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5) : base(item1, item2, item3, item4, item5) { }

        /// <summary>
        /// ParameterStore's prefix filter reads Name, which is Item1, the row's name column.
        /// </summary>
        public T1 Name
        {
            get { return Item1; }
        }

        /// <summary>
        /// Value maps to Item4, the fourth constructor argument, not the second.
        /// </summary>
        public T4 Value
        {
            get { return Item4; }
        }
    }
}
