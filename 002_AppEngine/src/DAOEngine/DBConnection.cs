namespace AppEngine.DAOEngine
{
    using AppEngine.Data.Dao.dbengine;
    using System;
    using System.Data;
    using System.Text;

    public class DBConnection : SQLOperations

    {

        #region Implement code

        /// <summary>
        /// Same as the string overload; the builder's current text is the query.
        /// </summary>
        public static T[] GetArray<T>(StringBuilder SQL) 
        {
            return GetArray<T>(SQL.ToString());
        } 
        /// <summary>
        /// Obtiene un array de tipo T del sql ingresado. (Siempre que sea de tipo de 1 columna)
        /// 
        /// </summary>
        /// <returns>Array de tipo T</returns>
        public static T[] GetArray<T>(string SQL) // T tipo de dato como string enteros etc
        {
            T[] _Vector;

            using (DataTable oTable = GetData(SQL))
            {
                int RecordCount = oTable.Rows.Count;

                // No rows gives an empty array, never null.
                if (RecordCount <= 0) { return (new T[0]); }

                _Vector = new T[RecordCount];

                int i = 0;
                for(; i < RecordCount; i++) { 
                    // Only the first column is read. DBNull becomes default(T); otherwise the
                    // value is unboxed, so T must match the column's exact type.
                    _Vector[i] = oTable.Rows[i][0] is DBNull ? default(T) : (T)oTable.Rows[i][0];
                }
            }

            return (_Vector);


        }

        #endregion
    }
}
