/*
 * Implements the SQL Server side of DatabaseBase: transactions opened on the shared Connection,
 * stored procedures filled into a DataSet, parameters built with string trimming, and identity
 * lookup. ExecInt and ExecStr reuse Exec and read its first cell.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace DataAccess.dbHelper
{
	public class SQLServer : DatabaseBase {

	    public SQLServer(string DBConnStr){
		ConnectionString = DBConnStr;
	    }
	    public override SqlTransaction BeginTransaction() {
		return BeginTransaction(IsolationLevel.ReadUncommitted);
	    }
	    public override SqlTransaction BeginTransaction(System.Data.IsolationLevel Level){
		Transaction = Connection.BeginTransaction(Level);
		return Transaction;
	    }
	    public override void EndTransaction(){
		EndTransaction(PositiveTransaction);
	    }
	    public override void EndTransaction(bool bGood){
		// A failed commit is thrown to the caller; rollback errors are swallowed, including a null
		// Transaction. Transaction is never reset afterwards.
		try{
		    if(bGood)
			Transaction.Commit();
		    else
			Transaction.Rollback();
		}catch{ if(bGood) throw; }
	    }
	    public override DataSet Exec(string SProc, params SqlParameter[] Params ){
		SqlDataAdapter sql = new SqlDataAdapter();
		sql.SelectCommand = new SqlCommand( SProc, Connection, Transaction );
		sql.SelectCommand.CommandType=CommandType.StoredProcedure;
		// Params is enumerated without a null check, so callers pass an array, which may be empty.
		for(int i=0;i<Params.Length;i++)
		    sql.SelectCommand.Parameters.Add(Params[i]);
		DataSet ds = new DataSet();
		sql.Fill( ds );
		return ds;
	    }
	    public override SqlParameter Param(string Name, System.Data.SqlDbType Type, int Size, object Value )
	    {
		// VarChar and NVarChar text longer than Size is cut; with Size 5, "abcdefg" becomes
		// "abcde".
		if(Value!=null && (Type == System.Data.SqlDbType.VarChar
				   || Type == System.Data.SqlDbType.NVarChar)   )
		{
		    if(Value.ToString().Length > Size)
			Value = Value.ToString().Substring(0,Size);
		}
		if(Value!=null && (Type == System.Data.SqlDbType.VarChar
				   || Type == System.Data.SqlDbType.NVarChar)       )
		{
		    // An empty string is sent as DBNull rather than as an empty value, the same as a null
		    // Value below.
		    if(Value.ToString().Length <= 0)
			return new SqlParameter("@"+Name, Type, Size, System.Data.ParameterDirection.Input, true, 0, 0, Name, System.Data.DataRowVersion.Current, System.DBNull.Value);
		}
		if(Value!=null)
		    return new SqlParameter("@"+Name, Type, Size, System.Data.ParameterDirection.Input, true, 0, 0, Name, System.Data.DataRowVersion.Current, Value);
		else
		    return new SqlParameter("@"+Name, Type, Size, System.Data.ParameterDirection.Input, true, 0, 0, Name, System.Data.DataRowVersion.Current, System.DBNull.Value);
	    }
	    override public int last_autoid()
	    {
		object ret;
		// Tries the scope-limited identity first and falls back to @@IDENTITY, which can also pick
		// up values from other scopes such as triggers; returns 0 when neither has a value.
		ret = SqlOne("SELECT SCOPE_IDENTITY() as [Identity]" );
		if( ret is System.DBNull) {
		    ret = SqlOne("SELECT @@IDENTITY as [Identity]" );
		    if(ret is System.DBNull)
			return 0;
		}
		return Convert.ToInt32(ret);
	    }
	    public override int ExecInt(string SProc,params SqlParameter[] Params ){
	    	// Parses the text of the first cell, so a procedure that returns no rows or a
	    	// non-integer value makes this throw.
	    	return int.Parse(GetFirstFromDS(Exec(SProc, Params)).ToString());
	    }
	    public override string ExecStr(string SProc,params SqlParameter[] Params ){
		// null when the procedure gives no rows, as GetFirstFromDS does.
		object ret = GetFirstFromDS(Exec(SProc, Params));
		return (ret == null) ? null : ret.ToString();
	    }
	}
}
