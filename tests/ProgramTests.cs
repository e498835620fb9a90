/*
 * Runs the ConsultaFasecolda program's Main in-process with command-line switches and checks its
 * output and effects. It covers the help text, a query grid printed from the Oracle database, and
 * loads of stored guides pushed to table FASECOLDA_GUIA. Guides and their models are written with
 * the Galterex classes under a new row group, and the program is run on that group. The results
 * are read back through DBOracle and the guides' _ProcState.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using AppEngine.Data;
using ConsultaFasecolda;
using Galterex.Process.Data;
using Xunit;

public class ProgramTests
{
    const string Module = "FasecoldaScheduler";

    /// <summary>Runs the program's Main with the given switches and returns what it printed.</summary>
    public static string RunMain(params string[] args)
    {
        TextWriter previous = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        // EntryPoint is the assembly's Main. Its one string[] parameter must be wrapped in an
        // object array, and Console.Out is restored in finally even when Main throws.
        try { typeof(FasecoldaInfo).Assembly.EntryPoint.Invoke(null, new object[] { args }); }
        finally { Console.SetOut(previous); }
        return output.ToString();
    }

    /// <summary>
    /// Connects through DBOracle to the ORCL SID on the local host, port 1521.
    /// </summary>
    public static DataTable Oracle(string query) =>
        new DBOracle(DBOracle.BuildConnectionString("127.0.0.1", "ORCL", "osiris", "Osiris#2026", 1521)).Data(query);

    /// <summary>Stores guides with codes from..from+count-1 under a new row group; each gets the given models.</summary>
    public static string StoreGuides(int from, int count, bool um, params (int year, string estado, double valor)[] models)
    {
        string group = Guid.NewGuid().ToString();
        // For example, from 20 and count 10 give codes C20 to C29, each with every model given.
        for (int i = from; i < from + count; i++)
        {
            var guia = new TFasecoldaCambiosGuia { _RowGroup = group, _DCreated = DateTime.UtcNow, _Field_codigo = "C" + i, _Field_marca = "MAZDA", _Field_um = um };
            guia.Save();
            foreach (var m in models)
                new TFasecoldaCambiosGuiaModelo { _ID_FasecoldaCambiosGuia = guia._ID, _RowGroup = group, _DCreated = DateTime.UtcNow, _Model = m.year, _estado = m.estado, _valor = m.valor }.Save();
        }
        return group;
    }

    /// <summary>
    /// This only updates a row that already exists for the module; a setting with no row is left
    /// unset.
    /// </summary>
    public static void SetSetting(string name, string value) => AppEngine.Data.Dao.dbengine.SQLOperations.ExeCommand(
        "UPDATE AppConfiguration SET _Value = N'" + value + "' WHERE _Module = N'" + Module + "' AND _Name = N'" + name + "'");

    [Fact]
    public void HelpAndOracleQuery()
    {
        // Both -? and /? print the help.
        Assert.Contains("-pn  Procesar cargue existente sin limpiar datos previos", RunMain("-?"));
        Assert.Contains("-pn  Procesar cargue existente sin limpiar datos previos", RunMain("/?"));
        Oracle("DROP TABLE IF EXISTS T_PROBE");
        Oracle("CREATE TABLE T_PROBE(A VARCHAR2(5))");
        Oracle("INSERT INTO T_PROBE VALUES('uno')");
        string grid = RunMain("-t", "select A from T_PROBE");
        // Cells are padded to 16 characters and closed by a bar: A followed by 15 spaces.
        Assert.Contains("A               |", grid);
        Assert.Contains("uno             |", grid);
        // With -tp an Oracle error is printed, not thrown.
        Assert.Contains("ORA-00942", RunMain("-tp", "select * from T_MISSING"));
    }

    [Fact]
    public void StoredLoadsArePushedToOracle()
    {
        int year = Configurations.getLocalDate(DateTime.UtcNow).Year;
        string first = StoreGuides(0, 25, false, (year, "USADO", 100));
        RunMain("-pc", first);
        // C0 to C24 are pushed with -pc and marked f_parcial NO, and each guide then has
        // _ProcState 2.
        Assert.Equal(25, Convert.ToInt32(Oracle("SELECT COUNT(*) FROM FASECOLDA_GUIA WHERE f_parcial = 'NO'").Rows[0][0]));
        Assert.All(TFasecoldaCambiosGuia.GetList(first), g => Assert.Equal(2, g._ProcState));

        string second = StoreGuides(20, 10, false, (year, "USADO", 200));
        // C20 to C29 are pushed with -pn. C20 to C24 are updated and C25 to C29 added, so 25 + 5 =
        // 30 rows. C22's year column now holds 200, and C29 is marked SI.
        RunMain("-pn", second);
        Assert.Equal(30, Convert.ToInt32(Oracle("SELECT COUNT(*) FROM FASECOLDA_GUIA").Rows[0][0]));
        Assert.Equal("200", Oracle("SELECT f_" + year + " FROM FASECOLDA_GUIA WHERE f_codigo = 'C22'").Rows[0][0]);
        Assert.Equal("SI", Oracle("SELECT f_parcial FROM FASECOLDA_GUIA WHERE f_codigo = 'C29'").Rows[0][0]);

        SetSetting("fasecolda_sched_clear_with_droptable", "False");
        try
        {
            // With the setting False, -pc still ends with only the 25 guides of first in the
            // table.
            RunMain("-pc", first);
            Assert.Equal(25, Convert.ToInt32(Oracle("SELECT COUNT(*) FROM FASECOLDA_GUIA").Rows[0][0]));
        }
        finally { SetSetting("fasecolda_sched_clear_with_droptable", "True"); }

        Oracle("DROP TABLE FASECOLDA_GUIA");
        string failing = StoreGuides(40, 3, false);
        // With the table dropped the push fails, and each guide of this group is left with
        // _ProcState 3.
        RunMain("-pn", failing);
        Assert.All(TFasecoldaCambiosGuia.GetList(failing), g => Assert.Equal(3, g._ProcState));
    }


    [Fact]
    public void YearColumnsFollowUsadoNuevoAndUm()
    {
        int y = Configurations.getLocalDate(DateTime.UtcNow).Year;
        var models = new[] { (y - 2, "NUEVO", 1d), (y - 1, "USADO", 2d), (y, "NUEVO", 3d), (y, "USADO", 4d), (y + 1, "NUEVO", 5d), (y + 1, "USADO", 6d) };
        string plain = StoreGuides(100, 1, false, models);
        string um = StoreGuides(200, 1, true, models.Take(5).ToArray());
        string onlyNew = StoreGuides(300, 1, false, (y, "NUEVO", 7d), (y + 1, "NUEVO", 8d));
        RunMain("-pc", plain);
        RunMain("-pn", um);
        RunMain("-pn", onlyNew);
        DataRow Row(string code) => Oracle("SELECT * FROM FASECOLDA_GUIA WHERE f_codigo = '" + code + "'").Rows[0];
        DataRow p = Row("C100"), u = Row("C200"), n = Row("C300");
        // Where both exist, column f_<year> takes the USADO value (4 and 6). Without um, year y −
        // 2, which has only NUEVO, stays NULL, while the um guide keeps its NUEVO values 1 and 5.
        // The NUEVO-only guide gets 7 for y and 0 for y + 1.
        Assert.Equal(DBNull.Value, p["f_" + (y - 2)]);
        Assert.Equal("2", p["f_" + (y - 1)]);
        Assert.Equal("4", p["f_" + y]);
        Assert.Equal("6", p["f_" + (y + 1)]);
        Assert.Equal("1", u["f_" + (y - 2)]);
        Assert.Equal("5", u["f_" + (y + 1)]);
        Assert.Equal("7", n["f_" + y]);
        Assert.Equal("0", n["f_" + (y + 1)]);
        Assert.Equal("1", u["f_um"]);
    }
}
