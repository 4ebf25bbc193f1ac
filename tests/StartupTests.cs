using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Text;
using Xunit;

namespace db.Tests
{
    public class StartupTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        private string DbPath => Path.Combine(folder, "t.db");

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private object Invoke(object sql, string p = "secret")
        {
            var input = new Dictionary<string, object> { ["dbPath"] = DbPath, ["p"] = p, ["sql"] = sql };
            return new Startup().Invoke(input);
        }

        [Fact]
        public void QueryGivesRowsWithBlobAsBase64DateTimeAsTextAndNullAsItIs()
        {
            Invoke(new List<string>
            {
                "create table b(id integer, data blob, d datetime)",
                "insert into b values (1, x'0102', '2020-01-02 03:04:05')",
                "insert into b values (2, null, null)"
            });

            var rows = (List<object>)Invoke("SELECT * from b order by id");

            Assert.Equal(2, rows.Count);
            var first = (Dictionary<string, object>)rows[0];
            Assert.Equal(1L, first["id"]);
            // The blob bytes 0x01 0x02 are expected back as base64, giving "AQI=".
            Assert.Equal("AQI=", first["data"]);
            // The datetime is expected as text from DateTime.ToString, so the expected value uses
            // the same current culture.
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5).ToString(), first["d"]);
            var second = (Dictionary<string, object>)rows[1];
            Assert.Equal(DBNull.Value, second["data"]);
            Assert.Equal(DBNull.Value, second["d"]);

            // Leading whitespace and mixed case must still count as a query.
            Assert.Equal(2, ((List<object>)Invoke(" \tselect\nid from b")).Count);
            var withRow = (Dictionary<string, object>)Assert.Single((List<object>)Invoke("with x as (select 2 as id) select b.id from b join x using (id)"));
            Assert.Equal(2L, withRow["id"]);
        }

        [Fact]
        public void StatementGivesCountOfRowsChanged()
        {
            Assert.Equal(0, Invoke("create table t(a integer, b text)"));
            Assert.Equal(2, Invoke("insert into t values (1, 'x'), (2, 'y')"));
            // A WITH clause before DELETE still counts as a statement and gives a change count.
            Assert.Equal(1, Invoke("with x as (select 2 as a) delete from t where a in (select a from x)"));
        }

        [Fact]
        public void BatchRunsAsOneTransaction()
        {
            Assert.Equal(true, Invoke(new List<string> { "create table t(a integer)", "insert into t values (1)" }));

            // The second insert fails, so the first must be rolled back too.
            Assert.Throws<SQLiteException>(() => Invoke(new List<string> { "insert into t values (2)", "insert into missing values (3)" }));

            // Only the row from the first batch may remain.
            var row = (Dictionary<string, object>)Assert.Single((List<object>)Invoke("select a from t"));
            Assert.Equal(1L, row["a"]);
        }

        [Fact]
        public void OtherKindOfSqlGivesFalse()
        {
            // A string array is not a List<string>, so it is expected to give false, not run as a
            // batch.
            Assert.Equal(false, Invoke(new[] { "create table t(a integer)" }));
        }

        [Fact]
        public void FileIsEncryptedAndAnotherPCannotReadIt()
        {
            Invoke("create table t(a integer)");

            // An unencrypted SQLite file starts with the 15 ASCII bytes "SQLite format 3", so any
            // other header shows encryption.
            var header = Encoding.ASCII.GetString(File.ReadAllBytes(DbPath), 0, 15);
            Assert.NotEqual("SQLite format 3", header);
            var error = Assert.Throws<SQLiteException>(() => Invoke("select * from t", "other"));
            Assert.Contains("file is not a database", error.Message);
        }
    }
}
