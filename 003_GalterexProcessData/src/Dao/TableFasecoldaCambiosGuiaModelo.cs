/*
 * Maps one model row of a change: its own key, the change row's key as a plain int, row group,
 * creation time, model number, state and value.
 */
using System;

namespace Galterex.Process.Data.Dao
{
    public class TableFasecoldaCambiosGuiaModelo : TableEntity<TableFasecoldaCambiosGuiaModelo>
    {
        public enum Fields { _ID, _ID_FasecoldaCambiosGuia, _RowGroup, _DCreated, _Model, _estado, _valor }

        public int _ID;
        public int _ID_FasecoldaCambiosGuia;
        public string _RowGroup;
        public DateTime _DCreated;
        public int _Model;
        public string _estado;
        /// <summary>
        /// Read through Convert.ChangeType, so a decimal column arrives as double.
        /// </summary>
        public double _valor;

        public TableFasecoldaCambiosGuiaModelo()
        {
        }
        public TableFasecoldaCambiosGuiaModelo(int ID) : base(ID)
        {
        }
        public TableFasecoldaCambiosGuiaModelo(TableFasecoldaCambiosGuiaModelo e) : base(e)
        {
        }
    }
}
