/*
 * Base class for row entities, each mapped to one SQL table. Every subclass exposes its columns as
 * an object array with the key in slot 0, and it supplies the SQL used to insert and update its
 * row. Generic reads, bulk loading and field extraction all work through that array by field
 * index, which is often taken from an enum. Bulk insert and update join the per-row SQL and send
 * it in batches through SQLOperations.ExeCommand, adding up the affected-row counts. Equality and
 * hashing look only at the key slot.
 */
using System;
using System.Text;

using AppEngine.Settings;

namespace AppEngine.Data.Dao.dbengine
{
    public abstract class TableBase
    {
        protected string table_name;

        public string TableName
        {
            get { return table_name; }
        }

        public static string setDateFormat = "yyyyMMdd";
        public static string setDateTimeFormat = "yyyyMMdd HH:mm:ss";

        public static string getDateFormat = "yyyy-MM-dd";
        public static string getDateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Runs once, before the first use of the type, and replaces all four formats with
        /// configured values. The second argument of each call repeats the initializer value.
        /// </summary>
        static TableBase()
        {
            setDateFormat = ConfigurationManager.GetConfiguration("SQL-SetDateFormat", "yyyyMMdd");
            setDateTimeFormat = ConfigurationManager.GetConfiguration("SQL-SetDateTimeFormat", "yyyyMMdd HH:mm:ss");

            getDateFormat = ConfigurationManager.GetConfiguration("SQL-GetDateFormat", "yyyy-MM-dd");
            getDateTimeFormat = ConfigurationManager.GetConfiguration("SQL-GetDateTimeFormat", "yyyy-MM-dd HH:mm:ss");
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public TableBase(string TableName)
        {
            table_name = TableName;
        }

        /// <summary>
        /// For an int-backed enum, GetHashCode returns the member's numeric value, so a member
        /// equal to 3 reads slot 3 of GetThisAsArray.
        /// </summary>
        public virtual object GetValue(Enum Field)
        {
            return this.GetThisAsArray()[Field.GetHashCode()];
        }

        public virtual object GetValue(int Field)
        {
            return this.GetThisAsArray()[Field];
        }

        /// <summary>
        /// Fija los valores en esta entidad. Para que el orden de índice sea el correcto se utiliza Field.GetHashCode()
        /// Este método permite generar código de forma masiva, pero no de una manera muy estricta en que respete el 
        /// propio de cada campo.
        /// </summary>
        /// <param name="Values"></param>
        public virtual void SetValues(object[] Values)
        {
            // Value i is given to field index i, so the array must follow the same column order as
            // GetThisAsArray.
            for (int i = 0; i < Values.Length; i++)
            {
                try
                {
                    SetValue(i, Values[i]);
                }
                catch (System.Exception e)
                {
                    // Rethrows with the failing index and value, where null shows as empty text,
                    // and keeps the original exception as the inner one.
                    throw new System.Exception("SetValues: Index: " + i +
                        ". Value: " + ((Values[i] == null) ? "" : Values[i].ToString()) +
                        ". Description: " + e.Message, e);
                }
            }
        }

        /// <summary>
        /// Utilizar como:  TableAlias.FieldName(Field)
        /// 
        /// q = "select " + q.FieldName(Field_nombre) + ", " + q.FieldName(Field_Apellido) + " from "q.TableName + " " + TableAlias
        /// Ya que en las queries debe de ponerse siempre al alias del campo para que no de errores
        /// </summary>
        /// <param name="TableAlias"></param>
        /// <param name="Field"></param>
        /// <returns></returns>
        [System.Diagnostics.DebuggerNonUserCode]
        public static string FieldName(string TableAlias, Enum Field)
        {
            // The spaces on both sides let callers join pieces without separators; alias "c" with
            // field Name gives " c.Name ".
            return " " + TableAlias + "." + Field.ToString() + " ";
        }

        public static System.Int32 SaveNew_Massive(TableBase[] Data)
        {
            StringBuilder _queryBuilder = new StringBuilder();

            int n = 0;
            int numRowsAffected = 0;

            bool declare = false;

            // The first row of each batch is built with declare statements and later rows omit
            // them; declare goes back to false after every send.
            foreach (TableBase _dataRow in Data)
            {
                _queryBuilder.Append(_dataRow.SaveNew_Query(declare));
                declare = true;
                // The test uses n before it is incremented, so the first row is sent alone and
                // later batches hold 30 rows. With 61 rows, sends happen after rows 1, 31 and 61.
                if (n++ % 30 == 0)
                {
                    numRowsAffected += SQLOperations.ExeCommand(_queryBuilder.ToString());
                    _queryBuilder.Clear();
                    declare = false;
                }
            }

            // Sends whatever is left after the last full batch; an empty Data array sends nothing
            // and returns 0.
            if (_queryBuilder.Length > 0)
            {
                numRowsAffected += SQLOperations.ExeCommand(_queryBuilder.ToString());
            }

            return numRowsAffected;
        }

        public static Int32 Update_Massive(TableBase[] Data)
        {
            StringBuilder _queryBuilder = new StringBuilder();

            int n = 0;
            int numRowsAffected = 0;

            foreach (TableBase _dataRow in Data)
            {
                _queryBuilder.Append(_dataRow.Update_Query());
                // Batching works as in SaveNew_Massive, with the first row sent alone and then
                // groups of 30, but here no declare flag is involved.
                if (n++ % 30 == 0)
                {
                    numRowsAffected += SQLOperations.ExeCommand(_queryBuilder.ToString());
                    _queryBuilder.Clear();
                }
            }

            if (_queryBuilder.Length > 0)
            {
                numRowsAffected += SQLOperations.ExeCommand(_queryBuilder.ToString());
            }

            return numRowsAffected;
        }

        public abstract void SetValue(System.Int32 Field, Object Value);
        public abstract void DeleteThis();
        public abstract void Save();
        public abstract void SaveNew();
        protected abstract string SaveNew_Query(bool OmitDeclareStatements);
        protected abstract string Update_Query();
        public abstract void GetByID(System.Int32 ID);
        /// <summary>
        /// Slot 0 must hold the key, because equality, hashing and != all read only that slot.
        /// </summary>
        public abstract object[] GetThisAsArray();



        #region comparador =! y =

        [System.Diagnostics.DebuggerNonUserCode]
        public static bool operator ==(TableBase a, TableBase b)
        {
            return check_equal(a, b);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public static bool operator !=(TableBase a, TableBase b)
        {
            // Mirrors check_equal case by case with every result inverted, so a != b always gives
            // the opposite of a == b.
            if (ReferenceEquals(a, b))
            {
                return false;
            }
            else if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                return true;
            }


            try
            {
                // Unboxing throws when either key is not a boxed int, and the catch then compares
                // the keys as text.
                return (int)a.GetThisAsArray()[0] != (int)b.GetThisAsArray()[0];
            }
            catch
            {
                return a.GetThisAsArray()[0].ToString() !=
                        b.GetThisAsArray()[0].ToString();
            }
        }

        /// <summary>
        /// Hashes by the key (element 0) as text, so two records equal by key hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            // A null key hashes to 0.
            return this.GetThisAsArray()[0]?.ToString().GetHashCode() ?? 0;
        }

        public override bool Equals(object obj)
        {
            // obj must be a TableBase or null; any other type makes the cast throw
            // InvalidCastException.
            return check_equal(this, (TableBase)obj);
        }

        private static bool check_equal(TableBase a, TableBase b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;

            try
            {
                // An int key 5 and a string key "5" fail the unboxing, then match as text in the
                // fallback, which agrees with GetHashCode.
                return (int)a.GetThisAsArray()[0] == (int)b.GetThisAsArray()[0];
            }
            catch
            {
                return a.GetThisAsArray()[0].ToString() ==
                        b.GetThisAsArray()[0].ToString();
            }
        }
        #endregion


        /// <summary>
        /// Reads one field from every row through GetValue. The unboxing cast needs FieldType to
        /// match the stored type exactly, so an int column cannot be read as long.
        /// </summary>
        public static FieldType[] GetFieldArray<FieldType>(TableBase[] list, Enum Field)
        {
            int n = list.Length;

            // An empty list gives an empty array rather than null.
            if (n == 0)
            {
                return new FieldType[] { };
            }

            FieldType[] _array = new FieldType[n];

            for (int i = 0; i < n; i++)
            {
                _array[i] = (FieldType)list[i].GetValue(Field);
            }

            return _array;
        }
    }
}
