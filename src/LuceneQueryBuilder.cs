using System.Collections.Generic;

/// <summary>
/// Builds a lucene query given a key-value list
/// </summary>
public class LuceneQueryBuilder
{
	/// <summary>
	/// A lucene clause (key-value or key-int)
	/// </summary>
	protected class Clause
	{
		protected string field; //field name
		protected List<object> valueList = new List<object>();

		/// <summary>
		/// No field is set here, so Query writes this clause as a bare ":" followed by the value.
		/// </summary>
		public Clause(object value, bool fuzzy)
		{
			// Concatenation turns the value into a string with Lucene's fuzzy marker, e.g. "bob"
			// becomes "bob~".
			if (fuzzy) value = value + "~";
			AddValue(value);
		}

		public Clause(string field, object value)
		{
			Field = field;
			AddValue(value);
		}

		public Clause(string field, object value, bool fuzzy)
		{
			Field = field;
			if (fuzzy) value = value + "~";
			AddValue(value);
		}

		public Clause(string field, List<object> valueList)
		{
			Field = field;
			this.valueList = valueList;
		}

		public List<object> Values
		{
			get
			{
				return valueList;
			}
		}

		protected void AddValue(object value)
		{
			valueList.Add(value);
		}

		public string Field
		{
			get
			{
				return field;
			}
			set
			{
				field = value;
			}
		}
	}

	protected List<Clause> clauses = new List<Clause>();
	protected List<LuceneQueryBuilder> subQueries = new List<LuceneQueryBuilder>();
	protected string joinType = "AND";

	public LuceneQueryBuilder()
	{
	}

	public int ClausesCount
	{
		get
		{
			return clauses.Count;
		}
	}

	public string JoinType
	{
		get
		{
			return joinType;
		}
		set
		{
			joinType = value;
		}
	}

	public void Clear()
	{
		clauses.Clear();
		subQueries.Clear();
		// Clear also restores the default join type, not only the clause lists.
		joinType = "AND";
	}

	protected void AddClause(Clause clause)
	{
		clauses.Add(clause);
	}

	public void AddSubQuery(LuceneQueryBuilder subQuery)
	{
		subQueries.Add(subQuery);
	}

	/// <summary>
	/// Subqueries come first, each in parentheses, then clauses, all joined by the one joinType.
	/// E.g. subquery "a:1" plus clause b=2 gives "(a:1) AND b:2"; a multi-value clause gives "f:(x
	/// y)".
	/// </summary>
	public string Query
	{
		get
		{
			string sql = string.Empty;

			if (subQueries.Count > 0)
			{
				for (int i = 0; i < subQueries.Count; i++)
				{
					sql = sql + "(" + subQueries[i].Query + ")";
					if (i != subQueries.Count - 1) sql = sql + " " + joinType + " ";
				}

				// The separator is added only when clauses follow, so the string never ends with
				// the join word.
				if (clauses.Count > 0) sql = sql + " " + joinType + " ";
			}

			for (int i = 0; i < clauses.Count; i++)
			{
				int valueCount = clauses[i].Values.Count;

				sql = sql + clauses[i].Field + ":";

				if (valueCount == 1)
				{
					sql += clauses[i].Values[0].ToString();
				}
				else if (valueCount > 1)
				{
					sql += "(";
					for (int j = 0; j < valueCount; j++)
					{
						sql += clauses[i].Values[j];
						if (j != valueCount - 1) sql += " ";
					}
					sql += ")";
				}

				if (i != clauses.Count - 1) sql = sql + " " + joinType + " ";
			}
			return sql;
		}
	}

	/// <summary>
	/// Adds a field value that has a fuzzy behaviour (similar).
	/// </summary>
	public void AddFuzzyEquals(string field, object value)
	{
		Clause clause = new Clause(field, value, true);
		AddClause(clause);
	}

	/// <summary>
	/// Adds an exact field value.
	/// </summary>
	public void AddEquals(string field, object value)
	{
		Clause clause = new Clause(field, value, false);
		AddClause(clause);
	}

	/// <summary>
	/// Adds field inclusive equals - has the sense of (field1 && field2).
	/// </summary>
	public void AddMultipleInclusiveEquals(string field, List<object> values)
	{
		// Values [a, b] give "f:(+a +b )"; the trailing space stays inside the parentheses.
		string sql = string.Empty;

		for (int i = 0; i < values.Count; i++)
		{
			sql += "+" + values[i] + " ";
		}
		Clause clause = new Clause(field, "(" + sql + ")");
		AddClause(clause);
	}

	/// <summary>
	/// Adds field exclusive equals - has the sense of (!value1 && !value2 && ... !valueN).
	/// </summary>
	public void AddMultipleExclusiveEquals(string field, List<object> values)
	{
		string sql = string.Empty;

		for (int i = 0; i < values.Count; i++)
		{
			sql += "-" + values[i] + " ";
		}
		Clause clause = new Clause(field, "(" + sql + ")");
		AddClause(clause);
	}

	/// <summary>
	/// Adds a value between lower and upper (inclusive) - has the sense of (field >= lower && field <= upper).
	/// </summary>
	public void AddRangeEquals(string field, object lower, object upper)
	{
		// Square brackets make both ends inclusive, e.g. "level:[1 TO 10]".
		Clause clause = new Clause(field, "[" + lower.ToString() + " TO " + upper.ToString() + "]");
		AddClause(clause);
	}
}
