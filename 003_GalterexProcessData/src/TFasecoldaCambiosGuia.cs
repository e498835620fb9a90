using System;
using Galterex.Process.Data.Dao;
using static AppEngine.Data.QueryBuilder;

namespace Galterex.Process.Data
{
    /// <summary>
    /// Un cambio de la guía de valores, guardado bajo el grupo de filas de su cargue
    /// </summary>
    public class TFasecoldaCambiosGuia : TableFasecoldaCambiosGuia
    {
        public static TFasecoldaCambiosGuia[] GetList(string row_group) =>
            _GetArray<TFasecoldaCambiosGuia>(TableInformation.Query().AND(Fields._RowGroup, Operators.Equal, row_group).OrderBy(Fields._ID, false));

        public static int DeleteBefore(DateTime utc) =>
            TableInformation.DeleteRows(TableInformation.Query().AND(Fields._DCreated, Operators.Less, utc));
    }
}
