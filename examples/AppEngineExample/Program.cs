/*
 * Runs a short demonstration against the database of App.config. It first prints the server
 * version; if the connection fails it prints the exception's message and Test text and stops. It
 * then rebuilds a small ExampleNote table, reads its row count and fields through TableInfo, and
 * filters it with a query builder. It creates and calls a stored procedure, and ends with three
 * helpers that work on plain values.
 */
using System;
using System.Data;
using AppEngine.Data;
using AppEngine.Data.Dao.dbengine;
using AppEngine.Lib;

// AppEngine example: a few data calls against the SQL Server of App.config and a few helpers.
class Program
{
    enum NoteFields { _ID, Text }

    static void Main()
    {
        try { Console.WriteLine("Servidor: " + EngineInfo.Version()); }
        catch (AppEngine.AppException.DBConnectionException e) { Console.WriteLine(e.Message + ". " + e.Test); return; }
        // Dropping the table first lets the example run again on the same database, and the
        // identity column numbers the two new rows 1 and 2.
        SQLOperations.ExeCommand("DROP TABLE IF EXISTS ExampleNote; CREATE TABLE ExampleNote([_ID] INT IDENTITY(1,1), [Text] NVARCHAR(100));");
        SQLOperations.ExeCommand("INSERT INTO ExampleNote([Text]) VALUES(N'" + Text.ProperCase("JUAN DE LA CRUZ") + "'), (N'calle 5 # 3');");
        TableInfo notes = new TableInfo("ExampleNote");
        Console.WriteLine("Filas: " + notes._Count + ", campos: " + string.Join(", ", notes._Fields));
        // The Like filter matches only the first inserted row, so Rows[0] exists and holds its
        // proper-cased text.
        DataTable found = notes.Query().AND(NoteFields.Text, QueryBuilder.Operators.Like, "%Cruz%").GetDataTable();
        Console.WriteLine("Encontrada: " + found.Rows[0]["Text"]);
        SQLOperations.ExeCommand("DROP PROCEDURE IF EXISTS ExampleNoteFind");
        SQLOperations.ExeCommand("CREATE PROCEDURE ExampleNoteFind @Text NVARCHAR(100) AS SELECT [_ID], [Text] FROM ExampleNote WHERE [Text] LIKE @Text");
        foreach (DataRow r in new StoreProcedureCall("ExampleNoteFind").AddParam("Text", "%calle%").GetData().Rows)
            Console.WriteLine("Procedimiento (%calle%): " + r["_ID"] + " " + r["Text"]);
        Console.WriteLine("Dirección: " + Text.FixHomeAddress("Carrera 7 No. 12 apartamento 3"));
        Console.WriteLine("MD5(abc): " + Crypto.GetMD5("abc"));
        Console.WriteLine("Mediodía: " + AppEngine.Date.Tools.GetHourFormmatted(720, true));
    }
}
