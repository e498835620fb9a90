using System;

namespace Galterex.Process.Data.Dao
{
    /// <summary>
    /// Maps a schedule row with description, parameters, flags, date range, days and start time;
    /// TableEntity loads and saves it field by field in the order of Fields.
    /// </summary>
    public class TableFasecoldaSchedule : TableEntity<TableFasecoldaSchedule>
    {
        public enum Fields { _ID, _Description, _ParameterInfo, _IsEnabled, _IsDeleted, _Indefinitely, _StartDate, _EndDate, _ScheduleDays, _StartTime, _ClearData, _Avaliable, _Date }

        public int _ID;
        public string _Description;
        public string _ParameterInfo;
        public bool _IsEnabled;
        public bool _IsDeleted;
        public bool _Indefinitely;
        public DateTime _StartDate;
        public DateTime _EndDate;
        public int _ScheduleDays;
        public int _StartTime;
        public bool _ClearData;
        /// <summary>
        /// The field name is used verbatim as the column name, so this spelling must match the
        /// table.
        /// </summary>
        public bool _Avaliable;
        public DateTime _Date;

        public TableFasecoldaSchedule()
        {
        }
        public TableFasecoldaSchedule(int ID) : base(ID)
        {
        }
        public TableFasecoldaSchedule(TableFasecoldaSchedule e) : base(e)
        {
        }
    }
}
