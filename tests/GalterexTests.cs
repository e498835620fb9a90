/*
 * Exercises the Galterex.Process.Data classes against the database: key users and their lookup,
 * tokens and the rules that expire them, users linked to modules, schedules with their last
 * execution, per-module settings, and bulk saves with the SQL text LogFileQuery writes. Names and
 * row groups include a new Guid so a run's rows never clash with rows already stored. Several
 * checks edit an object in memory without saving it, to show which values a method reads from the
 * object it is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AppEngine.Data;
using AppEngine.Data.Dao.dbengine;
using Galterex.Process.Data;
using Galterex.Process.Data.Dao;
using Xunit;

public class GalterexTests
{
    [Fact]
    public void KeysFindTheirUser()
    {
        string name = "key-" + Guid.NewGuid();
        string key = TTokenizerUser.GenerateKey(name);
        // A key is five groups of four lowercase hex digits joined by hyphens.
        Assert.Matches("^[0-9a-f]{4}(-[0-9a-f]{4}){4}$", key);
        TTokenizerUser user = TTokenizerUser.Create(name, key);
        user.Save();
        Assert.Equal(user._ID, TTokenizerUser.ReadKey(name, key)._ID);
        // A wrong key, and later a disabled user, give an object with _ID 0 rather than null.
        Assert.Equal(0, TTokenizerUser.ReadKey(name, key + "x")._ID);
        user._IsEnabled = false;
        user.Save();
        Assert.Equal(0, TTokenizerUser.ReadKey(name, key)._ID);
        // GetAll still lists the disabled user.
        Assert.Contains(TTokenizerUser.GetAll(), u => u._ID == user._ID);
    }

    static TTokenizerToken NewToken(out TTokenizerUser user)
    {
        user = TTokenizerUser.Create("tok-" + Guid.NewGuid(), "k");
        user.Save();
        // 40 is the requested token length, as the next test checks.
        TTokenizerToken token = TTokenizerToken.CreateToken(user, 40);
        token.Save();
        return token;
    }

    [Fact]
    public void TokensExpireByUseLifeAndHash()
    {
        TTokenizerToken token = NewToken(out TTokenizerUser user);
        Assert.Equal(40, token._Token.Length);
        // Checking by text loads the stored token and raises _UseCount to 1. The object overload
        // with false checks without counting, so the count stays 1.
        Assert.True(TTokenizerToken.IsTokenValid(token._Token, 10, 60));
        Assert.Equal(1, new TTokenizerToken(token._ID)._UseCount);
        Assert.True(TTokenizerToken.IsTokenValid(new TTokenizerToken(token._ID), 10, 60, false));
        Assert.Equal(1, new TTokenizerToken(token._ID)._UseCount);
        Assert.Equal(user._ID, TTokenizerToken.GetByToken(token._Token)._ID);
        Assert.False(TTokenizerToken.IsTokenValid("unknown", 10, 60));

        TTokenizerToken idle = NewToken(out user);
        // A last use 11 minutes ago exceeds the 10-minute idle limit, the first number. The
        // failure is stored as _IsExpired, so a later check by text fails even with limits of 60
        // and 600.
        idle._LastUse = DateTime.UtcNow.AddMinutes(-11);
        Assert.False(TTokenizerToken.IsTokenValid(idle, 10, 60));
        Assert.True(new TTokenizerToken(idle._ID)._IsExpired);
        Assert.False(TTokenizerToken.IsTokenValid(idle._Token, 60, 600));

        TTokenizerToken old = NewToken(out user);
        // A creation 61 minutes ago exceeds the 60-minute lifetime, the second number. The date is
        // changed only in memory, so the check reads the object passed in.
        old._DCreated = DateTime.UtcNow.AddMinutes(-61);
        Assert.False(TTokenizerToken.IsTokenValid(old, 10, 60));

        TTokenizerToken tampered = NewToken(out user);
        // Changing only the owner id of the in-memory token fails the check and still marks the
        // stored token expired.
        tampered._ID_TokenizerUser++;
        Assert.False(TTokenizerToken.IsTokenValid(tampered, 10, 60));
        Assert.True(new TTokenizerToken(tampered._ID)._IsExpired);

        // A user that was never saved gets a token object whose _Token is null.
        Assert.Null(TTokenizerToken.CreateToken(new TTokenizerUser(), 10)._Token);
        TTokenizerToken[] all = TTokenizerToken.GetAll();
        // GetAll returns tokens with the most recent _LastUse first.
        Assert.Equal(all.OrderByDescending(t => t._LastUse).Select(t => t._ID), all.Select(t => t._ID));
    }

    [Fact]
    public void ModulesOfAUser()
    {
        TAppUser user = new TAppUser { _Name = "u", _IsEnabled = true };
        user.Save();
        // mine is not available and other is. ListModules(user) still gives mine because it is
        // assigned, ListModules() gives only available modules, and ListAll gives both.
        TModule mine = new TModule { _Name = "mine", _Available = false };
        TModule other = new TModule { _Name = "other", _Available = true };
        mine.Save();
        other.Save();
        new TableUserModule { _ID_User = user._ID, _ID_Module = mine._ID }.Save();
        Assert.Equal(new[] { mine._ID }, TModule.ListModules(user).Select(m => m._ID));
        Assert.Contains(TModule.ListModules(), m => m._ID == other._ID);
        Assert.DoesNotContain(TModule.ListModules(), m => m._ID == mine._ID);
        Assert.Contains(TModule.ListAll(), m => m._ID == mine._ID);
        // GetUserIDs lists the users linked to the given module.
        Assert.Equal(new[] { user._ID }, TUserModule.GetUserIDs(mine._ID));
        // The flag is cleared only in memory, and that alone empties the list, so ListModules
        // reads _IsEnabled from the user object.
        user._IsEnabled = false;
        Assert.Empty(TModule.ListModules(user));
        TUserModule.RemoveUser(mine._ID, user._ID);
        Assert.Empty(TUserModule.GetUserIDs(mine._ID));
    }

    [Fact]
    public void SchedulesAndSettings()
    {
        // hidden sets _Avaliable but leaves _IsEnabled at its default, and GetList leaves it out.
        // It keeps schedule, whose _Avaliable is false.
        TFasecoldaSchedule schedule = new TFasecoldaSchedule { _Description = "s", _ParameterInfo = "TODAY", _IsEnabled = true, _Avaliable = false, _StartDate = DateTime.Today, _EndDate = DateTime.Today, _Date = DateTime.Now };
        schedule.Save();
        new TFasecoldaSchedule { _Description = "hidden", _Avaliable = true, _StartDate = DateTime.Today, _EndDate = DateTime.Today, _Date = DateTime.Now }.Save();
        TFasecoldaSchedule[] list = TFasecoldaSchedule.GetList();
        Assert.Contains(list, s => s._ID == schedule._ID && s._ParameterInfo == "TODAY");
        Assert.DoesNotContain(list, s => s._Description == "hidden");
        // A schedule that has never run reports DateTime.MinValue.
        Assert.Equal(DateTime.MinValue, new TFasecoldaSchedule(schedule._ID).LastExecution());
        // Linking a last-execution row to an unsaved schedule throws DBException.
        Assert.Throws<AppEngine.AppException.DBException>(() => TFasecoldaScheduleLastExecution.CreateLinked(new TFasecoldaSchedule()));
        TFasecoldaSchedule fresh = new TFasecoldaSchedule(schedule._ID);
        fresh.UpdateLastExecutionNow();
        DateTime stored = new TFasecoldaScheduleLastExecution(fresh)._LastExecution;
        // The stored time follows the local DateTime.Now, within five seconds.
        Assert.True((DateTime.Now - stored).TotalSeconds < 5);
        Assert.Equal(stored, new TFasecoldaSchedule(schedule._ID).LastExecution());

        string module = "M" + Guid.NewGuid();
        Assert.Equal("def", TAppConfiguration.GetConfiguration(module, "missing", "def"));
        Assert.Equal(7, TAppConfiguration.GetConfiguration(module, "missing", 7));
        // 123456789012 exceeds int.MaxValue (2147483647). Reading it as long returns it, while
        // reading it as int falls back to the default 5.
        TAppConfiguration.SetConfiguration(module, "number", 123456789012L);
        Assert.Equal(123456789012L, TAppConfiguration.GetConfiguration(module, "number", 0L));
        Assert.Equal(5, TAppConfiguration.GetConfiguration(module, "number", 5));
        // Setting the same name again replaces the value, and Assert.Single confirms that the
        // module still has one row, not two.
        TAppConfiguration.SetConfiguration(module, "number", 42);
        Assert.Equal(42, TAppConfiguration.GetConfiguration(module, "number", 0));
        Assert.Single(TAppConfiguration.TableInformation.Query().AND(TableAppConfiguration.Fields._Module, QueryBuilder.Operators.Equal, module).GetIntArray());
        new TAppConfiguration { _Module = module, _Name = "flag", _Value = "True" }.Save();
        new TAppConfiguration { _Module = module, _Name = "secret", _Value = "B2ybVnTpkszRdJRSIXe8yg==" }.Save();
        Assert.True(TAppConfiguration.GetConfiguration(module, "flag", false));
        // GetSecureConfiguration decrypts the stored text before returning it.
        Assert.Equal("valor secreto", TAppConfiguration.GetSecureConfiguration(module, "secret"));
    }

    [Fact]
    public void MassiveSavesAndLogQueries()
    {
        string group = Guid.NewGuid().ToString();
        // Builds 35 rows coded C'0 to C'34, with _Field_um true for even i. The apostrophe tests
        // SQL quoting in the bulk insert.
        TFasecoldaCambiosGuia[] rows = Enumerable.Range(0, 35).Select(i => new TFasecoldaCambiosGuia { _RowGroup = group, _DCreated = DateTime.UtcNow, _Field_codigo = "C'" + i, _Field_um = i % 2 == 0 }).ToArray();
        Assert.Equal(35, TableBase.SaveNew_Massive(rows));
        // GetList returns the group in insertion order, so the codes match one to one and saved[2]
        // (i = 2) has _Field_um true.
        TFasecoldaCambiosGuia[] saved = TFasecoldaCambiosGuia.GetList(group);
        Assert.Equal(rows.Select(r => r._Field_codigo), saved.Select(r => r._Field_codigo));
        Assert.True(saved[2]._Field_um);
        foreach (var r in saved) r._ProcState = 2;
        Assert.Equal(35, TableBase.Update_Massive(saved));
        Assert.All(TFasecoldaCambiosGuia.GetList(group), r => Assert.Equal(2, r._ProcState));

        LogFileQuery log = TFasecoldaCambiosGuia.TableInformation.ToLogFile;
        // Columns are qualified by table name, and the list starts at _RowGroup rather than at the
        // _ID field passed as the key.
        Assert.StartsWith("INSERT INTO FasecoldaCambiosGuia(FasecoldaCambiosGuia._RowGroup,", log.GetInsertQuery(saved[0], TableFasecoldaCambiosGuia.Fields._ID));
        // The apostrophe of C'0 is doubled inside the literal.
        Assert.Contains("'C''0'", log.GetInsertQuery(saved[0], TableFasecoldaCambiosGuia.Fields._ID));
        // The update filters on the key field and ends with a semicolon.
        Assert.EndsWith("WHERE FasecoldaCambiosGuia._ID = " + saved[0]._ID + ";", log.GetUpdateQuery(saved[0], TableFasecoldaCambiosGuia.Fields._ID));
        // The update query runs, with every field named and its date in the SQL format whatever the culture
        saved[0]._Field_codigo = "C'x";
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("es-CO");
        string update;
        try { update = log.GetUpdateQuery(saved[0], TableFasecoldaCambiosGuia.Fields._ID); }
        finally { CultureInfo.CurrentCulture = culture; }
        Assert.Contains("._DCreated = '" + saved[0]._DCreated.ToString("yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture) + "'", update);
        SQLOperations.ExeCommand(update);
        Assert.Equal("C'x", new TableFasecoldaCambiosGuia(saved[0]._ID)._Field_codigo);
        // Equality and hash code follow _ID alone. An object carrying only the same _ID equals
        // saved[0], and the HashSet keeps just one of the two.
        Assert.Equal(saved[0], new TFasecoldaCambiosGuia { _ID = saved[0]._ID });
        Assert.Single(new HashSet<TFasecoldaCambiosGuia> { saved[0], new TFasecoldaCambiosGuia { _ID = saved[0]._ID } });
        Assert.NotEqual(saved[0], saved[1]);
    }
}
