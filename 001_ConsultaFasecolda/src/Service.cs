/*
 * Runs a worker thread that polls every second, or every ten seconds on the console, and starts
 * each enabled schedule as a background task when the weekday and minute match. Schedule
 * definitions come from the database and are cached for a configurable number of minutes. One
 * ManualResetEvent is both the polling timer and the pause gate: OnPause closes it, and
 * OnContinue, OnStop and OnShutdown open it, while KeepRunning ends the loop. Each pass runs a
 * once-per-UTC-day purge of rows older than MaxMonths before the schedules are checked.
 */
using Galterex.Process.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ConsultaFasecolda
{
   ///<summary>
   ///Actual service
   ///</summary>
   public class Service : System.ServiceProcess.ServiceBase
   {
      private const string MODULE_NAME = "FasecoldaScheduler";
      public bool KeepRunning { get; private set; }
      public bool PauseExecution { get; private set; }
      private bool ConsoleMode;
      private bool DebugMode;
      /// <summary>
      /// Closed means paused: the worker resets it around each timed wait and then blocks on it
      /// until the wait's end or a control handler opens it. It is also the lock object that keeps
      /// the pause flag and the gate in step.
      /// </summary>
      private ManualResetEvent control_execution;
      /// <summary>
      /// Cached schedule list; an empty array makes ReadSchedules query the database on its next
      /// call.
      /// </summary>
      private TFasecoldaSchedule[] Schedules;
      /// <summary>
      /// Starts a day in the past so the cache already counts as stale on the first pass.
      /// </summary>
      private DateTime LastScheduleUpdated;
      /// <summary>
      /// MinutesToUpdate is the schedule cache lifetime in minutes, 60 by default; MaxMonths is the
      /// purge age in months, 3 by default.
      /// </summary>
      private int MinutesToUpdate;
      private int MaxMonths;

      /// <summary>
      /// Both settings are read once here, so new values take effect only when a new Service is
      /// built; the gate starts closed until StartExecution opens it.
      /// </summary>
      public Service()
      {
         KeepRunning = false;
         PauseExecution = false;
         CanPauseAndContinue = true;
         CanShutdown = true;
         DebugMode = false;
         ConsoleMode = false;
         control_execution = new ManualResetEvent(false);
         Schedules = new TFasecoldaSchedule[] { };
         LastScheduleUpdated = DateTime.Now.AddDays(-1);
         MinutesToUpdate = TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_interval", 60);
         MaxMonths = TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_maxmonths", 3);
      }

      /// <summary>
      /// Shared by the console and service start paths: copies the flags, opens the gate and runs
      /// Execute on a BelowNormal-priority thread. Only in console mode does it Join, so OnStart
      /// returns promptly while Main blocks until the loop ends.
      /// </summary>
      public void StartExecution()
      {
         DebugMode = MainController.DebugMode;
         ConsoleMode = MainController.IsConsole;
         KeepRunning = true;
         PauseExecution = false;
         control_execution.Set();
         System.Threading.Thread oThread = new Thread(new ThreadStart(this.Execute));
         oThread.Priority = ThreadPriority.BelowNormal;
         oThread.Start();
         if (MainController.IsConsole)
         {
            Console.WriteLine("Oprima Ctrl+C para finalizar ejecución");
            Console.WriteLine();
            Console.WriteLine();
            oThread.Join();
         }
      }

      /// <summary>
      /// Called while paused; dropping the cached list makes the first pass after resuming reload
      /// the schedules from the database.
      /// </summary>
      private void ReleaseResources()
      {
         Schedules = new TFasecoldaSchedule[] { }; 
      }

      protected override void OnStart(string[] args)
      {
         base.OnStart(args);

         MainController.WriteLog("OnStart", "Iniciando servicio");
         StartExecution();
      }

      /// <summary>
      /// The flag is cleared before the gate opens, so the woken worker does not take itself to be
      /// paused and release its cache again.
      /// </summary>
      protected override void OnContinue()
      {
         base.OnContinue();
         PauseExecution = false;
         MainController.WriteLog("OnContinue", "Reanudando servicio");
         control_execution.Set();
      }

      protected override void OnPause()
      {
         base.OnPause();
         // The flag and the gate change together with the worker's check-and-set below, so a pause
         // that lands as its timed wait ends still closes the gate.
         lock (control_execution)
         {
            PauseExecution = true;
            MainController.WriteLog("OnPause", "Pausando servicio");
            control_execution.Reset();
         }
      }

      protected override void OnShutdown()
      {
         base.OnShutdown();
         MainController.WriteLog("OnShutdown", "Apagado de sistema operativo recibido");
         // The flag is cleared and the gate opened, so a paused worker wakes too; the loop exits
         // at its next check, after the current wait or schedule pass finishes.
         KeepRunning = false;
         control_execution.Set();
      }

      /// <summary>
      /// Like OnShutdown, this does not wait for the worker thread, and CallFasecolda tasks already
      /// started are left to finish.
      /// </summary>
      protected override void OnStop()
      {
         base.OnStop();
         MainController.WriteLog("OnStop", "Deteniendo servicio");
         KeepRunning = false;
         control_execution.Set();
      }

      private void Execute()
      {
         MainController.WriteLog("Execute()", "Iniciando ejecución");
         // Each pass waits for the tick, blocks while paused, purges old data, refreshes the
         // schedules if stale, then tests every schedule against the current minute.
         while (KeepRunning)
         {
            // Pausa de ejecución controlada pero manteniendo conexiones, variables y objetos
            if(!PauseExecution)
            {
               // Waits 1 s as a service or 10 s in console mode, then re-opens the gate unless a
               // pause came in meanwhile. In console mode the coarser tick means a schedule's
               // exact minute can be missed.
               control_execution.Reset();
               control_execution.WaitOne(MainController.IsConsole ? 10000 : 1000);             // In milliseconds
               lock (control_execution) if (!PauseExecution) control_execution.Set();
            }
            // While paused, the cache is released and the untimed wait below blocks until
            // OnContinue, OnStop or OnShutdown opens the gate.
            if (PauseExecution) ReleaseResources();
            // Pausa detenida por evento de servicio de windows
            control_execution.WaitOne();
            if (MainController.DebugMode && MainController.VerboseRunning)
               MainController.WriteLog("Execute()", "Running...");
            // Called on every pass, but ClearPreviousData only deletes once per UTC day.
            ClearPreviousData();
            ReadSchedules();
            // Check
            DateTime now = DateTime.Now;
            foreach (TFasecoldaSchedule sch in Schedules)
            {
               // Check active and time valid
               if (!sch._IsEnabled || sch._IsDeleted) continue;
               // Check date range
               if (!sch._Indefinitely && now > sch._EndDate)
               {
                  if (MainController.DebugMode && MainController.VerboseListEvents)
                     MainController.WriteLog("Execute()",
                        string.Format("Omitiendo programación [{0}] por rango de tiempo finalizado. EndDate:{1}",
                           sch._ID, sch._EndDate.ToString("dd.MMM.yyyy HH:mm:ss"))
                     );
                  continue;
               }
               if (now < sch._StartDate)
               {
                  if (MainController.DebugMode && MainController.VerboseListEvents)
                     MainController.WriteLog("Execute()",
                        string.Format("Omitiendo programación [{0}]. Programación para el futuro. StartDate:{1}",
                           sch._ID, sch._StartDate.ToString("dd.MMM.yyyy HH:mm:ss"))
                     );
                  continue;
               }
               // Validamos día
               int nowminute = (now.Hour * 60) + now.Minute;
               // nowminute counts minutes since midnight (14:30 gives 870) and must equal
               // _StartTime exactly, since no range of minutes is accepted.
               int currentday = this.CurrentDay(now);
               bool call_to_execute = false;
               // The day's single bit must be set in the _ScheduleDays mask, e.g. 62 (0111110)
               // admits Monday to Friday and skips Saturday (1) and Sunday (64).
               bool allow_current_day = (sch._ScheduleDays & currentday) == currentday;
               bool allow_in_time = nowminute == sch._StartTime;
               if (allow_in_time && allow_current_day)
               {
                  // The one-second tick sees the same minute up to 60 times. Once
                  // UpdateLastExecutionNow records this minute, last_minute equals nowminute on
                  // the same date, so the test fails until another day.
                  DateTime last_execution = sch.LastExecution();
                  int last_minute = (last_execution.Hour * 60) + last_execution.Minute;
                  if (last_execution.Date != now.Date || last_minute < nowminute)
                  {
                     // A pause or stop that arrives mid-scan abandons the remaining schedules for
                     // this pass.
                     if (PauseExecution || !KeepRunning) break;
                     // Recorded before the task starts, so later ticks in the same minute cannot
                     // launch it again while it is still running.
                     sch.UpdateLastExecutionNow();
                     // Runs on the thread pool and is never awaited, so several schedules can run
                     // at once while the loop keeps ticking.
                     Task.Run(() => CallFasecolda(sch));
                     call_to_execute = true;
                  }
               }
               // Skip reasons are reported in order of precedence: wrong day, then wrong minute,
               // then already launched; the day masks are printed in binary.
               if (!call_to_execute && MainController.DebugMode && MainController.VerboseListEvents)
               {
                  if (!allow_current_day)
                     MainController.WriteLog("Execute()",
                        string.Format("Programación [{0}] omitida por día de ejecución. Días:[{1}]. DíaActual:{2}",
                           sch._ID, Convert.ToString(sch._ScheduleDays, 2), Convert.ToString(currentday, 2))
                     );
                  else if (!allow_in_time)
                     MainController.WriteLog("Execute()",
                        string.Format("Programación [{0}] omitida por minuto de ejecución. StartTime:{1}mins. CurrentTime: {2}mins.",
                           sch._ID, sch._StartTime, nowminute)
                     );
                  else
                     MainController.WriteLog("Execute()",
                        string.Format("Programación [{0}] omitida porque ya se lanzó esta ejecución. StartTime:{1}mins. CurrentTime: {2}mins.",
                           sch._ID, sch._StartTime, nowminute)
                     );
               }
            }
         }
      }

      /// <summary>
      /// Serves the cached list while it is non-empty and younger than MinutesToUpdate; because of
      /// the length test, an empty result from the database is queried again on every pass.
      /// </summary>
      private void ReadSchedules()
      {
         // Process list in cache?
         if(Schedules.Length > 0 && (DateTime.Now - LastScheduleUpdated).TotalMinutes < MinutesToUpdate) 
         {
            if (MainController.DebugMode && MainController.VerboseListEvents)
            {
               Dictionary<string, string> data = new Dictionary<string, string>();
               data.Add("Count", Schedules.Length.ToString());
               foreach (TFasecoldaSchedule sch in Schedules)
                  if (sch._IsEnabled) data.Add("ID:" + sch._ID.ToString(), sch._Description);
               MainController.WriteLog("Execute()", "Operando lista de programaciones en caché.", false, data);
            }
            return;
         }
         // Refresh from database
         LastScheduleUpdated = DateTime.Now;
         // The cache age is measured from just before this query.
         Schedules = TFasecoldaSchedule.GetList();
         if (MainController.DebugMode && MainController.VerboseListEvents)
         {
            Dictionary<string, string> data = new Dictionary<string, string>();
            data.Add("Count", Schedules.Length.ToString());
            foreach (TFasecoldaSchedule sch in Schedules)
               if (sch._IsEnabled) data.Add("ID:" + sch._ID.ToString(), sch._Description);
            MainController.WriteLog("Execute()", "Consultando lista de programaciones desde la base de datos.", false, data);
         }
      }

      /// <summary>
      /// Deletes rows older than MaxMonths, counted back from UTC now, from two tables at most once
      /// per UTC day. The last run is kept in the LastDataDelete setting as DateTime ticks. That
      /// setting defaults to DateTime.MinValue, so the first run always purges.
      /// </summary>
      private void ClearPreviousData()
      {
         DateTime before = DateTime.UtcNow.AddMonths(MaxMonths * -1);
         DateTime last_delete = new DateTime(TAppConfiguration.GetConfiguration(MODULE_NAME, "LastDataDelete", DateTime.MinValue.Ticks));
         // Sólo se hace limpieza una vez al día en las primeras ejecuciones.
         if(last_delete.Date < DateTime.UtcNow.Date)
         {
            MainController.WriteLog("FasecoldaInfo.ClearPreviousData::DeleteBefore()", "Ejecutando limpieza de datos previos en SQLServer", false , new Dictionary<string, string>() 
            {
               { "before [Recibido]", before.ToString("dd.MMM.yyyy HH:mm:ss") },
               { "last_delete [Actual]", last_delete.ToString("dd.MMM.yyyy HH:mm:ss") },
               { "last_delete.Date < DateTime.UtcNow.Date", (last_delete.Date < DateTime.UtcNow.Date).ToString() }
            });
            // Each delete is tried on its own; the names of those that threw are collected for the
            // summary entry.
            List<string> error_on = new List<string>();
            

            // Cambios Guia
            try
            {
               TFasecoldaCambiosGuia.DeleteBefore(before);
            }
            catch (Exception ex)
            {
               MainController.WriteLog("FasecoldaInfo.ClearPreviousData::DeleteBefore()", "Error al ejecutar limpieza de datos previos en SQLServer", true, new Dictionary<string, string>()
               {
                  { "before", before.ToString("dd.MMM.yyyy HH:mm:ss") },
                  { "exception", ex.Message }
               });
               error_on.Add("FasecoldaCambiosGuia");
            }

            // Cambios Guia Modelo
            try
            {
               TFasecoldaCambiosGuiaModelo.DeleteBefore(before);
               
            }
            catch (Exception ex)
            {
               MainController.WriteLog("FasecoldaInfo.ClearPreviousData()", "Error al ejecutar limpieza de datos previos en SQLServer", true, new Dictionary<string, string>()
               {
                  { "before", before.ToString("dd.MMM.yyyy HH:mm:ss") },
                  { "exception", ex.Message }
               });
               error_on.Add("FasecoldaCambiosGuiaModelo");
            }

            // Actualizamos último borrado y reportamos
            TAppConfiguration.SetConfiguration(MODULE_NAME, "LastDataDelete", DateTime.UtcNow.Ticks);
            // LastDataDelete has already been written whether or not a delete failed, so a failed
            // delete is not retried before the next UTC day; an empty error list is reported as
            // "Ninguno".
            if (error_on.Count <= 0) error_on.Add("Ninguno");
            MainController.WriteLog("FasecoldaInfo.ClearPreviousData::DeleteBefore()", "Limpieza de datos previos en SQLServer ejecutada",
               true, new Dictionary<string, string>
               {
                  { "before", before.ToString("dd.MMM.yyyy HH:mm:ss") },
                  { "errors_on", string.Join(" | ", error_on.ToArray()) }
               });
         }
      }

      /// <summary>
      /// Maps the weekday to one bit of a seven-bit mask with Sunday highest: Sunday (0) gives
      /// 1&lt;&lt;6 = 64, Monday 32, and so on down to Saturday (6), which gives 1.
      /// </summary>
      private int CurrentDay(DateTime date)
      {
         return 1 << (6 - (int)date.DayOfWeek);
      }

      /// <summary>
      /// Body of each launched task: FasecoldaInfo does the work in ProcessData, and in console
      /// mode its elapsed totals are printed, divided by 1000 to show seconds.
      /// </summary>
      private void CallFasecolda(TFasecoldaSchedule schedule)
      {
         if (MainController.DebugMode && MainController.VerboseListEvents)
            MainController.WriteLog("Execute()", $"Lanzando tarea {schedule._ID} {schedule._Description}");
         FasecoldaInfo cons = new FasecoldaInfo(schedule, this);
         cons.ProcessData();
         if (MainController.IsConsole)
            MainController.WriteLog("CallFasecolda", "Resultados",
               false, new Dictionary<string, string>() {
                  { "Id", schedule._ID.ToString() }, { "Programación", schedule._Description },
                  { "Tiempo Total", (cons.TotalMillisecondsElapsed / 1000) + "seg" },
                  { "Tiempo Promedio", (cons.AVGMillisecondsElapsed / 1000) + "seg" },
                  { "Páginas Cargadas", cons.PageLoaded.ToString() },
               });
      }
   }
}
