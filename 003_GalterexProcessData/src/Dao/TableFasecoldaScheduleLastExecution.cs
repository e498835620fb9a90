using System;

namespace Galterex.Process.Data.Dao
{
    /// <summary>
    /// Maps a row that pairs a key with the time of its last execution.
    /// </summary>
    public class TableFasecoldaScheduleLastExecution : TableEntity<TableFasecoldaScheduleLastExecution>
    {
        public enum Fields { _ID, _LastExecution }

        /// <summary>
        /// A positive _ID is inserted as given; zero or less is left to the database to number.
        /// </summary>
        public int _ID;
        public DateTime _LastExecution;

        public TableFasecoldaScheduleLastExecution()
        {
        }
        public TableFasecoldaScheduleLastExecution(int ID) : base(ID)
        {
        }
        public TableFasecoldaScheduleLastExecution(TableFasecoldaScheduleLastExecution e) : base(e)
        {
        }
    }
}
