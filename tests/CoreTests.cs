/*
 * Checks AppEngine.Lib helpers and settings: text conversion, parsing with defaults, date names
 * and formatting, values read from the test App.config, the shared CacheManager, log entries
 * written to a temporary file, and digests and decryption. The cache and log tests change static
 * state. The cache counts assume no other test registers Cached, and the log path is put back in a
 * finally block.
 */
using System;
using System.Globalization;
using System.IO;
using AppEngine.Lib;
using Xunit;
using Config = AppEngine.Settings.ConfigurationManager;

public class CoreTests
{
    [Fact]
    public void TextHelpers()
    {
        Assert.Equal("Juan de la Cruz", Text.ProperCase("JUAN DE LA CRUZ"));
        Assert.Equal("Ana Maria", Text.FixUserName("  ANA    maria "));
        Assert.Equal(new DateTime(2020, 3, 15), "2020-03-15".ToDate());
        // An impossible day of February does not throw; ToDate returns DateTime.MinValue instead.
        Assert.Equal(DateTime.MinValue, "2020-02-31".ToDate());
        Assert.Equal(new DateTime(2020, 3, 15, 13, 45, 0), "2020-03-15 13:45:00".ToDateTime());
        // Entries that do not parse become 0 rather than being dropped, so the array keeps all
        // three positions.
        Assert.Equal(new[] { 1, 0, 3 }, "1,x,3".ToIntArray(','));
        Assert.Equal("CL 5 # 3 APTO 2", Text.FixHomeAddress("Calle 5 No. 3 apartamento 2"));
        Assert.Equal("Nuñez Ñandu", "Núñez Ñandú".RemoveTildes());
        Assert.Equal(" hola mundo ", Text.RemoveHTMLTags("<b>hola</b>&nbsp;mundo<br>"));
        // 1024 stays in bytes, while 1536 / 1024 = 1.5 is shown in KB with the current culture's
        // decimal separator, which is why the expected text is built with ToString.
        Assert.Equal("1024Bytes", Text.GetFileSize(1024));
        Assert.Equal((1.5).ToString() + "KB", Text.GetFileSize(1536));
        // Two hex digits make one byte, and lowercase digits are accepted.
        Assert.Equal(new byte[] { 0x0A, 0xFF }, "0aff".HexToByte());
    }

    [Fact]
    public void TypeToolsParse()
    {
        Exception seen = null;
        // On a failed parse the default, 7, comes back and the exception goes to the callback
        // instead of being thrown.
        Assert.Equal(7, "x".Parse(7, e => seen = e));
        Assert.NotNull(seen);
        Assert.Equal(12L, "12".Parse(0L));
        Assert.True("True".Parse(false));
        Assert.Equal(new[] { 1, 2 }, "1;2".ToIntArray(';'));
    }

    [Fact]
    public void DateTools()
    {
        var es = new CultureInfo("es-CO");
        // Index 1 holds the first month and index 0 the first day of the week, Sunday, both
        // capitalized for this culture.
        Assert.Equal("Enero", AppEngine.Date.Tools.MonthNames(false, es)[1]);
        Assert.Equal("Domingo", AppEngine.Date.Tools.DayNames(false, es)[0]);
        Assert.Equal(10, AppEngine.Date.Tools.GetAge(DateTime.UtcNow.AddYears(-10)));
        // A birthday one day later than exactly ten years ago is not yet reached, so the age is
        // still 9.
        Assert.Equal(9, AppEngine.Date.Tools.GetAge(DateTime.UtcNow.AddYears(-10).AddDays(1)));
        // The argument counts minutes after midnight: 30 gives 12:30am, 720 = 12 × 60 is noon
        // written 12:00pm, and 780 gives 01:00pm. Without the second argument, 485 = 8 × 60 + 5
        // gives 08:05 with no suffix.
        Assert.Equal("12:30am", AppEngine.Date.Tools.GetHourFormmatted(30, true));
        Assert.Equal("12:00pm", AppEngine.Date.Tools.GetHourFormmatted(720, true));
        Assert.Equal("01:00pm", AppEngine.Date.Tools.GetHourFormmatted(780, true));
        Assert.Equal("08:05", AppEngine.Date.Tools.GetHourFormmatted(485));
    }

    [Fact]
    public void ConfigurationValues()
    {
        Assert.Equal(42, Config.GetInt("TestNumber", 1));
        Assert.Equal(5, Config.GetInt("Missing", 5));
        Assert.True(Config.GetBool("TestBool"));
        Assert.Equal("def", Config.GetString("Missing", "def"));
        Assert.Equal(new[] { 1, 9, 7 }, Config.GetIntArray("TestArray"));
        // A setting whose value is not a list of integers gives null rather than an empty array.
        Assert.Null(Config.GetIntArray("IsDebug"));
        // The application's own connection string, not machine.config's
        Assert.Contains("127.0.0.1,14331", Config.GetStringConnection());
        // Index 1 gives an empty string instead of throwing.
        Assert.Equal("", Config.GetStringConnection(1));
    }

    class Cached { public int Id; }
    class NotRegistered { }

    [Fact]
    public void CacheManagerBuildsAndClears()
    {
        // A type with no registered builder throws a plain Exception, which Assert.Throws checks
        // as the exact type.
        Assert.Throws<Exception>(() => CacheManager.Get<NotRegistered>(1));
        int built = 0;
        // built counts factory calls. The second Get(3) is served from the cache (1), and Add
        // stores an object under key 4 without the factory. Clear drops only key 3, so the next
        // Get(3) builds again (2). ClearCache also drops key 4, so Get(4) then builds a fresh
        // object with Id 4.
        CacheManager.RegisterType(typeof(Cached), id => { built++; return new Cached { Id = id }; });
        Assert.Equal(3, CacheManager.Get<Cached>(3).Id);
        CacheManager.Get<Cached>(3);
        Assert.Equal(1, built);
        CacheManager.Add(new Cached { Id = 99 }, 4);
        Assert.Equal(99, CacheManager.Get<Cached>(4).Id);
        CacheManager.Clear<Cached>(3);
        CacheManager.Get<Cached>(3);
        Assert.Equal(2, built);
        CacheManager.ClearCache<Cached>();
        Assert.Equal(4, CacheManager.Get<Cached>(4).Id);
    }

    [Fact]
    public void LogWritesEntries()
    {
        string path = Path.Combine(Path.GetTempPath(), "coretest_" + Guid.NewGuid() + ".log");
        string previous = Log.LogPath;
        Log.LogPath = path;
        try
        {
            Log.RegisterEvent("evento simple", Log.RegisterEventType.Warning, "detalle uno");
            Log.RegisterEvent("con error", new InvalidOperationException("fallo"), Log.RegisterEventType.Error, new[] { "d" }, "SELECT 1");
            Log.GetLog("Componente", "mensaje").AddInfo("Clave", 5).WriteLog(false);
            // The settings are logged by name, without their values
            typeof(Config).TypeInitializer.Invoke(null, null);
            // The file is polled for up to 300 × 100 ms = 30 s instead of read once, so the test
            // also passes when the entry reaches the file after the call returns.
            for (int i = 0; i < 300 && !File.ReadAllText(path).Contains("Variable: CryptoKey"); i++) System.Threading.Thread.Sleep(100);
            string text = File.ReadAllText(path);
            Assert.Contains("Variable: CryptoKey", text);
            Assert.DoesNotContain("964e1feaba8b", text);
            Assert.Contains("[Warning]", text);
            Assert.Contains("    detalle uno", text);
            Assert.Contains("InvalidOperationException: fallo", text);
            Assert.Contains("SELECT 1", text);
            Assert.Contains("Componente: mensaje", text);
            Assert.Contains("Clave: 5", text);
        }
        finally { Log.LogPath = previous; File.Delete(path); }
    }

    [Fact]
    public void CryptoDigestsAndDecrypt()
    {
        // These are the standard lowercase hex MD5 and SHA-1 digests of abc.
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Crypto.GetMD5("abc"));
        Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", Crypto.GetSHA1("abc"));
        // Empty input gives empty output rather than a decryption error.
        Assert.Equal("", Crypto.Decrypt(""));
        // Made with the README's openssl command and the test App.config's key
        Assert.Equal("Clave Ñandú", Crypto.Decrypt("aHLVYFgFg7Mmol0JMp+3VQ=="));
    }
}
