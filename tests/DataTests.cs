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
        Assert.Equal(2, SQLOperations.ExeCommand("INSERT INTO Smoke([Name],[Amount],[Flag],[When]) VALUES(N'uno', 1.5, 1, '2024-01-02 03:04:05'); INSERT INTO Smoke([Name],[Amount],[Flag],[When]) VALUES('dos', 2, 0, GETDATE());"));
        DataTable dt = SQLOperations.GetData("SELECT TOP 5 * FROM Smoke ORDER BY [_ID]");
        Assert.Equal(2, dt.Rows.Count);
        Assert.Equal(1, (int)dt.Rows[0]["_ID"]);
        Assert.Equal("uno", (string)dt.Rows[0]["Name"]);
        Assert.Equal(1.5, (double)dt.Rows[0]["Amount"]);
        Assert.True((bool)dt.Rows[0]["Flag"]);
        Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), (DateTime)dt.Rows[0]["When"]);
        Assert.Equal(2, (int)SQLOperations.GetUniqueValue("SELECT COUNT(0) FROM Smoke"));
        Assert.Equal(new[] { 1, 2 }, SQLOperations.GetIntArray("SELECT [_ID] FROM Smoke ORDER BY [_ID]"));
    }
}
