/*
 * Turns one record of named values into PL/SQL assignment lines for an Oracle records collection.
 * A static list fixes the column set and order: 29 base names plus one column per year from 1970
 * to the following year, each prefixed with f_. CreateTableFields turns that list into VARCHAR2
 * column definitions, and v_record writes one assignment per listed column, so values stored under
 * unlisted names are never written. Callers fill an instance through the Field and Model setters,
 * which keep every value as a string.
 */
using AppEngine.Settings;
using System;
using System.Collections.Generic;
using System.Text;

namespace ConsultaFasecolda
{
   ///<summary>
   ///Structure to Osiris cache conversion.
   ///</summary>
   public class OsirisRecord
   {
      public static string[] ListTableFields { get; private set; }

      /// <summary>
      /// Runs once per process, so the year columns stop at the UTC year of first use plus one: if
      /// that year is Y, the list ends with f_(Y+1) and holds 29 + (Y - 1968) names.
      /// </summary>
      static OsirisRecord()
      {
         DateTime now = DateTime.UtcNow;
         List<string> baseFields = new List<string>();
         int yearmax = now.Year + 1;
         List<string> list = new List<string>();
         baseFields.Add("registro"); baseFields.Add("parcial");
         baseFields.Add("novedad"); baseFields.Add("marca");
         baseFields.Add("clase"); baseFields.Add("codigo");
         baseFields.Add("homolocodigo"); baseFields.Add("referencia1");
         baseFields.Add("referencia2"); baseFields.Add("referencia3");
         baseFields.Add("peso");        baseFields.Add("idservicio");
         baseFields.Add("servicio");     baseFields.Add("bcpp");
         baseFields.Add("importado");    baseFields.Add("potencia");
         baseFields.Add("tipocaja");    baseFields.Add("cilindraje");
         baseFields.Add("nacionalidad");    baseFields.Add("capacidadpasajeros");
         baseFields.Add("capacidadcarga");    baseFields.Add("puertas");
         baseFields.Add("aireacondicionado");    baseFields.Add("ejes");
         baseFields.Add("estado");    baseFields.Add("combustible");
         baseFields.Add("transmision");    baseFields.Add("um");
         baseFields.Add("pesocategoria");    
         foreach(string fname in baseFields) list.Add("f_" + fname);
         for (int y = 1970; y <= yearmax; y++) list.Add(string.Format("f_{0}", y));
         ListTableFields = list.ToArray();
      }

      /// <summary>
      /// Gives every column VARCHAR2(16) and widens a fixed set of them. The trailing marker lets
      /// one Replace drop the last comma, e.g. "a VARCHAR2(16),b VARCHAR2(64),--END--" becomes "a
      /// VARCHAR2(16),b VARCHAR2(64)".
      /// </summary>
      public static string CreateTableFields()
      {
         Dictionary<string, int> table = new Dictionary<string, int>();
         StringBuilder sb = new StringBuilder();
         // Dictionary.Add rejects duplicate keys, so a name listed twice in ListTableFields would
         // throw here.
         foreach (string field in ListTableFields) table.Add(field, 16);           // Default length
         // Exceptions
         table["f_registro"] = 24;
         table["f_marca"] = 64;
         table["f_clase"] = 64;
         table["f_referencia1"] = 256;
         table["f_referencia2"] = 256;
         table["f_referencia3"] = 256;
         table["f_servicio"] = 64;            
         table["f_tipocaja"] = 64;            
         table["f_nacionalidad"] = 64;            
         table["f_aireacondicionado"] = 64;            
         table["f_estado"] = 64;            
         table["f_combustible"] = 64;            
         table["f_transmision"] = 64;
         foreach (string field_name in table.Keys)
            sb.Append(string.Format("{0} VARCHAR2({1}),", field_name, table[field_name]));
         sb.Append("--END--");
         return sb.Replace(",--END--", string.Empty).ToString();
      }

      /// <summary>
      /// Values keyed by column name; a column never set is written as NULL by v_record, while an
      /// empty string is written as ''.
      /// </summary>
      private Dictionary<string, string> field_value;

      public OsirisRecord()
      {
         field_value = new Dictionary<string, string>();
      }

      #region [ Helper methods ]
      /// <summary>
      /// A later call for the same name overwrites the earlier value; the int and bool overloads
      /// store the text form, with bools stored as "1" or "0".
      /// </summary>
      public void Field(string field_name, string value) => field_value[field_name] = value;
      public void Field(string field_name, int value) => Field(field_name, value.ToString());
      public void Field(string field_name, bool value) => Field(field_name, value ? 1 : 0);
      /// <summary>
      /// The double is turned into text with ToString under the thread's current culture.
      /// </summary>
      public void Model(string name, double value) => Field(name, value.ToString());
      public bool Exist(string name) => field_value.ContainsKey(name);
      #endregion
      
      /// <summary>
      /// Writes lines such as "v_records(3).f_marca := 'ABC';" for every listed column, doubling
      /// single quotes so O'X becomes 'O''X'. When the trace_homologocodigo setting is non-empty
      /// and equals this record's f_homolocodigo, the whole block is also logged.
      /// </summary>
      public string v_record(int index)
      {
         StringBuilder sb = new StringBuilder();
         string trace = ConfigurationManager.GetString("trace_homologocodigo", string.Empty);
         bool check = !string.IsNullOrEmpty(trace);
         bool is_trace = false;
         foreach (string field_name in ListTableFields)
         {
            sb.Append(string.Format("\nv_records({0}).{1} := ", index, field_name))
              .Append(field_value.ContainsKey(field_name) ? "'" + field_value[field_name].Replace("'", "''") + "';" : "NULL;");
            if (check && field_name == "f_homolocodigo" && field_value.ContainsKey(field_name) && field_value[field_name] == trace) is_trace = true;
         }
         string vr = sb.ToString();
         if (is_trace) MainController.WriteLog("ConsultaFasecolda::OsirisRecord::v_record", "Rastreo de código", false, new Dictionary<string, string>()
         {
            { "v_record", vr }
         });
         return vr;
      }
   }
}
