/*
 * Runs SQLServer from DataAccess.dbHelper against a live SQL Server holding the mail table and its
 * stored procedures. Each test makes its own SQLServer and tags the rows it writes with a fresh
 * GUID in the size column, so Count and the selects pick out just those rows and not others from
 * earlier runs. The tests cover stored-procedure calls built with Param, text SQL returning a
 * reader, table, list, hashtable or single value, transactions, last_autoid, and the errors a bad
 * statement raises.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using DataAccess.dbHelper;
using Xunit;

namespace Tests
{
	public class DbHelperTests
	{
		// The SQL Server stand-in that the README's test command starts, with dprt01 loaded.
		public const string ConnectionString = "Server=127.0.0.1,14330;User ID=sa;Password=Secret#1;Database=dprt01";

		/// <summary>
		/// 32 hex digits without dashes, new on each call, used as the row tag in size.
		/// </summary>
		private static string NewSize()
		{
			return Guid.NewGuid().ToString("N");
		}

		private static int Count(SQLServer sql, string size)
		{
			// The tag is passed as a parameter value; only rows carrying the calling test's tag
			// are counted.
			return Convert.ToInt32(sql.SqlOne("SELECT COUNT(*) FROM mail WHERE size = @size", new SqlParameter("@size", size)));
		}

		[Fact]
		public void StoredProceduresTakeParamsThatCutLongTextAndSendEmptyTextAsNull()
		{
			SQLServer sql = new SQLServer(ConnectionString);
			string size = NewSize();
			// A fresh tag has no row yet, so mail_exists must give 0 before the insert.
			Assert.Equal(0, sql.ExecInt("mail_exists", sql.Param("size", SqlDbType.VarChar, 50, size)));

			// Each argument pins a rule of Param: an empty From and a null To both reach the table
			// as NULL, Subject with size 5 stores 'abcdefg' as 'abcde', and the Image parameter
			// carries its bytes unchanged.
			int id = sql.ExecInt("mail_add",
				sql.Param("From", SqlDbType.NVarChar, 255, ""),
				sql.Param("To", SqlDbType.NVarChar, 255, null),
				sql.Param("Subject", SqlDbType.NVarChar, 5, "abcdefg"),
				sql.Param("Source", SqlDbType.Image, 3, new byte[] { 1, 2, 3 }),
				sql.Param("MessageID", SqlDbType.NVarChar, 255, ""),
				sql.Param("size", SqlDbType.VarChar, 50, size));

			Assert.True(id > 0);
			// ExecStr, and GetFirstFromDS over Exec, must agree on the same first value, here 1.
			Assert.Equal("1", sql.ExecStr("mail_exists", sql.Param("size", SqlDbType.VarChar, 50, size)));
			Assert.Equal(1, Convert.ToInt32(sql.GetFirstFromDS(sql.Exec("mail_exists", sql.Param("size", SqlDbType.VarChar, 50, size)))));
			// Opened here before the text-SQL calls; the stored-procedure calls above ran without
			// it.
			sql.Connection.Open();
			DataRow row = sql.SqlAsDataTable("SELECT [From], [To], Subject, Source FROM mail WHERE id = @id", new SqlParameter("@id", id)).Rows[0];
			Assert.Equal(DBNull.Value, row["From"]);
			Assert.Equal(DBNull.Value, row["To"]);
			Assert.Equal("abcde", row["Subject"]);
			Assert.Equal(new byte[] { 1, 2, 3 }, row["Source"]);
			// The procedure name carries the fresh tag so repeated runs do not collide; its select
			// returns no rows, and ExecStr then gives null instead of throwing.
			sql.SqlVoid("CREATE PROCEDURE no_rows_" + size + " AS SELECT id FROM mail WHERE id < 0");
			Assert.Null(sql.ExecStr("no_rows_" + size));
		}

		[Fact]
		public void TextSqlGivesEachShapeOfResult()
		{
			SQLServer sql = new SQLServer(ConnectionString);
			string size = NewSize();
			sql.Connection.Open();
			// One row goes through a parameter and one through literal text, so both paths must
			// keep the Cyrillic subject.
			sql.SqlVoid("INSERT INTO mail (Subject, MessageID, size) VALUES (@subject, 'k1', @size)", new SqlParameter("@subject", "один"), new SqlParameter("@size", size));
			sql.SqlVoid("INSERT INTO mail (Subject, MessageID, size) VALUES ('два', 'k2', '" + size + "')");

			Assert.Equal(2, Convert.ToInt32(sql.SqlOne("SELECT COUNT(*) FROM mail WHERE size = '" + size + "'")));
			string select = "SELECT MessageID, Subject FROM mail WHERE size = @size ORDER BY MessageID";
			// The reader is closed before the next call, since a connection without multiple
			// active result sets allows only one open reader.
			SqlDataReader reader = sql.Sql(select, new SqlParameter("@size", size));
			Assert.True(reader.Read());
			Assert.Equal("один", reader.GetString(1));
			reader.Close();
			DataTable table = sql.SqlAsDataTable(select, new SqlParameter("@size", size));
			Assert.Equal(2, table.Rows.Count);
			Assert.Equal("Subject", table.Columns[1].ColumnName);
			// SqlAsArrayList keeps the first column in query order; SqlAsHashtable maps the first
			// column to the second.
			Assert.Equal(new ArrayList { "k1", "k2" }, sql.SqlAsArrayList(select, new SqlParameter("@size", size)));
			Hashtable pairs = sql.SqlAsHashtable(select, new SqlParameter("@size", size));
			Assert.Equal("два", pairs["k2"]);
			// An empty DataSet has no table, and GetFirstFromDS gives null for it.
			Assert.Null(sql.GetFirstFromDS(new DataSet()));
		}

		[Fact]
		public void CommitKeepsRollbackDiscardsAndEndTransactionFollowsPositiveTransaction()
		{
			SQLServer sql = new SQLServer(ConnectionString);
			string size = NewSize();
			string insert = "INSERT INTO mail (size) VALUES ('" + size + "')";
			sql.Connection.Open();

			// The four blocks pin each way of ending: false rolls back, true commits, no argument
			// rolls back, and PositiveTransaction set to true makes the no-argument form commit;
			// the counts go 0, 1, 1, 2.
			sql.BeginTransaction();
			sql.SqlVoid(insert);
			sql.EndTransaction(false);
			Assert.Equal(0, Count(sql, size));

			sql.BeginTransaction(IsolationLevel.ReadCommitted);
			sql.SqlVoid(insert);
			sql.EndTransaction(true);
			Assert.Equal(1, Count(sql, size));

			sql.BeginTransaction();
			sql.SqlVoid(insert);
			sql.EndTransaction();
			Assert.Equal(1, Count(sql, size));

			sql.BeginTransaction();
			sql.SqlVoid(insert);
			sql.PositiveTransaction = true;
			sql.EndTransaction();
			Assert.Equal(2, Count(sql, size));

			// A commit that fails, here on a lost connection, is not taken for done.
			sql.BeginTransaction();
			sql.SqlVoid(insert);
			// With the connection closed mid-transaction the commit throws, and the count staying
			// at 2 shows the insert was not kept.
			sql.Connection.Close();
			Assert.Throws<InvalidOperationException>(() => sql.EndTransaction(true));
			sql.Connection.Open();
			Assert.Equal(2, Count(sql, size));
		}

		[Fact]
		public void LastAutoidIsTheIdJustInsertedOrZero()
		{
			SQLServer sql = new SQLServer(ConnectionString);
			sql.Connection.Open();
			// On a fresh connection nothing has been inserted yet, so last_autoid gives 0.
			Assert.Equal(0, sql.last_autoid());

			sql.SqlVoid("INSERT INTO mail (size) VALUES ('" + NewSize() + "')");
			// Comparing with MAX(id) relies on no other session inserting in between; parallel
			// test runs are turned off for the assembly.
			Assert.Equal(Convert.ToInt32(sql.SqlOne("SELECT MAX(id) FROM mail")), sql.last_autoid());
		}

		[Fact]
		public void ABadStatementRaisesSqlExceptionAndTheConnectionGoesOn()
		{
			SQLServer sql = new SQLServer(ConnectionString);
			sql.Connection.Open();

			Assert.Throws<SqlException>(() => sql.SqlVoid("SELEC 1"));
			Assert.Throws<SqlException>(() => sql.ExecInt("no_such_procedure", new SqlParameter[0]));
			// After both failures the same connection still answers a query.
			Assert.Equal(1, Convert.ToInt32(sql.SqlOne("SELECT 1")));
		}
	}
}
