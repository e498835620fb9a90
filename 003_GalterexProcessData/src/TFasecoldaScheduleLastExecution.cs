/*
 * Keeps one last-execution time per schedule, keyed by the schedule's own ID; the public
 * constructor loads an existing row, while CreateLinked inserts a new one stamped with the current
 * time.
 */
using AppEngine.Data.Dao.dbengine;
using Galterex.Process.Data.Dao;
using System;

namespace Galterex.Process.Data
{
    public class TFasecoldaScheduleLastExecution : TableFasecoldaScheduleLastExecution
    {
        public TFasecoldaScheduleLastExecution(TFasecoldaSchedule e) : base(e._ID)
        {

        }
        /// <summary>
        /// Solo para consulta en la misma clase, no generar nuevos registros solo con el ID, sintaxis nula
        /// </summary>
        private TFasecoldaScheduleLastExecution()
        {

        }
        public static TFasecoldaScheduleLastExecution CreateLinked(TFasecoldaSchedule e)
        {
            // A schedule with an ID of zero or less has not been saved, so there is no row to link
            // to.
            if (e._ID <= 0) throw new AppEngine.AppException.DBException("Debe existir un registro FasecoldaSchedule para crear un FasecoldaScheduleLastExecution", "FasecoldaScheduleLastExecution");
            TFasecoldaScheduleLastExecution r = new TFasecoldaScheduleLastExecution();
            r._ID = e._ID;
            r._LastExecution = DateTime.Now;
            r.Save();
            return r;
        }
    }
}
