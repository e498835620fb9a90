/*
 * Runs AppEngine's data layer against the database of the test configuration. It covers plain
 * statements and typed reads through SQLOperations, table structure, counts and filtered deletes
 * through TableInfo and QueryBuilder, and server information from EngineInfo. It also covers
 * stored procedures called by name or through anonymous objects, and the texts
 * DBConnectionException gives for reachable and unreachable servers. Each test drops and recreates
 * its own tables and procedures first, so a run does not depend on earlier data.
 */
using System;
using System.Data;
using System.Linq;
using AppEngine.AppException;
using AppEngine.Data;
using AppEngine.Data.Dao.dbengine;
using Xunit;

public class DataTests
{
    [Fact]
    public void SQLOperationsRunsStatements()
    {
        SQLOperations.ExeCommand("DROP TABLE IF EXISTS Smoke; CREATE TABLE Smoke([_ID] INT IDENTITY(1,1), [Name] NVARCHAR(40), [Amount] FLOAT, [Flag] BIT, [When] DATETIME);");
        // The result is the total of rows affected by both INSERTs in the batch, 1 + 1 = 2.
        Assert.Equal(2, SQLOperations.ExeCommand("INSERT INTO Smoke([Name],[Amount],[Flag],[When]) VALUES(N'uno', 1.5, 1, '2024-01-02 03:04:05'); INSERT INTO Smoke([Name],[Amount],[Flag],[When]) VALUES('dos', 2, 0, GETDATE());"));
        DataTable dt = SQLOperations.GetData("SELECT TOP 5 * FROM Smoke ORDER BY [_ID]");
        Assert.Equal(2, dt.Rows.Count);
        // Columns come back as CLR types: INT as int, FLOAT as double, BIT as bool and DATETIME as
        // DateTime, which is why the direct casts hold.
        Assert.Equal(1, (int)dt.Rows[0]["_ID"]);
        Assert.Equal("uno", (string)dt.Rows[0]["Name"]);
        Assert.Equal(1.5, (double)dt.Rows[0]["Amount"]);
        Assert.True((bool)dt.Rows[0]["Flag"]);
        Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), (DateTime)dt.Rows[0]["When"]);
        // GetUniqueValue returns the single value boxed, here the count as an int.
        Assert.Equal(2, (int)SQLOperations.GetUniqueValue("SELECT COUNT(0) FROM Smoke"));
        Assert.Equal(new[] { 1, 2 }, SQLOperations.GetIntArray("SELECT [_ID] FROM Smoke ORDER BY [_ID]"));
    }

    enum BulkFields { _ID, Code, Label }

    [Fact]
    public void TableInfoReadsStructureAndDeletesInBatches()
    {
        SQLOperations.ExeCommand("DROP TABLE IF EXISTS Bulk; CREATE TABLE Bulk([_ID] INT IDENTITY(1,1), [Code] INT, [Label] NVARCHAR(20));");
        // Generates 6000 rows. Code alternates with i % 2, and every Label is x'y, the doubled
        // quote being one apostrophe inside the SQL literal.
        SQLOperations.ExeCommand("WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 6000) INSERT INTO Bulk([Code],[Label]) SELECT i % 2, 'x''y' FROM n;");
        TableInfo info = new TableInfo("Bulk");
        Assert.Equal(6000, info._Count);
        Assert.Equal(new[] { "_ID", "Code", "Label" }, info._Fields);
        Assert.Equal(new[] { typeof(int), typeof(int), typeof(string) }, info._FieldTypes);
        Assert.Equal(new[] { "int", "int", "nvarchar" }, info._FieldDBTypes);
        // The length is the declared size of the NVARCHAR column, 20, and 0 for the int columns.
        Assert.Equal(new[] { 0, 0, 20 }, info._FieldLength);
        // The value x'y is passed unescaped, so the builder has to quote it. With _ID > 1, every
        // row but the first matches, so 6000 − 1 = 5999 rows are deleted and _Count then reads 1.
        Assert.Equal(5999, info.DeleteRows(info.Query().AND(BulkFields.Label, QueryBuilder.Operators.Equal, "x'y").AND(BulkFields._ID, QueryBuilder.Operators.Greater, 1)));
        Assert.Equal(1, info._Count);
        // An unknown table makes the constructor throw DBException rather than give an empty
        // structure.
        Assert.Throws<DBException>(() => new TableInfo("NoSuchTable"));
    }

    [Fact]
    public void EngineInfoAndReaders()
    {
        Assert.Contains("stand-in", EngineInfo.Version());
        Assert.True(EngineInfo.SPID() > 0);
        Assert.True(EngineInfo.MaxConnections() > 0);
        Assert.True(EngineInfo.TextSize() > 0);
        Assert.False(string.IsNullOrEmpty(EngineInfo.ServerName()));
        Assert.False(string.IsNullOrEmpty(EngineInfo.ServiceName()));
        // A NULL row becomes a null element, so the array keeps both positions.
        Assert.Equal(new[] { "a", null }, AppEngine.DAOEngine.DBConnection.GetArray<string>("SELECT 'a' UNION ALL SELECT NULL"));
        using (var reader = SQLOperations.GetReader("SELECT 7 AS Seven"))
        {
            // A query while the reader is open leaves the reader alone
            Assert.Equal(1, (int)SQLOperations.GetUniqueValue("SELECT 1"));
            Assert.True(reader.Read());
            Assert.Equal(7, reader.GetInt32(0));
        }
    }

    [Fact]
    public void StoredProceduresRun()
    {
        SQLOperations.ExeCommand("DROP TABLE IF EXISTS ProcNote; CREATE TABLE ProcNote([_ID] INT IDENTITY(1,1), [Code] INT, [Label] NVARCHAR(20), [Amount] DECIMAL(10,2), [When] DATETIME);");
        SQLOperations.ExeCommand("INSERT INTO ProcNote([Code],[Label]) VALUES(1, 'a'), (2, 'b'), (1, 'c');");
        foreach (string name in new[] { "ProcNoteByCode", "ProcNoteSet", "ProcNoteCount" })
            SQLOperations.ExeCommand("DROP PROCEDURE IF EXISTS " + name);
        // The procedure is created in the dbo schema but called below by its bare name.
        SQLOperations.ExeCommand("CREATE PROCEDURE dbo.ProcNoteByCode @Code INT AS SELECT [_ID], [Label] FROM ProcNote WHERE [Code] = @Code ORDER BY [_ID]");
        SQLOperations.ExeCommand("CREATE PROCEDURE ProcNoteSet @Id INT, @Label VARCHAR(20), @Amount DECIMAL(10,2), @When DATETIME AS UPDATE ProcNote SET [Label] = @Label, [Amount] = @Amount, [When] = @When WHERE [_ID] = @Id");
        SQLOperations.ExeCommand("CREATE PROCEDURE ProcNoteCount @Code INT AS SELECT COUNT(0) FROM ProcNote WHERE [Code] = @Code");

        DataTable byCode = new StoreProcedureCall("ProcNoteByCode").AddParam("Code", 1).GetData();
        Assert.Equal(new[] { "a", "c" }, byCode.Rows.Cast<DataRow>().Select(r => (string)r["Label"]));
        // The parameter name works with or without the @ prefix. Code 1 matches the rows with _ID
        // 1 and 3, read from column 0.
        Assert.Equal(new[] { 1, 3 }, new StoreProcedureCall("ProcNoteByCode").AddParam("@Code", 1).GetColumnAsIntArray(0));

        new StoreProcedureCall("ProcNoteSet").AddParam("Id", 2).AddParam("Label", "nuevo").AddParam("Amount", 12.5m).AddParam("When", new DateTime(2024, 5, 6, 7, 8, 9)).Execute();
        // The property names of the anonymous object become the procedure's parameter names.
        SQLOperations.SP_Execute("ProcNoteSet", new { Id = 3, Label = "otro", Amount = 1m, When = new DateTime(2025, 1, 1) });
        DataTable changed = SQLOperations.GetData("SELECT [Label], [Amount], [When] FROM ProcNote WHERE [_ID] IN (2, 3) ORDER BY [_ID]");
        Assert.Equal("nuevo", changed.Rows[0]["Label"]);
        // The amount is converted so the comparison with 12.5 does not depend on the CLR type it
        // is read as.
        Assert.Equal(12.5, Convert.ToDouble(changed.Rows[0]["Amount"]));
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), changed.Rows[0]["When"]);
        Assert.Equal("otro", changed.Rows[1]["Label"]);

        Assert.Equal(2, new StoreProcedureCall("ProcNoteCount").AddParam("Code", 1).GetUniqueInt());
        // Exception.ToString includes inner exceptions, so the text is found wherever it sits in
        // the chain.
        Exception missing = Assert.ThrowsAny<Exception>(() => SQLOperations.SP_GetData("sp_missing", new { Id = 1 }));
        Assert.Contains("Could not find stored procedure", missing.ToString());
    }

    [Fact]
    public void ConnectionFailuresAreReported()
    {
        // Test probes the server of the given connection string. Port 1 is expected to refuse, and
        // Connect Timeout=2 keeps that failed attempt short.
        string reachable = new DBConnectionException("x", null, "Data Source=127.0.0.1,14331;Connect Timeout=2").Test;
        string unreachable = new DBConnectionException("x", null, "Data Source=127.0.0.1,1;Connect Timeout=2").Test;
        Assert.StartsWith("Comunicación correcta", reachable);
        Assert.StartsWith("Sin comunicación", unreachable);
        // A text that is not a valid connection string makes SC start with INVALID: instead of
        // throwing.
        Assert.StartsWith("INVALID: ", new DBConnectionException("x", null, "not a = connection;string").SC);
        using (var wrong = new System.Data.SqlClient.SqlConnection("Data Source=127.0.0.1,14331;User ID=sa;Password=wrong;"))
            Assert.Equal(18456, Assert.Throws<System.Data.SqlClient.SqlException>(() => wrong.Open()).Number);
    }
}
