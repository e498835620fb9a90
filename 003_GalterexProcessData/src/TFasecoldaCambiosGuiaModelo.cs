using System;
using Galterex.Process.Data.Dao;
using static AppEngine.Data.QueryBuilder;

namespace Galterex.Process.Data
{
    /// <summary>
    /// El valor de un modelo (año y estado) de un cambio de la guía
    /// </summary>
    public class TFasecoldaCambiosGuiaModelo : TableFasecoldaCambiosGuiaModelo
    {
        public static TFasecoldaCambiosGuiaModelo[] GetList(string row_group) =>
            _GetArray<TFasecoldaCambiosGuiaModelo>(TableInformation.Query().AND(Fields._RowGroup, Operators.Equal, row_group).OrderBy(Fields._ID, false));

        public static int DeleteBefore(DateTime utc) =>
            TableInformation.DeleteRows(TableInformation.Query().AND(Fields._DCreated, Operators.Less, utc));
    }
}
