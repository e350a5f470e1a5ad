/*
 * Reads every row of the parameters table once, over the context connection, into a static list
 * that lives as long as the class. Each call then returns the rows whose name starts with the
 * given prefix. One lock guards both the load and the filter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using tuple = Functions.tuple;

public class ParameterStore
{
	private static readonly object obj = new object();
	private static List<tuple.parameter<string, int, string, SqlString, DateTime>> parameters = null;

	public static IEnumerable GetParametersMem(string name)
	{
		try
		{
			// Holding the lock over the load means two first callers never both query the table.
			// No caller can filter while the list is being assigned.
			lock (obj)
			{
				if (parameters == null)
				{
					List<tuple.parameter<string, int, string, SqlString, DateTime>> rows = new List<tuple.parameter<string, int, string, SqlString, DateTime>>();
					SqlConnection c1 = new SqlConnection("context connection=true");
					c1.Open();

					SqlCommand cmd = new SqlCommand("select name,id,description,value,date_modify from parameters", c1);
					SqlDataReader r = cmd.ExecuteReader();

					while (r.Read())
					{
						rows.Add(new tuple.parameter<string, int, string, SqlString, DateTime>(r[0].ToString(), r.GetInt32(1), r[2].ToString(),
							r.GetSqlString(3), r.GetDateTime(4)));
					}

					cmd.Dispose();
					r.Dispose();
					c1.Close();

					// The list is assigned only after every row has been read. A failure during
					// the read leaves it null, so the next call tries the load again.
					parameters = rows;
				}

				// An empty prefix matches every row. ToList returns a fresh list, so callers never
				// hold the shared cache.
				return parameters.Where(t => t.Name.StartsWith(name)).ToList();
			}
		}
		catch (Exception)
		{
			// Any failure, whether in the load or in the filter, turns into a null result instead
			// of an exception.
			return null;
		}
	}
}
