/*
 * Composes a SELECT on one table from chained calls that each return the same builder. AND and IN
 * store each condition as a function that still needs a value writer. The writer is chosen only
 * when SQL is rendered, so Command turns every value into a numbered SqlParameter while
 * GetConditionOnly inlines it through Literal. Conditions are joined with AND in the order added,
 * and the builder is never reset.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using AppEngine.Data.Dao.dbengine;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Galterex.Process.Data")]

namespace AppEngine.Data
{
    /// <summary>
    /// Construye consultas sobre la tabla de un TableInfo. Los valores viajan como SqlParameter; solo
    /// GetConditionOnly() los escribe como literales escapados, para el SQL que arma TableInfo.
    /// </summary>
    public class QueryBuilder
    {
        public enum AggregateFunction { COUNT, SUM, MAX, MIN, AVG }

        public enum Operators { Equal, NotEqual, Greater, GreaterOrEqual, Less, LessOrEqual, Like }

        /// <summary>
        /// Indexed by the Operators value, so both lists must keep the same order.
        /// </summary>
        private static readonly string[] OperatorText = { "=", "<>", ">", ">=", "<", "<=", "LIKE" };

        private readonly TableInfo table;
        private readonly List<Func<Func<object, string>, string>> conditions = new List<Func<Func<object, string>, string>>();
        private string result = "*";
        private string order = "";

        public QueryBuilder(TableInfo table)
        {
            this.table = table;
        }

        public string TableName
        {
            get { return table._TableName; }
        }

        public QueryBuilder AND(Enum Field, Operators Operator, object Value)
        {
            string field = Column(Field);
            // With a null value only Equal gives IS NULL; every other operator, Like included,
            // gives IS NOT NULL.
            if (Value == null)
                conditions.Add(value => field + (Operator == Operators.Equal ? " IS NULL" : " IS NOT NULL"));
            else
                conditions.Add(value => field + " " + OperatorText[(int)Operator] + " " + value(Value));
            return this;
        }

        public QueryBuilder IN(Enum Field, QueryBuilder SubQuery)
        {
            string field = Column(Field);
            // The subquery is rendered with the same writer, so its parameters continue the outer
            // numbering: outer @p0, inner @p1. It is held by reference, so later changes to it
            // still appear.
            conditions.Add(value => field + " IN (" + SubQuery.Select(value) + ")");
            return this;
        }

        public QueryBuilder OrderBy(Enum Field, bool Descending)
        {
            order = " ORDER BY " + Column(Field) + (Descending ? " DESC" : " ASC");
            return this;
        }

        public QueryBuilder Result(Enum Field)
        {
            result = Column(Field);
            return this;
        }

        /// <summary>
        /// Shares the result field with Result(Enum); whichever runs last decides the select list.
        /// </summary>
        public QueryBuilder Result(AggregateFunction Function)
        {
            result = Function.ToString() + (Function == AggregateFunction.COUNT ? "(0)" : "(*)");
            return this;
        }

        /// <summary>
        /// Condiciones sin WHERE, con los valores como literales escapados
        /// </summary>
        public string GetConditionOnly()
        {
            return Where(Literal);
        }

        public DataTable GetDataTable()
        {
            return SQLOperations.GetDataFromProcedure(Command());
        }

        public int[] GetIntArray()
        {
            using (DataTable dt = GetDataTable())
                return dt.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])).ToArray();
        }

        public int GetInt()
        {
            return Convert.ToInt32(SQLOperations.GetUniqueValueFromProcedure(Command()));
        }

        private SqlCommand Command()
        {
            SqlCommand command = new SqlCommand();
            command.CommandText = Select(value =>
            {
                // Names come from the running parameter count, so values get @p0, @p1 in render
                // order; nested subqueries add to the same command and their names stay unique.
                string name = "@p" + command.Parameters.Count;
                command.Parameters.AddWithValue(name, value);
                return name;
            });
            return command;
        }

        private string Select(Func<object, string> value)
        {
            string where = Where(value);
            // The WHERE keyword is added only when at least one condition exists; one Equal on _ID
            // with value 5 gives SELECT * FROM [T] WHERE [_ID] = @p0, with @p0 = 5.
            return "SELECT " + result + " FROM [" + TableName + "]" + (where.Length > 0 ? " WHERE " + where : "") + order;
        }

        private string Where(Func<object, string> value)
        {
            return string.Join(" AND ", conditions.Select(c => c(value)));
        }

        private static string Column(Enum Field)
        {
            return "[" + Field.ToString() + "]";
        }

        /// <summary>
        /// Checks run in order: strings and chars become N'...' with quotes doubled (it's gives
        /// N'it''s'), bool gives 1 or 0, DateTime an invariant date with milliseconds, enums their
        /// integer, and anything else invariant text, so 1.5 stays 1.5 in any culture.
        /// </summary>
        public static string Literal(object Value)
        {
            if (Value == null || Value is DBNull)
                return "NULL";
            if (Value is string || Value is char)
                return "N'" + Value.ToString().Replace("'", "''") + "'";
            if (Value is bool)
                return (bool)Value ? "1" : "0";
            if (Value is DateTime)
                return "'" + ((DateTime)Value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
            if (Value is Enum)
                return Convert.ToInt64(Value).ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }
}
