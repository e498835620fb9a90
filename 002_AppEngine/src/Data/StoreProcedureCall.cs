using AppEngine.Data.Dao.dbengine;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;

namespace AppEngine.Data
{
    /// <summary>
    /// Class to call store procedure into Database.
    /// </summary>
    public class StoreProcedureCall
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StoreProcedureCall"/> class.
        /// </summary>
        /// <param name="StoreProcedureName">Name of the store procedure.</param>
        [DebuggerNonUserCode]
        public StoreProcedureCall(string StoreProcedureName)
        {
            // The name is passed to SqlCommand unchanged and run as CommandType.StoredProcedure,
            // so it must be the procedure name only, with no parameters or statement text.
            Name = StoreProcedureName;
            // Parameters are sent in the order they were added, and duplicate names are not
            // filtered out.
            Params = new System.Collections.Generic.List<Param>();
        }
        /// <summary>
        /// Adds the specified parameter with string value.
        /// </summary>
        /// <param name="ParamName">The name of the parameter.</param>
        /// <param name="ParamValue">The string value of parameter.</param>
        /// <returns>A <see cref="StoreProcedureCall"/> instance, to use all method in queue-mode.</returns>
        [DebuggerNonUserCode]
        public StoreProcedureCall AddParam(string ParamName, string ParamValue)
        {
            // A null string is stored as a null value; GetProc assigns it to SqlParameter.Value
            // unchanged.
            Params.Add(new Param(ParamName, ParamValue, typeof(String)));
            return this;
        }
        /// <summary>
        /// Adds the specified parameter with int value.
        /// </summary>
        /// <param name="ParamName">The name of the parameter.</param>
        /// <param name="ParamValue">The int value of parameter.</param>
        /// <returns>A <see cref="StoreProcedureCall"/>  instance, to use all method in queue-mode.</returns>
        [DebuggerNonUserCode]
        public StoreProcedureCall AddParam(string ParamName, int ParamValue)
        {
            Params.Add(new Param(ParamName, ParamValue, typeof(int)));
            return this;
        }
        /// <summary>
        /// Adds the specified parameter with date value.
        /// </summary>
        /// <param name="ParamName">The name of the parameter.</param>
        /// <param name="ParamValue">The date value of parameter.</param>
        /// <returns>A <see cref="StoreProcedureCall"/>  instance, to use all method in queue-mode.</returns>
        [DebuggerNonUserCode]
        public StoreProcedureCall AddParam(string ParamName, DateTime ParamValue)
        {
            Params.Add(new Param(ParamName, ParamValue, typeof(DateTime)));
            return this;
        }
        /// <summary>
        /// Adds the specified parameter with decimal value.
        /// </summary>
        /// <param name="ParamName">The name of the parameter.</param>
        /// <param name="ParamValue">The decimal value of parameter.</param>
        /// <returns>A <see cref="StoreProcedureCall"/>  instance, to use all method in queue-mode.</returns>
        [DebuggerNonUserCode]
        public StoreProcedureCall AddParam(string ParamName, decimal ParamValue)
        {
            Params.Add(new Param(ParamName, ParamValue, typeof(decimal)));
            return this;
        }
        /// <summary>
        /// Executes the store procedure -without data result, DML operation-.
        /// </summary>
        public void Execute()
        {
            SQLOperations.ExeProcedure(GetProc());
        }
        /// <summary>
        /// Gets the data result from store procedure.
        /// </summary>
        /// <returns>A <see cref="DataTable"/> with result data.</returns>
        public DataTable GetData()
        {
            return SQLOperations.GetDataFromProcedure(GetProc());
        }
        /// <summary>
        /// Gets the unique integer value from store procedure -must have unique int return value in the instruction.-
        /// </summary>
        /// <returns>The unique integer value.</returns>
        public int GetUniqueInt()
        {
            int res;
            // GetUniqueValueFromProcedure is given a fresh command built from the current Params,
            // so calls made after AddParam include the new parameters.
            object uniqueresult = SQLOperations.GetUniqueValueFromProcedure(GetProc());
            try
            {
                // The unboxing cast succeeds only for a boxed Int32; bigint, smallint, decimal,
                // DBNull or null all fall into the catch.
                res = (int)uniqueresult;
            }
            catch
            {
                // -1 is returned for both a failed cast and a missing value, so it cannot be told
                // apart from a procedure that really returns -1.
                res = -1;
            }
            return res;
        }
        /// <summary>
        /// Gets the unique string value from store procedure -must have unique string return value in the instruction.-
        /// </summary>
        /// <returns>The unique string value.</returns>
        public string GetUniqueString()
        {
            object uniqueresult = SQLOperations.GetUniqueValueFromProcedure(GetProc());
            try
            {
                return (string)uniqueresult;
            }
            catch { }
            // Reached when the value is not a string, for example a number or DBNull. A null
            // result throws NullReferenceException here, outside the try.
            return uniqueresult.ToString();
        }
        /// <summary>
        /// Gets the column as string array when result data returned only have one column.
        /// </summary>
        /// <param name="indexcol">Index of the column searched.</param>
        /// <returns>An array of string with the values of the column.</returns>
        public string[] GetColumnAsArray(int indexcol)
        {
            DataTable res = GetData();
            int count = res.Rows.Count;
            // An empty result gives a zero-length array, never null.
            if (count <= 0)
                return new string[count];

            // An index past the last column falls back to column 0, so a wrong index returns the
            // first column without any error. A negative index is not handled and throws.
            if (indexcol >= res.Columns.Count)
                indexcol = 0;
            
            // Each value is converted with ToString, so DBNull becomes an empty string.
            return ( from DataRow r in res.Rows
                                            select r[indexcol].ToString()).ToArray();

        }
        /// <summary>
        /// Gets the column as int array when result data returned only have one column.
        /// </summary>
        /// <param name="indexcol">Index of the column searched.</param>
        /// <returns>An array of int with the values of the column.</returns>
        public int[] GetColumnAsIntArray(int indexcol)
        {
            DataTable res = GetData();
            int count = res.Rows.Count;
            if (count <= 0)
                return new int[count];

            if (indexcol >= res.Columns.Count)
                indexcol = 0;
            
                // The unboxing cast needs Int32 values; DBNull or any other numeric type throws
                // InvalidCastException.
                return (from DataRow r in res.Rows
                        select (int)r[indexcol]).ToArray();

        }

        private class Param
        {
            private string _PName;
            public string Pname
            {
                get
                {
                    return _PName;
                }
                set
                {
                    // Adds the "@" prefix when it is missing, so "Id" and "@Id" produce the same
                    // parameter. An empty name throws IndexOutOfRangeException and a null name
                    // throws NullReferenceException.
                    if (value[0] == '@')
                        _PName = value;
                    else
                        _PName = "@" + value;
                }
            }
            public object PValue;
            public Type PType;

            [DebuggerNonUserCode]
            public Param(string Name, object Value, Type Type)
            {
                Pname = Name;
                PValue = Value;
                PType = Type;
            }
        }
        private string Name;
        private List<Param> Params;

        /// <summary>
        /// The type is always one that an AddParam overload recorded. Anything not matched here,
        /// which means string, is sent as VarChar.
        /// </summary>
        private SqlDbType GetDBType(Type Type)
        {
            if (Type == typeof(int))
                return SqlDbType.Int;

            if (Type == typeof(DateTime))
                return SqlDbType.DateTime;

            if (Type == typeof(decimal))
                return SqlDbType.Decimal;

            //String
            return SqlDbType.VarChar;
        }

        /// <summary>
        /// A new command is built on every call, and it has no connection yet; SQLOperations is
        /// expected to attach one.
        /// </summary>
        private System.Data.SqlClient.SqlCommand GetProc()
        {
            System.Data.SqlClient.SqlCommand Proc = new System.Data.SqlClient.SqlCommand(Name);
            System.Data.SqlClient.SqlParameter Param = null;
            Proc.CommandType = CommandType.StoredProcedure;
            foreach (Param prm in Params)
            {
                // A Decimal parameter is created without precision or scale, so those come from
                // the value that is assigned.
                Param = new System.Data.SqlClient.SqlParameter(prm.Pname, GetDBType(prm.PType));
                Param.Direction = ParameterDirection.Input;
                Param.Value = prm.PValue;
                Proc.Parameters.Add(Param);
            }
            return Proc;
        }
    }
}
