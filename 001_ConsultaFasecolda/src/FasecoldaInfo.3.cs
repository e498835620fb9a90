/*
 * Turns one JSON page of items into database rows. Each item becomes a guide row stamped with the
 * given group and date and a process state of 0. Its fields are copied by reflection. The row is
 * saved before its models are written, because every model row copies the guide's _ID as its link
 * back to it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;
using Galterex.Process.Data;
using Galterex.Process.Data.Dao;

namespace ConsultaFasecolda
{
    public partial class FasecoldaInfo
    {
        /// <summary>
        /// Guarda cada item de una página como TFasecoldaCambiosGuia (cada _Field_X desde la propiedad X
        /// del item) y cada uno de sus modelos como TFasecoldaCambiosGuiaModelo, todo bajo el grupo dado.
        /// </summary>
        private void ProcessItems(JArray items, string group, DateTime date)
        {
            foreach (JObject item in items)
            {
                TFasecoldaCambiosGuia guia = new TFasecoldaCambiosGuia { _RowGroup = group, _DCreated = date, _ProcState = 0 };
                // The fields come from TableFasecoldaCambiosGuia rather than from the object's own
                // type. Fields without the _Field_ prefix, properties the item lacks and JSON
                // nulls are all skipped, so those fields keep their defaults or the values set
                // above.
                foreach (FieldInfo field in typeof(TableFasecoldaCambiosGuia).GetFields())
                {
                    JToken value = field.Name.StartsWith("_Field_") ? item[field.Name.Substring("_Field_".Length)] : null;
                    // If a value does not convert to the field's type, the exception stops the
                    // rest of the page, and earlier items stay saved.
                    if (value != null && value.Type != JTokenType.Null) field.SetValue(guia, value.ToObject(field.FieldType));
                }
                guia.Save();
                // When "modelos" is missing, the loop runs zero times. Each model must carry
                // "modelo", "estado" and "valor" for the casts below to succeed.
                foreach (JObject modelo in (JArray)item["modelos"] ?? new JArray())
                    new TFasecoldaCambiosGuiaModelo
                    {
                        _ID_FasecoldaCambiosGuia = guia._ID,
                        _RowGroup = group,
                        _DCreated = date,
                        _Model = (int)modelo["modelo"],
                        _estado = (string)modelo["estado"],
                        _valor = (double)modelo["valor"]
                    }.Save();
            }
        }
    }
}
