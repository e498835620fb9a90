using static AppEngine.Data.QueryBuilder;
using Galterex.Process.Data.Dao;
using System;

namespace Galterex.Process.Data
{
    public class TFasecoldaSchedule : TableFasecoldaSchedule
    {
        private DateTime LastExecutionDate = DateTime.MinValue;
        private DateTime LastGetUpdate = DateTime.MinValue;
        public TFasecoldaSchedule()
        {

        }
        public TFasecoldaSchedule(int _ID) : base(_ID)
        {

        }
        public TFasecoldaSchedule(TableFasecoldaSchedule e) : base(e)
        {

        }
        /// <summary>
        /// Obtiene la última fecha en que se ejecutó el registro, mantenida por la instancia
        /// </summary>
        /// <remarks>La medición máxima de la ejecución es de un minuto, esto quiere decir que si la instancia dura sw activa, el reporte de última ejecución solo se va actualizar lo que debe esta a menos de un minuto</remarks>
        public DateTime LastExecution()
        {
            // Serves the cached date if it was read within the last 60 seconds, so a long-lived
            // instance can report a value up to a minute stale.
            if ((DateTime.Now - LastGetUpdate).TotalSeconds < 60) return LastExecutionDate;
            else
            {
                // The stamp is set before the read, so a failed lookup is also not retried for
                // another minute.
                LastGetUpdate = DateTime.Now;
                try
                {
                    TFasecoldaScheduleLastExecution e = new TFasecoldaScheduleLastExecution(this);
                    LastExecutionDate = e._LastExecution;
                    return e._LastExecution;
                }
                catch (AppEngine.AppException.DBNotFoundException)
                {
                    // With no linked row, one is created stamped with the current time, yet this
                    // call still reports DateTime.MinValue, meaning "never ran".
                    TFasecoldaScheduleLastExecution.CreateLinked(this);
                    LastExecutionDate = DateTime.MinValue;
                    return DateTime.MinValue;
                }
            }
        }

        public void UpdateLastExecutionNow()
        {
            // One timestamp feeds the cache, the cache stamp and the saved row, so the next
            // LastExecution call within a minute returns exactly this value.
            DateTime now = DateTime.Now;
            TFasecoldaScheduleLastExecution ex;
            try
            {
                ex = new TFasecoldaScheduleLastExecution(this);
            }
            catch (AppEngine.AppException.DBNotFoundException)
            {
                // The first run of a schedule creates its linked row here; the time is overwritten
                // below before saving.
                ex = TFasecoldaScheduleLastExecution.CreateLinked(this);
            }
            LastExecutionDate = now;
            LastGetUpdate = now;
            ex._LastExecution = now;
            ex.Save();
        }
        public static TFasecoldaSchedule[] GetList()
        {
            // Lists schedules whose _Avaliable flag is false, ordered by _Date.
            return _GetArray<TFasecoldaSchedule>(TableInformation.Query().AND(
                Fields._Avaliable, Operators.Equal, false)
                .OrderBy(Fields._Date, false));
        }
    }
}
