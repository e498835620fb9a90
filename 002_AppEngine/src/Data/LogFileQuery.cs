/*
 * Builds SQL INSERT and UPDATE statement text for one table from a TableBase row, using the
 * TableInfo given to the constructor for the table name, field names, field types and field count.
 * Each builder checks the row's table name, walks the fields in position order, skips the key
 * position and renders each value through GetFieldValue. Both builders reuse one StringBuilder,
 * clearing it at the start of each call.
 */
namespace AppEngine.Data
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using AppEngine.Data.Dao.dbengine;

    public class LogFileQuery
    {
        /// <summary>
        /// Scratch buffer for one "field = value" pair of an UPDATE, cleared for each field.
        /// </summary>
        StringBuilder aux;
        StringBuilder query;
        /// <summary>
        /// Field types whose values are written as quoted SQL literals; every other type is written
        /// unquoted.
        /// </summary>
        Type[] apostrophe_required;

        TableInfo TableInformation;

        public LogFileQuery(TableInfo table_information)
        {
            aux = new StringBuilder();
            query = new StringBuilder();

            apostrophe_required = new Type[] {
            typeof(string),
            typeof(DateTime)};

            TableInformation = table_information;
        }

        /// <summary>
        /// Returns a string with the SQL statement for a insert query
        /// </summary>
        /// <param name="register">the register to retrieve the values</param>
        /// <param name="PrimaryKeyField">The id to ignore in this transaction, so auto increment could work</param>
        /// <returns>String with the statement</returns>
        public string GetInsertQuery(TableBase register, Enum PrimaryKeyField = null)
        {
            // A row from another table gets this message string back instead of SQL, and no
            // exception is thrown.
            if (register.TableName != TableInformation._TableName)
            {
                return "TableInformation no coincide: Esperado:" + TableInformation._TableName + "" + " Recibido:" + register.TableName;
            }
            int iter;
            int count = TableInformation._CountFields;
            string[] field_names = TableInformation._FieldNames;
            // With -1 no position matches, so when no key is given every field is included.
            int PKF = -1;
            if (PrimaryKeyField != null)
            {
                // The enum's hash code is used as the key's field position; for an int-backed enum
                // it equals the numeric value, so key 0 with fields Id, Name, Date gives INSERT
                // INTO T(Name,Date) VALUES(...).
                PKF = PrimaryKeyField.GetHashCode();
                List<string> names = new List<string>();
                for (iter = 0; iter < count; iter++)
                    if (iter != PKF)
                        names.Add(TableInformation._FieldNames[iter]);
                field_names = names.ToArray();
            }

            query.Clear().Append("INSERT INTO ").Append(TableInformation._TableName).
                Append("(").Append(String.Join(",",field_names)).Append(") VALUES(");
            List<string> values = new List<string>();
            // Values follow the same position order and skip the same index as the names, so
            // columns and values stay aligned.
            for (iter = 0; iter < count; iter++)
                if(iter != PKF )
                    values.Add(GetFieldValue(register, iter));
            query.Append(String.Join(",", values));
            query.Append(");");

            return query.ToString();
        }

        /// <summary>
        /// Returns a string with the SQL statement for a update query
        /// </summary>
        /// <param name="register">the register to retrieve the values</param>
        /// <param name="PrimaryKeyField">The PK, which will be used for the where statement</param>
        /// <returns>String with the statement</returns>
        public string GetUpdateQuery(TableBase register, Enum PrimaryKeyField)
        {
            if (register.TableName != TableInformation._TableName)
            {
                return "TableInformation no coincide: Esperado:" + TableInformation._TableName + "" + " Recibido:" + register.TableName;
            }

            query.Clear().Append("UPDATE ").Append(TableInformation._TableName).Append(" SET ");
            List<string> list = new List<string>();
            int count = TableInformation._CountFields;
            // Here the key is required: GetHashCode on a null key throws, and the key field is
            // left out of SET and used alone in the WHERE clause.
            int PK_INDEX = PrimaryKeyField.GetHashCode();

            string[] field_names = TableInformation._FieldNames;
            for (int iter = 0; iter < count; iter++)
                if (iter != PK_INDEX)
                {
                    aux.Clear().Append(field_names[iter]).Append(" = ").Append(GetFieldValue(register, iter));
                    list.Add(aux.ToString());
                }

            query.Append(String.Join(",", list)).
                Append(" WHERE ").Append(field_names[PK_INDEX]).
                Append(" = ").Append(GetFieldValue(register, PK_INDEX)).Append(";");

            return query.ToString();
        }

        private string GetFieldValue(TableBase Register, int Field)
        {
            Type type = TableInformation._FieldTypes[Field];
            foreach (Type item in apostrophe_required)
            {
                if (item == type)
                {
                    object field_value = Register.GetValue(Field);
                    // DateTime values use TableBase.setDateTimeFormat with the invariant culture;
                    // other quoted values are concatenated, so a null becomes an empty string.
                    string value = field_value is DateTime ? ((DateTime)field_value).ToString(TableBase.setDateTimeFormat, System.Globalization.CultureInfo.InvariantCulture) : "" + field_value;
                    // Apostrophes are doubled, so O'Brien becomes 'O''Brien'.
                    return "'" + value.Replace("'", "''") + "'";
                }
            }
            // Unquoted types use their ToString text, and a null value becomes the keyword NULL.
            return Register.GetValue(Field)?.ToString() ?? "NULL";
        }
    }
}
