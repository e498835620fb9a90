/*
 * Integration tests drive the scheduler service and its per-schedule loader against a local API
 * server that a shared fixture starts from a Python script. The fixture points the token and
 * domain settings at that server. Tests can rewrite the JSON file it serves, or restart it with
 * another password, which voids every token it issued. Each test disables other schedules, creates
 * what it needs, runs the service or a loader, then polls the stored rows. Private fields and
 * methods are reached by reflection, and settings a test changes are put back afterwards.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AppEngine.Data.Dao.dbengine;
using ConsultaFasecolda;
using Galterex.Process.Data;
using Galterex.Process.Data.Dao;
using Newtonsoft.Json.Linq;
using Xunit;
using static AppEngine.Data.QueryBuilder;

/// <summary>The Fasecolda API stand-in on port 18081, serving a data file the tests rewrite.</summary>
public class ApiFixture : IDisposable
{
    /// <summary>
    /// Fixed port; the paging test opens a second listener on 18082 so it cannot clash with this
    /// one.
    /// </summary>
    public const int Port = 18081;
    public readonly string DataFile = Path.GetTempFileName();
    Process api;

    public ApiFixture()
    {
        // Both settings are written before the server starts, so any loader built later sends
        // token and data requests here.
        ProgramTests.SetSetting("fasecolda_sched_urltoken", "http://127.0.0.1:" + Port + "/token");
        ProgramTests.SetSetting("fasecolda_sched_urldomain", "http://127.0.0.1:" + Port);
        // With no offsets an empty array is written, so the server starts with no items.
        // Items("S", 0, 0) would write S0 and S1 dated today, with um true for even indexes and
        // one model of the current UTC year valued 1000 plus the index.
        Items();
        Restart("Api#2026");
    }

    /// <summary>Writes items dated by day offset from today, with codes prefix+index.</summary>
    public void Items(string prefix = "X", params int[] dayOffsets) =>
        File.WriteAllText(DataFile, new JArray(dayOffsets.Select((d, i) => new JObject {
            ["fecha"] = DateTime.Today.AddDays(d).ToString("yyyy-MM-dd"), ["codigo"] = prefix + i, ["marca"] = "MAZDA", ["um"] = i % 2 == 0,
            ["modelos"] = new JArray(new JObject { ["modelo"] = DateTime.UtcNow.Year, ["estado"] = "USADO", ["valor"] = 1000 + i }) })).ToString());

    /// <summary>Starts the stand-in afresh (issued tokens are forgotten) with the given password.</summary>
    public void Restart(string password)
    {
        // The old process is killed first so the port is free, and the new process knows none of
        // the earlier tokens.
        Dispose();
        // Resolved from the test output directory, four levels up.
        string server = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/fasecolda/server.py");
        api = Process.Start(new ProcessStartInfo("python3", $"\"{server}\" --port {Port} --data \"{DataFile}\" --user usuario.api --password \"{password}\"") { UseShellExecute = false });
        // Polls up to 50 times, 100 ms apart, so about 5 seconds. After the last try it returns
        // without error.
        for (int i = 0; i < 50; i++)
        {
            // A successful connect means the server is listening; the client is closed at once.
            try { using (new TcpClient("127.0.0.1", Port)) return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    public void Dispose()
    {
        // WaitForExit after Kill holds the port until the process is really gone. Nothing happens
        // when no process was started or it has already exited.
        if (api != null && !api.HasExited) { api.Kill(); api.WaitForExit(); }
    }
}

/// <summary>
/// One server serves every test in the class, so each test writes its own items before it relies on
/// them.
/// </summary>
public class SchedulerTests : IClassFixture<ApiFixture>
{
    readonly ApiFixture api;
    public SchedulerTests(ApiFixture api) { this.api = api; }

    /// <summary>
    /// Exposes the protected service hooks so tests can pause, continue and stop without a service
    /// host.
    /// </summary>
    class TestService : Service
    {
        public void Pause() => OnPause();
        public void Continue() => OnContinue();
        public void StopNow() => OnStop();
    }

    /// <summary>
    /// Counts stored rows carrying the code by the length of the returned id array.
    /// </summary>
    static int Stored(string code) => TFasecoldaCambiosGuia.TableInformation.Query().AND(TableFasecoldaCambiosGuia.Fields._Field_codigo, Operators.Equal, code).GetIntArray().Length;

    /// <summary>
    /// Checks four times a second, so 40 seconds means 160 checks, plus one last check after the
    /// loop.
    /// </summary>
    static bool WaitFor(Func<bool> done, int seconds)
    {
        for (int i = 0; i < seconds * 4; i++) { if (done()) return true; Thread.Sleep(250); }
        return done();
    }

    /// <summary>A schedule due in the current minute (waiting for the next one when this one is nearly over).</summary>
    static TFasecoldaSchedule DueSchedule(string parameter)
    {
        // Disables every saved schedule so only the one created here can be due.
        SQLOperations.ExeCommand("UPDATE FasecoldaSchedule SET _IsEnabled = 0");
        // Past second 45 it sleeps to second 1 of the next minute, so the start minute does not
        // end before the service looks. At second 50 it sleeps 11 seconds.
        if (DateTime.Now.Second > 45) Thread.Sleep((61 - DateTime.Now.Second) * 1000);
        DateTime now = DateTime.Now;
        // StartTime counts minutes from midnight, so 14:30 gives 870.
        var s = new TFasecoldaSchedule { _Description = parameter, _ParameterInfo = parameter, _IsEnabled = true, _Indefinitely = true, _StartDate = now.AddDays(-1), _EndDate = now,
            _ScheduleDays = 127, _StartTime = now.Hour * 60 + now.Minute, _ClearData = true, _Avaliable = false, _Date = now };
        s.Save();
        return s;
    }

    static FasecoldaInfo Info(string parameter, Service service = null, bool clear = false)
    {
        service = service ?? new Service();
        // KeepRunning is set by reflection because its setter is not public.
        typeof(Service).GetProperty("KeepRunning").SetValue(service, true);
        // The schedule is never saved; only its parameter and ClearData flag vary.
        return new FasecoldaInfo(new TFasecoldaSchedule { _ID = 1, _ParameterInfo = parameter, _ClearData = clear }, service);
    }

    /// <summary>
    /// Looks up the field on the runtime type, so it works for non-public instance fields only.
    /// </summary>
    static object Private(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

    [Fact]
    public void ScheduledRunStoresAndPushes()
    {
        // 25 items dated today, so the run loads several pages.
        api.Items("S", Enumerable.Repeat(0, 25).ToArray());
        // getdata_retries at its default 0: every page loads when nothing is retried
        ProgramTests.SetSetting("fasecolda_sched_getdata_retries", "0");
        FasecoldaToken.GetToken(true);
        TFasecoldaSchedule schedule = DueSchedule("START:-1,END:0");
        TestService service = new TestService();
        service.StartExecution();
        try
        {
            // Finds the row group of the S24 row ("-" while none exists, giving a count of 0) and
            // waits up to 40 seconds for all 25 rows in it to reach _ProcState 2.
            Assert.True(WaitFor(() => TFasecoldaCambiosGuia.GetList(TFasecoldaCambiosGuia.TableInformation.Query()
                .AND(TableFasecoldaCambiosGuia.Fields._Field_codigo, Operators.Equal, "S24").GetDataTable().Rows.Cast<System.Data.DataRow>()
                .Select(r => (string)r["_RowGroup"]).FirstOrDefault() ?? "-").Count(g => g._ProcState == 2) == 25, 40));
            // Every item must also reach FASECOLDA_GUIA.
            Assert.Equal(25, Convert.ToInt32(ProgramTests.Oracle("SELECT COUNT(*) FROM FASECOLDA_GUIA WHERE f_codigo LIKE 'S%'").Rows[0][0]));
            Assert.NotEqual(DateTime.MinValue, new TFasecoldaScheduleLastExecution(schedule)._LastExecution);
            // Waits 3 seconds; S0 still stored once means the due minute did not start a second
            // run.
            Thread.Sleep(3000);
            Assert.Equal(1, Stored("S0"));
        }
        finally { service.StopNow(); ProgramTests.SetSetting("fasecolda_sched_getdata_retries", "2"); }
    }

    [Fact]
    public void DailyCleanUpRunsOncePerDay()
    {
        // A fresh group keeps GetList(group) to this test's rows.
        string group = Guid.NewGuid().ToString();
        Action<string, DateTime> add = (code, created) => new TFasecoldaCambiosGuia { _RowGroup = group, _DCreated = created, _Field_codigo = code }.Save();
        add("OLD1", DateTime.UtcNow.AddMonths(-4));
        add("NEW1", DateTime.UtcNow.AddMonths(-2));
        new TFasecoldaCambiosGuiaModelo { _RowGroup = group, _DCreated = DateTime.UtcNow.AddMonths(-4), _Model = 2000 }.Save();
        // Last cleanup set to yesterday, so a cleanup is due as soon as the service starts.
        TAppConfiguration.SetConfiguration("FasecoldaScheduler", "LastDataDelete", DateTime.UtcNow.AddDays(-1).Ticks);
        SQLOperations.ExeCommand("UPDATE FasecoldaSchedule SET _IsEnabled = 0");
        TestService service = new TestService();
        service.StartExecution();
        try
        {
            // Cleanup is known to have run when LastDataDelete moves to today's UTC date.
            Assert.True(WaitFor(() => new DateTime(TAppConfiguration.GetConfiguration("FasecoldaScheduler", "LastDataDelete", 0L)).Date == DateTime.UtcNow.Date, 15));
            // Rows four months old are removed, rows two months old stay, and old model rows go
            // too.
            Assert.Equal(0, Stored("OLD1"));
            Assert.Equal(1, Stored("NEW1"));
            Assert.Empty(TFasecoldaCambiosGuiaModelo.GetList(group));
            // A row added after today's cleanup survives, so cleanup runs once per day.
            add("OLD2", DateTime.UtcNow.AddMonths(-4));
            Thread.Sleep(3000);
            Assert.Equal(1, Stored("OLD2"));
        }
        finally { service.StopNow(); }
    }

    [Fact]
    public void ServicePausesContinuesAndStops()
    {
        api.Items("P", 0);
        TestService service = new TestService();
        Assert.True(service.CanPauseAndContinue && service.CanShutdown);
        service.StartExecution();
        Thread.Sleep(500); // the pause lands while the worker waits out its tick
        service.Pause();
        Thread.Sleep(2000); // a pass already under way when the pause lands still ends
        // Due while paused, so no run may happen.
        TFasecoldaSchedule schedule = DueSchedule("TODAY");
        Thread.Sleep(3000);
        // No last-execution record yet shows the paused worker skipped the schedule.
        Assert.Throws<AppEngine.AppException.DBNotFoundException>(() => new TFasecoldaScheduleLastExecution(schedule));
        service.Continue();
        Assert.True(WaitFor(() => Stored("P0") == 1, 15));
        service.StopNow();
        Assert.False(service.KeepRunning);

        // A stop that comes while paused wakes the worker, which then ends
        TestService paused = new TestService();
        typeof(Service).GetProperty("KeepRunning").SetValue(paused, true);
        // Runs Execute on its own thread instead of calling StartExecution, so the test can join
        // it.
        Thread worker = new Thread(() => typeof(Service).GetMethod("Execute", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(paused, null)) { IsBackground = true };
        worker.Start();
        paused.Pause();
        Thread.Sleep(2000);
        paused.StopNow();
        // The worker must end within 15 seconds of the stop.
        Assert.True(worker.Join(15000));

        // Exactly one ServiceInstaller is expected.
        var installers = new SrvInstaller().Installers.OfType<System.ServiceProcess.ServiceInstaller>().Single();
        Assert.Equal("FasecoldaGuiaValores", installers.ServiceName);
        Assert.Equal(System.ServiceProcess.ServiceStartMode.Automatic, installers.StartType);
    }

    [Fact]
    public void QueryDatesForEachForm()
    {
        // Same MM/dd/yyyy form as the private start_date and end_date fields.
        string F(DateTime d) => d.ToString("MM/dd/yyyy");
        DateTime today = DateTime.Today, first = new DateTime(today.Year, today.Month, 1);
        // Lowercase "today" shows forms are matched without regard to case, and unknown forms fall
        // back to today. On 15 May, PASTMONTH gives 04/01 to 04/30 and LASTWEEK gives 05/08 to
        // 05/14.
        var expected = new[] {
            ("today", F(today), F(today)), ("YESTERDAY", F(today.AddDays(-1)), F(today.AddDays(-1))),
            ("LASTWEEK", F(today.AddDays(-7)), F(today.AddDays(-1))), ("LASTMONTH", F(today.AddDays(-30)), F(today.AddDays(-1))),
            ("PASTMONTH", F(first.AddMonths(-1)), F(first.AddDays(-1))), ("START:-3,END:0", F(today.AddDays(-3)), F(today)),
            ("START:01/02/2024;END:01/25/2024", "01/02/2024", "01/25/2024"), ("other", F(today), F(today)) };
        foreach (var (parameter, start, end) in expected)
        {
            FasecoldaInfo info = Info(parameter);
            Assert.Equal(start, Private(info, "start_date"));
            Assert.Equal(end, Private(info, "end_date"));
        }
    }

    [Fact]
    public void DateBlocksAndConversionErrors()
    {
        FasecoldaInfo info = Info("START:01/01/2024,END:01/25/2024");
        MethodInfo fill = typeof(FasecoldaInfo).GetMethod("fill_dates_to_process", BindingFlags.NonPublic | BindingFlags.Instance);
        fill.Invoke(info, null);
        // 25 days split into 10-day blocks, the last one shorter: days 1 to 10, 11 to 20, then 21
        // to 25.
        Assert.Equal(new[] { "01/01/2024|01/10/2024", "01/11/2024|01/20/2024", "01/21/2024|01/25/2024" }, ((IEnumerable)Private(info, "queue")).Cast<string>());
        MethodInfo convert = typeof(FasecoldaInfo).GetMethod("ConvertToDate", BindingFlags.NonPublic | BindingFlags.Instance);
        // A leap day is accepted.
        Assert.Equal(new DateTime(2024, 2, 29), convert.Invoke(info, new object[] { "02/29/2024" }));
        // Reflection wraps the thrown exception, so the inner message is checked for the word that
        // names the bad part.
        foreach (var (bad, message) in new[] { ("2024", "separador"), ("13/01/2024", "Month"), ("01/32/2024", "Day"), ("01/01/1980", "Year") })
            Assert.Contains(message, Assert.Throws<TargetInvocationException>(() => convert.Invoke(info, new object[] { bad })).InnerException.Message);
    }

    [Fact]
    public void PagingEmptyBlocksAndTokenRenewal()
    {
        // A token issued before the stand-in restarts is refused, renewed and the pages still load
        FasecoldaToken.GetToken(true);
        // Restarting voids the token fetched above.
        api.Restart("Api#2026");
        api.Items("R", Enumerable.Repeat(-2, 25).ToArray());
        FasecoldaInfo paged = Info("START:-2,END:0");
        paged.ProcessData();
        // 25 items arrive over three pages.
        Assert.Equal(3, paged.PageLoaded);
        Assert.Equal(1, Stored("R24"));

        // The first block holds nothing (errorMessage ends it), the next one is still queried
        api.Items("E", -1, -1);
        // 15 days form two blocks. The first, days -15 to -6, is empty; the items dated -1 fall in
        // the second.
        FasecoldaInfo blocks = Info("START:-15,END:0");
        blocks.ProcessData();
        Assert.Equal(1, blocks.PageLoaded);
        Assert.Equal(1, Stored("E1"));

        // A password the API refuses stores nothing, and a clearing schedule leaves Oracle as it was
        ProgramTests.RunMain("-pc", ProgramTests.StoreGuides(500, 2, false));
        // A new password makes the server refuse the loader's credentials.
        api.Restart("otra");
        api.Items("W", 0);
        FasecoldaInfo refused = Info("TODAY", clear: true);
        refused.ProcessData();
        Assert.Equal(0, refused.PageLoaded);
        Assert.Equal(0, Stored("W0"));
        // The two stored guides remain, so clearing did not happen without data.
        Assert.Equal(2, Convert.ToInt32(ProgramTests.Oracle("SELECT COUNT(*) FROM FASECOLDA_GUIA").Rows[0][0]));
        api.Restart("Api#2026");

        // A later page refused again and again ends at the retry limit (getdata_retries 2)
        var listener = new System.Net.HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:18082/");
        listener.Start();
        int deniedPages = 0;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            while (listener.IsListening)
                try
                {
                    var context = listener.GetContext();
                    // The first page is empty but links to page 2, and page 2 is always refused
                    // with 401.
                    bool later = context.Request.Url.Query.Contains("Page=2");
                    if (later) deniedPages++;
                    context.Response.StatusCode = later ? 401 : 200;
                    context.Response.ContentType = "application/json";
                    byte[] body = Encoding.UTF8.GetBytes(later ? "{\"message\":\"Authorization has been denied for this request.\"}" : "{\"items\":[],\"nextPageLink\":\"/api/guia/cambios?Page=2\"}");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (Exception) { }
        });
        // The domain is read while the loader is built, so it is restored right after.
        ProgramTests.SetSetting("fasecolda_sched_urldomain", "http://127.0.0.1:18082");
        Service service = new Service();
        FasecoldaInfo denied = Info("TODAY", service);
        ProgramTests.SetSetting("fasecolda_sched_urldomain", "http://127.0.0.1:" + ApiFixture.Port);
        // The 20-second limit turns an endless retry loop into a failed assertion instead of a
        // hang.
        bool ended = Task.Run(() => denied.ProcessData()).Wait(20000);
        // Clearing KeepRunning stops a loader that is still looping before the listener closes.
        typeof(Service).GetProperty("KeepRunning").SetValue(service, false);
        listener.Close();
        Assert.True(ended);
        // Page 2 is requested four times before the loader gives up.
        Assert.Equal(4, deniedPages);
    }
}
