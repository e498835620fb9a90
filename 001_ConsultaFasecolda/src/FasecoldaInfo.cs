/*
 * Queries the Fasecolda web service for pages of records over a date window, then hands the run's
 * group identifier to ProcessOnOsiris. Initialize reads every setting into fields. SetQueryDates
 * turns the schedule parameter into start and end date strings. fill_dates_to_process cuts that
 * window into chunks, and each chunk is queued as "start|end". ProcessData drains the queue: it
 * builds one URL per chunk, follows nextPageLink from page to page, and fetches each page through
 * LoadJSON, which obtains a token and records request times. All pages of one run share a single
 * group GUID and one UTC timestamp.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text;

using Galterex.Process.Data;
using AppEngine.Lib;

namespace ConsultaFasecolda
{
    public partial class FasecoldaInfo
    {
        private const string MODULE_NAME = "FasecoldaScheduler";
        private const string USADO = "USADO";
        private const string NUEVO = "NUEVO";
        /// <summary>
        /// Set before SetQueryDates runs, because that method reads _ParameterInfo from it; its _ID
        /// tags every log line.
        /// </summary>
        private TFasecoldaSchedule schedule;
        /// <summary>
        /// Polled through KeepRunning during every wait and before each page request, so a service
        /// stop ends the run within about one second.
        /// </summary>
        private Service instance;

        /// <summary>
        /// Extra token attempts after the first; with the default 0, a missing token makes LoadJSON
        /// return null at once.
        /// </summary>
        private int token_retries;
        /// <summary>
        /// Seconds to wait between token attempts, spent in one-second sleeps so a stop request is
        /// noticed.
        /// </summary>
        private int token_try_time;
        /// <summary>
        /// Retry limit for requesting the same page URL again; ProcessData compares its per-URL
        /// counter against it.
        /// </summary>
        private int getdata_retries;
        private int getdata_try_time;
        /// <summary>
        /// Sent as the PageSize query parameter on the first request of each date chunk.
        /// </summary>
        private int page_size;
        /// <summary>
        /// Number of days covered by each queued chunk; the default of 10 splits a 25-day window
        /// into 10, 10 and 5 days.
        /// </summary>
        private int max_range;
        private bool use_droptable;

        private string domain_url;
        private string query_url;
        /// <summary>
        /// SetQueryDates rewrites this with quoted slashes for formatting, and ConvertToDate strips
        /// the quotes again before splitting.
        /// </summary>
        private string date_format;
        private string start_date;
        private string end_date;

        private string oracle_host;
        private string oracle_ssid;
        private int oracle_port;
        private string oracle_user;
        private string oracle_pwd;
        private string oracle_table;

        /// <summary>
        /// Elapsed milliseconds of each HTTP request, added in LoadJSON's finally block and cleared
        /// at the start of ProcessData.
        /// </summary>
        private List<Int64> times;
        /// <summary>
        /// Date chunks as "start|end" strings in date_format, filled by fill_dates_to_process and
        /// consumed in order by ProcessData.
        /// </summary>
        private Queue<string> queue;

        public FasecoldaInfo(TFasecoldaSchedule schedule, Service current_service)
        {
            // Runs first so that query_url and date_format hold their configured values before
            // they are adjusted below.
            this.Initialize();
            this.schedule = schedule;
            this.instance = current_service;
            // Ensures the query part ends with '?'; a value of a single character is left
            // unchanged.
            if (!string.IsNullOrEmpty(this.query_url) && this.query_url.Length > 1)
                if (this.query_url[this.query_url.Length - 1] != '?') this.query_url += "?";
            this.times = new List<Int64>();
            this.queue = new Queue<string>();
            this.SetQueryDates();
        }

        /// <summary>
        /// Builds a schedule that carries only a description and passes the given group straight to
        /// ProcessOnOsiris; no web requests are made, and the service reference, queue and times
        /// list are not created on this path.
        /// </summary>
        public FasecoldaInfo(string row_group, bool clear_before)
        {
            this.Initialize();
            this.schedule = new TFasecoldaSchedule { _Description = "Run on air" };
            this.ProcessOnOsiris(row_group, clear_before);
        }

        /// <summary>
        /// Reads every setting from the FasecoldaScheduler module, using the fallback shown in each
        /// call when a key is absent; the Oracle user and password come through the secure variant.
        /// </summary>
        private void Initialize()
        {
            this.domain_url = TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_urldomain", string.Empty);
            this.query_url = TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_urlconsultas", string.Empty);

            this.token_retries = TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_token_retries", 0);
            this.token_try_time = TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_token_retries_time", 60);

            this.page_size = TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_pagesize", 10);
            this.max_range = TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_dateranges", 10);
            this.date_format = TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_dateformat", "MM/dd/yyyy");
            this.getdata_retries = TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_getdata_retries", 0);
            this.getdata_try_time = TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_getdata_time_retries", 60);


            this.oracle_host = TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_osiris_host", string.Empty);
            this.oracle_ssid = TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_osiris_ssid", string.Empty);
            this.oracle_port = TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_osiris_port", 0);

            this.oracle_user = TAppConfiguration.GetSecureConfiguration(MODULE_NAME, "fasecolda_sched_osiris_user");
            this.oracle_pwd = TAppConfiguration.GetSecureConfiguration(MODULE_NAME, "fasecolda_sched_osiris_pwd");
            this.oracle_table = TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_osiris_table", string.Empty);

            this.use_droptable = TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_clear_with_droptable", true);
        }

        /// <summary>
        /// Resolves _ParameterInfo, upper-cased, into start_date and end_date strings. Any value
        /// not matched below, including a START/END pair with no separator, leaves both dates at
        /// today.
        /// </summary>
        private void SetQueryDates()
        {
            string pi = this.schedule._ParameterInfo.ToUpper();
            // Quoting the slash makes DateTime.ToString emit a literal '/' instead of the
            // culture's date separator, so the strings keep the layout ConvertToDate expects.
            this.date_format = this.date_format.Replace("/", "'/'");
            this.start_date = this.end_date = DateTime.Now.ToString(this.date_format);
            if (pi == "TODAY")
            {
                this.start_date = this.end_date = DateTime.Today.ToString(this.date_format);
            }
            else if (pi == "YESTERDAY")
            {
                this.start_date = this.end_date = DateTime.Today.AddDays(-1).ToString(this.date_format);
            }
            else if (pi == "LASTWEEK")
            {
                this.start_date = DateTime.Today.AddDays(-7).ToString(this.date_format);
                this.end_date = DateTime.Today.AddDays(-1).ToString(this.date_format);
            }
            else if (pi == "LASTMONTH")
            {
                // A rolling 30-day window ending yesterday, unlike PASTMONTH, which follows
                // calendar month boundaries.
                this.start_date = DateTime.Today.AddDays(-30).ToString(this.date_format);
                this.end_date = DateTime.Today.AddDays(-1).ToString(this.date_format);
            }
            else if (pi == "PASTMONTH")
            {
                // Covers the whole previous calendar month: start is day 1 of last month, and end
                // is the day before day 1 of the current month, so 28 to 31 days.
                DateTime past_month = DateTime.Today.AddMonths(-1);
                this.start_date = new DateTime(past_month.Year, past_month.Month, 1).ToString(this.date_format);
                this.end_date = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddDays(-1).ToString(this.date_format);
            }
            else if (pi.Contains(";") || pi.Contains(",") || pi.Contains("|"))
            {
                string[] separator = { ";", "|", "," };
                foreach (string info in pi.Split(separator, StringSplitOptions.RemoveEmptyEntries))
                {
                    var value = info.Trim().Split(':');
                    if (value.Length != 2) continue;
                    if (value[0].Trim() == "START") this.start_date = value[1].Trim();
                    if (value[0].Trim() == "END") this.end_date = value[1].Trim();
                }
                int replace;
                // A whole number is taken as an offset in days from today, so -10 gives the date
                // ten days ago. Any other value is kept as written and must follow date_format's
                // field order for ConvertToDate.
                if (int.TryParse(this.start_date, out replace))
                {
                    this.start_date = DateTime.Today.AddDays(replace).ToString(this.date_format);
                }
                if (int.TryParse(this.end_date, out replace))
                {
                    this.end_date = DateTime.Today.AddDays(replace).ToString(this.date_format);
                }
            }
        }

        /// <summary>
        /// Fetches one page as a JObject. It returns null when no token can be had after
        /// token_retries extra attempts or when a stop is requested during a wait. A failed request
        /// whose body is declared as JSON is parsed like a normal reply, so ProcessData can read
        /// its message fields.
        /// </summary>
        private JObject LoadJSON(string url, int try_load = 0)
        {
            // The flag is false on the first attempt and true on every recursive retry.
            string api = FasecoldaToken.GetToken(try_load > 0);
            if (string.IsNullOrEmpty(api))
            {
                MainController.WriteLog("CallFasecolda::" + this.schedule._ParameterInfo,
                 string.Format("[{0}] No fue posible obtener un token de autenticación válido (Intento: {1})", this.schedule._ID, try_load), true);
                if (try_load < this.token_retries)
                {
                    for (int i = 0; i < this.token_try_time; i++)
                    {
                        System.Threading.Thread.Sleep(1000);
                        if (!this.instance.KeepRunning) return null;
                    }
                    // Recursion depth is bounded by token_retries, so at most token_retries + 1
                    // token attempts are made.
                    return this.LoadJSON(url, try_load + 1);
                }
                else return null;
            }
            Stopwatch watch = new Stopwatch();
            using (WebClient wc = new WebClient())
            {
                // The token string is sent unchanged as the whole Authorization header value.
                wc.Headers.Add("Authorization", api);
                wc.Encoding = Encoding.UTF8;
                if (MainController.DebugMode)
                    MainController.WriteLog("CallFasecolda::LoadJSON()", "[" + this.schedule._ID.ToString() + "] Lanzando petición Fasecolda: " + url,
                        false, null);
                string response;
                try
                {
                    watch.Start();
                    response = wc.DownloadString(url);
                    watch.Stop();
                    MainController.WriteLog("CallFasecolda::LoadJSON()", "[" + this.schedule._ID.ToString() + "] Petición finalizada: " + url);
                }
                catch (System.Net.WebException error)
                {
                    MainController.WriteLog("CallFasecolda::LoadJSON()", "[" + this.schedule._ID.ToString() + "] Error al obtener información: " + url,
                        true, new Dictionary<string, string>() { { "Error", error.Message } });
                    watch.Stop();
                    // Error.Response is null when no HTTP reply was received; cType then stays
                    // null and the original exception is rethrown to the caller.
                    using (HttpWebResponse eResponse = (HttpWebResponse)error.Response)
                    {
                        string cType = eResponse == null ? null : eResponse.Headers["Content-Type"];
                        if (cType == null || !cType.Contains("application/json")) throw;
                        using (System.IO.StreamReader Str = new System.IO.StreamReader(eResponse.GetResponseStream()))
                        {
                            response = Str.ReadToEnd();
                        }
                    }
                }
                finally { this.times.Add(watch.ElapsedMilliseconds); }
                return JObject.Parse(response);
            }
        }

        /// <summary>
        /// Runs one full query cycle. Each date chunk is paged until nextPageLink is absent, a
        /// reply carries errorMessage, or the retry limit or a stop ends the whole run.
        /// </summary>
        public void ProcessData()
        {
            int ok_pages = 0;
            int retries = 0;
            this.PageLoaded = 0;
            this.times.Clear();

            // Runs outside the try block, so a date conversion exception leaves this method before
            // the finally block and ProcessOnOsiris is not reached.
            this.fill_dates_to_process();
            string group = Guid.NewGuid().ToString();
            // One timestamp shared by every page of this run, passed with the group to
            // ProcessItems.
            DateTime date = DateTime.UtcNow;
            try
            {
                while (this.queue.Count > 0)
                {
                    string[] param = this.queue.Dequeue().Split('|');
                    // Joins the base address with the three query parameters using '&'; the values
                    // are inserted without URL encoding.
                    string url = string.Join("&", this.domain_url + this.query_url,
                            this.value("PageSize", this.page_size.ToString()),
                            this.value("FechaInicio", param[0]),
                            this.value("FechaFin", param[1]));
                    string last_nextpage = string.Empty;

                    while (!string.IsNullOrEmpty(url))
                    {
                        if (!this.instance.KeepRunning)
                        {
                            if (MainController.VerboseRunning) MainController.WriteLog("FasecoldaInfo::ProcessData",
                            "[" + this.schedule._ID.ToString() + "] Abortando proceso. Stop service received");
                            return;
                        }
                        // The retry counter only grows while the same URL is requested again;
                        // moving on to a new page URL resets it to zero. last_nextpage holds the
                        // URL of the previous request so a repeated request can be detected.
                        retries = last_nextpage == url ? retries + 1 : 0;
                        last_nextpage = url;

                        JObject response = null;
                        if (MainController.DebugMode)
                            MainController.WriteLog("CallFasecolda::ProcessData",
                            "[" + this.schedule._ID.ToString() + "] Consultando información", false,
                            new Dictionary<string, string>() {
                            { "parameter", this.schedule._ParameterInfo },
                            { "pageSize", this.page_size.ToString() },
                            { "pageLoaded", this.PageLoaded.ToString() },
                            { "fechaInicio", param[0] },
                            { "fechaFin", param[1] },
                            { "intento", retries.ToString() },
                            { "url", url } });
                        // An exception from LoadJSON is logged and leaves response null, so it is
                        // handled below like a failed token fetch.
                        try
                        {
                            response = this.LoadJSON(url);
                        }
                        catch (Exception ex)
                        {
                            MainController.WriteLog("FasecoldaInfo::ProcessData",
                            "[" + this.schedule._ID.ToString() + "] Error crítico al obtener información", true,
                            new Dictionary<string, string>() {
                            { "parameter", this.schedule._ParameterInfo },
                            { "pageSize", this.page_size.ToString() },
                            { "pageLoaded", this.PageLoaded.ToString() },
                            { "fechaInicio", param[0] },
                            { "fechaFin", param[1] },
                            { "intento", retries.ToString() },
                            { "url", url },
                            { "exception", ex.Message } });
                        }

                        // This check runs after every attempt, including successful ones: it ends
                        // the run once the same URL was retried more than getdata_retries times.
                        if (retries > this.getdata_retries)
                        {
                            MainController.WriteLog("FasecoldaInfo::ProcessData",
                            "[" + this.schedule._ID.ToString() + "] Número de reintentos superado", true,
                            new Dictionary<string, string>() {
                            { "parameter", this.schedule._ParameterInfo },
                            { "pageSize", this.page_size.ToString() },
                            { "pageLoaded", this.PageLoaded.ToString() },
                            { "intento", retries.ToString() },
                            { "fechaInicio", param[0] },
                            { "fechaFin", param[1] },
                            { "url", url } });
                            return;
                        }
                        MainController.WriteLog("FasecoldaInfo::ProcessData",
                            "[" + this.schedule._ID.ToString() + "] Procesando respuesta Fasecolda");

                        // A null reply means no token or no page. While attempts remain, it waits
                        // getdata_try_time seconds in one-second steps and repeats the same URL
                        // through continue.
                        if (response == null)
                        {
                            MainController.WriteLog("FasecoldaInfo::ProcessData", "Se recibe NULL");
                            if (!this.instance.KeepRunning)
                            {
                                MainController.WriteLog("FasecoldaInfo::ProcessData", "Abortando proceso. Stop service received");
                                return;
                            }
                            if (retries < this.getdata_retries)
                            {
                                retries++;
                                MainController.WriteLog("FasecoldaInfo::ProcessData", "Ejecutando reintento en " + this.getdata_try_time + "seg");
                                for (int i = 0; i < this.getdata_try_time; i++)
                                {
                                    System.Threading.Thread.Sleep(1000);
                                    if (!this.instance.KeepRunning)
                                    {
                                        MainController.WriteLog("FasecoldaInfo::ProcessData", "Abortando proceso. Stop service received");
                                        return;
                                    }
                                }
                                continue;
                            }
                        }
                        ok_pages++;
                        // A reply with errorMessage is logged as having no results and ends paging
                        // for this chunk only; the outer loop moves on to the next queued chunk.
                        if (response["errorMessage"] != null)
                        {
                            MainController.WriteLog("FasecoldaInfo::ProcessData",
                                "[" + this.schedule._ID.ToString() + "] Sin resultados", false,
                                new Dictionary<string, string>() {
                                    { "parameter", this.schedule._ParameterInfo },
                                    { "pageSize", this.page_size.ToString() },
                                    { "pageLoaded", this.PageLoaded.ToString() },
                                    { "fechaInicio", param[0] },
                                    { "fechaFin", param[1] },
                                    { "url", url },
                                    { "result", (string)response["errorMessage"] },
                                    { "iteracion", ok_pages + "." + retries } });
                            break;
                        }
                        if (response["message"] != null)
                        {
                            string msg = (string)response["message"];
                            MainController.WriteLog("FasecoldaInfo::ProcessData",
                                "[" + this.schedule._ID.ToString() + "] Resultado con <message>", false,
                                new Dictionary<string, string>() {
                                { "message", msg },
                                { "parameter", this.schedule._ParameterInfo },
                                { "pageSize", this.page_size.ToString() },
                                { "pageLoaded", this.PageLoaded.ToString() },
                                { "fechaInicio", param[0] },
                                { "fechaFin", param[1] },
                                { "url", url },
                                { "iteracion", ok_pages + "." + retries } });
                            // A denied-authorization message, matched without regard to case,
                            // forces a token refresh and repeats the same URL, which raises the
                            // retry counter. Other messages are only logged, and the items are
                            // still processed.
                            if (msg.ToLower().Contains("authorization") && msg.ToLower().Contains("denied"))
                            {
                                FasecoldaToken.GetToken(true);
                                continue;
                            }
                        }
                        try
                        {
                            // Only replies that include items raise PageLoaded. A failure inside
                            // ProcessItems is logged, and paging continues with the next link.
                            if (response["items"] != null)
                            {
                                this.PageLoaded++;
                                this.ProcessItems((JArray)response["items"], group, date);
                            }
                        }
                        catch (Exception ex)
                        {
                            MainController.WriteLog("FasecoldaInfo::ProcessData",
                                "[" + this.schedule._ID.ToString() + "] Error al intentar procesar Array de items recibido", true,
                                new Dictionary<string, string>() {
                                    { "parameter", this.schedule._ParameterInfo },
                                    { "pageSize", this.page_size.ToString() },
                                    { "pageFailed", this.PageLoaded.ToString() },
                                    { "fechaInicio", param[0] },
                                    { "fechaFin", param[1] },
                                    { "url", url },
                                    { "iteracion", ok_pages + "." + retries },
                                    { "Error", ex.Message } });
                        }

                        MainController.WriteLog("FasecoldaInfo::ProcessData",
                            "[" + this.schedule._ID.ToString() + "] Buscando siguiente página de información");
                        last_nextpage = url;
                        url = string.Empty;
                        if (response["nextPageLink"] != null)
                        {
                            string next = (string)response["nextPageLink"];
                            // NextPageLink is relative and is appended to domain_url; when it is
                            // missing or empty the URL stays empty and the inner loop ends.
                            if (!string.IsNullOrEmpty(next)) url = this.domain_url + next;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainController.WriteLog("FasecoldaInfo::ProcessData",
                    "[" + this.schedule._ID.ToString() + "] Error desconocido durante la ejecución de consultas", true,
                    new Dictionary<string, string>() {
                    { "Error", ex.Message } });
            }
            finally
            {
                // Runs on normal completion, on stop, when the retry limit is reached and after
                // errors. Whatever pages were already stored under this group are handled even if
                // the run is cut short; Oracle is cleared only when a page was loaded.
                this.ProcessOnOsiris(group, this.schedule._ClearData && this.PageLoaded > 0);
            }
        }

        /// <summary>
        /// Formats one query parameter as name=value with no escaping.
        /// </summary>
        private string value(string name, string value)
        {
            return name + "=" + value;
        }

        /// <summary>
        /// Splits the inclusive start–end window into consecutive chunks of max_range days, the
        /// last one cut at end. If start is after end, nothing is queued and ProcessData makes no
        /// requests.
        /// </summary>
        private void fill_dates_to_process()
        {
            DateTime start = this.ConvertToDate(this.start_date);
            DateTime end = this.ConvertToDate(this.end_date);

            for (DateTime actual = start; actual <= end; actual = actual.AddDays(this.max_range))
            {
                // Subtracting one keeps each chunk inclusive: with max_range 10, a chunk starting
                // on day 1 ends on day 10 and the next starts on day 11.
                DateTime max = actual.AddDays(this.max_range - 1);
                if (max > end) max = end;
                this.queue.Enqueue(actual.ToString(this.date_format) + "|" + max.ToString(this.date_format));
            }
        }

        /// <summary>
        /// Parses a date by position. Both the text and the unquoted date_format are split on '/',
        /// '-' or '.', and each piece is assigned by the letter its matching format piece contains;
        /// with MM/dd/yyyy the first piece is the month, the second the day and the third the year.
        /// </summary>
        private DateTime ConvertToDate(string expression)
        {
            char[] sep = { '/', '-', '.' };
            string[] date = expression.Split(sep);
            string[] format = this.date_format.Replace("'/'", "/").Split(sep);
            // Text with fewer than three pieces, such as an undivided number, is rejected here.
            if (date.Length < 3) throw new Exception("Se requiere un separador para las fechas");

            int day = 0;
            int month = 0;
            int year = 0;

            for (int i = 0; i < date.Length; i++)
            {
                if (format[i].Contains("d")) day = TypeTools.Parse(date[i], 0);
                if (format[i].Contains("M")) month = TypeTools.Parse(date[i], 0);
                if (format[i].Contains("y")) year = TypeTools.Parse(date[i], 0);
            }

            // The range checks reject values outside their limits, but a day that is too large for
            // its month, such as day 31 in month 2, passes them and makes the DateTime constructor
            // throw instead.
            if (day < 1 || day > 31) throw new Exception("Formato de fecha inválido o fallo en la conversión. Day:" + day.ToString());
            if (month < 1 || month > 12) throw new Exception("Formato de fecha inválido o fallo en la conversión. Month" + month.ToString());
            if (year < 1990 || year > 2100) throw new Exception("Formato de fecha inválido o fallo en la conversión. Year" + year.ToString());

            return new DateTime(year, month, day);
        }
    }
}
