/*
 * Defines constant key strings for the scheduler's settings, including the Osiris connection keys,
 * plus a helper that converts UTC times to Colombian local time.
 */
using System;

namespace ConsultaFasecolda
{
    public static class Configurations
    {
        /// <summary>
        /// These constants hold only key names, not the settings' values.
        /// </summary>
        public const string Interval = "fasecolda_sched_interval";
        public const string MaxMonths = "fasecolda_sched_maxmonths";
        public const string TokenRetries = "fasecolda_sched_token_retries";
        public const string TokenWaitTime = "fasecolda_sched_token_retries_time";
        public const string ClearWithDropTable = "fasecolda_sched_clear_with_droptable";
        public const string Urltoken = "fasecolda_sched_urltoken";
        public const string Grantype = "fasecolda_sched_grantype";
        public const string Username = "fasecolda_sched_username";
        public const string Password = "fasecolda_sched_password";
        public const string UrlDomain = "fasecolda_sched_urldomain";
        public const string UrlConsultas = "fasecolda_sched_urlconsultas";
        public const string DateFormat = "fasecolda_sched_dateformat";
        public const string Pagesize = "fasecolda_sched_pagesize";
        public const string MaxRange = "fasecolda_sched_dateranges";
        public const string GetDataRetries = "fasecolda_sched_getdata_retries";
        public const string GetDataTimeToRetries = "fasecolda_sched_getdata_time_retries";

        /// <summary>
        /// Keys for the Osiris host, SSID, port, credentials and target table.
        /// </summary>
        public const string OsirisHost = "fasecolda_sched_osiris_host";
        public const string OsirisSSID = "fasecolda_sched_osiris_ssid";
        public const string OsirisPort = "fasecolda_sched_osiris_port";
        public const string OsirisUser = "fasecolda_sched_osiris_user";
        public const string OsirisPwd = "fasecolda_sched_osiris_pwd";
        public const string OsirisTable = "fasecolda_sched_osiris_table";

        /// <summary>
        /// Looks up the zone by its Windows id, which throws TimeZoneNotFoundException on a system
        /// without that id; the zone is UTC−5 with no daylight saving, so 15:00 UTC becomes 10:00.
        /// </summary>
        public static DateTime getLocalDate(DateTime utcDate)
        {
            //Zona horaria de Colombia
            var cstZone = TimeZoneInfo.FindSystemTimeZoneById("SA Pacific Standard Time");
            // Throws ArgumentException when utcDate.Kind is Local; an Unspecified kind is treated
            // as UTC.
            return TimeZoneInfo.ConvertTimeFromUtc(utcDate, cstZone);
        }
    }
}
