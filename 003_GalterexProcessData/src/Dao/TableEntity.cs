using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using AppEngine.AppException;
using AppEngine.Data;
using AppEngine.Data.Dao.dbengine;

namespace Galterex.Process.Data.Dao
{
    /// <summary>
    /// Trabajo común de las clases de tabla: la tabla se llama como la clase sin el prefijo "Table",
    /// sus columnas son los campos públicos nombrados en el enum anidado Fields, en ese orden, y la
    /// primera es la llave _ID. Una llave _ID en cero se deja a la base de datos (IDENTITY).
    /// </summary>
    public abstract class TableEntity<TSelf> : TableBase where TSelf : TableEntity<TSelf>
    {
        private static readonly string Name = typeof(TSelf).Name.Substring("Table".Length);
        private static readonly Type FieldsType = typeof(TSelf).GetNestedType("Fields");
        private static readonly FieldInfo[] Columns = Enum.GetNames(FieldsType).Select(f => typeof(TSelf).GetField(f)).ToArray();
        private static TableInfo table_information;

        /// <summary>
        /// Indica si el registro fue leído de la base de datos o ya guardado
        /// </summary>
        private bool stored;

        public static TableInfo TableInformation
        {
            get { return table_information ?? (table_information = new TableInfo(Name)); }
        }

        protected TableEntity() : base(Name)
        {
        }

        protected TableEntity(int ID) : this()
        {
            GetByID(ID);
        }

        protected TableEntity(TableEntity<TSelf> e) : this()
        {
            SetValues(e.GetThisAsArray());
            stored = e.stored;
        }

        private int Key
        {
            get { return (int)Columns[0].GetValue(this); }
            set { Columns[0].SetValue(this, value); }
        }

        public override object[] GetThisAsArray()
        {
            return Columns.Select(c => c.GetValue(this)).ToArray();
        }

        public override void SetValue(int Field, object Value)
        {
            Type type = Columns[Field].FieldType;
            // Un NULL de la base de datos se lee como el valor por defecto del tipo, y como "" en los textos
            Columns[Field].SetValue(this, Value == null || Value is DBNull ? (type.IsValueType ? Activator.CreateInstance(type) : (object)"") : Convert.ChangeType(Value, type));
        }

        public override void GetByID(int ID)
        {
            using (DataTable dt = TableInformation.Query().AND((Enum)Enum.ToObject(FieldsType, 0), QueryBuilder.Operators.Equal, ID).GetDataTable())
            {
                if (dt.Rows.Count == 0) throw new DBNotFoundException("No existe el registro " + ID, Name);
                Load(dt.Rows[0]);
            }
        }

        public override void Save()
        {
            if (stored) Update(); else SaveNew();
        }

        public override void SaveNew()
        {
            bool identity = Key <= 0;
            SqlCommand command = new SqlCommand();
            command.CommandText = InsertSql(i => Parameter(command, i));
            if (identity)
            {
                command.CommandText += " SELECT CAST(SCOPE_IDENTITY() AS INT);";
                Key = Convert.ToInt32(SQLOperations.GetUniqueValueFromProcedure(command));
            }
            else
                SQLOperations.ExeProcedure(command);
            stored = true;
        }

        public override void DeleteThis()
        {
            SqlCommand command = new SqlCommand();
            command.CommandText = string.Format("DELETE FROM [{0}] WHERE [{1}] = {2};", Name, Columns[0].Name, Parameter(command, 0));
            SQLOperations.ExeProcedure(command);
            stored = false;
        }

        protected override string SaveNew_Query(bool OmitDeclareStatements)
        {
            return InsertSql(Literal);
        }

        protected override string Update_Query()
        {
            return UpdateSql(Literal);
        }

        protected static T[] _GetArray<T>(QueryBuilder Query) where T : TSelf, new()
        {
            using (DataTable dt = Query.GetDataTable())
                return dt.Rows.Cast<DataRow>().Select(r => { T e = new T(); e.Load(r); return e; }).ToArray();
        }

        protected static T _GetFirst<T>(DataTable Data) where T : TSelf, new()
        {
            T e = new T();
            if (Data.Rows.Count > 0) e.Load(Data.Rows[0]);
            return e;
        }

        private void Load(DataRow row)
        {
            for (int i = 0; i < Columns.Length; i++) SetValue(i, row[Columns[i].Name]);
            stored = true;
        }

        private void Update()
        {
            SqlCommand command = new SqlCommand();
            command.CommandText = UpdateSql(i => Parameter(command, i));
            SQLOperations.ExeProcedure(command);
        }

        /// <summary>
        /// INSERT de este registro (sin _ID cuando lo numera la base de datos); value escribe el valor del campo i
        /// </summary>
        private string InsertSql(Func<int, string> value)
        {
            int first = Key <= 0 ? 1 : 0;
            IEnumerable<int> fields = Enumerable.Range(first, Columns.Length - first);
            return string.Format("INSERT INTO [{0}]({1}) VALUES({2});", Name,
                string.Join(",", fields.Select(i => "[" + Columns[i].Name + "]")), string.Join(",", fields.Select(value)));
        }

        private string UpdateSql(Func<int, string> value)
        {
            return string.Format("UPDATE [{0}] SET {1} WHERE [{2}] = {3};", Name,
                string.Join(",", Enumerable.Range(1, Columns.Length - 1).Select(i => "[" + Columns[i].Name + "] = " + value(i))), Columns[0].Name, value(0));
        }

        private string Literal(int i)
        {
            return QueryBuilder.Literal(Columns[i].GetValue(this));
        }

        private string Parameter(SqlCommand command, int i)
        {
            command.Parameters.AddWithValue("@p" + i, Columns[i].GetValue(this) ?? DBNull.Value);
            return "@p" + i;
        }
    }
}
