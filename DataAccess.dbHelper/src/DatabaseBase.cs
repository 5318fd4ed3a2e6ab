/*
 * Holds one SqlConnection and an optional SqlTransaction, and runs SQL text through them. It can
 * return a scalar, nothing, an open reader, or the rows copied into a DataTable, ArrayList or
 * Hashtable. Every text call goes through Command, which binds the current Connection and
 * Transaction. Transaction control, stored-procedure calls, parameter building and identity lookup
 * are virtual stubs that return null or 0 until a subclass replaces them.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;

namespace DataAccess.dbHelper
{
	public class DatabaseBase{
	    private bool m_bPositiveTransaction = false;
	    /// <summary>
	    /// Default outcome for the parameterless EndTransaction in the subclass: true commits,
	    /// while false, the initial value, rolls back.
	    /// </summary>
	    public bool PositiveTransaction
	    {
		get
		{
		    return m_bPositiveTransaction;
		}
		set
		{
		    m_bPositiveTransaction = value;
		}
	    }
	    private string m_DBConnStr="";

	    public SqlConnection Connection=null;
	    public SqlTransaction Transaction=null;
		
	    public DatabaseBase(){
	    }
	    public virtual SqlTransaction BeginTransaction() {
		return null;
	    }	
	    public virtual SqlTransaction BeginTransaction(System.Data.IsolationLevel Level){
		return null;
	    }
	    public virtual void EndTransaction(){
	    }
	    public virtual void EndTransaction(bool bGood){
	    }
	    public string ConnectionString
	    {
		get
		{
		    return m_DBConnStr;
		}
		// Setting a new string closes and drops the old connection first; the new connection is
		// only constructed here, not opened.
		set
		{
		    if( Connection != null ) {
			Connection.Close(); 
			Connection = null;
		    }
		    m_DBConnStr = value;
		    Connection = new SqlConnection(m_DBConnStr);
		}
	    }
	    public virtual DataSet Exec(string SProc, params SqlParameter[] Params ){
		return null;
	    }
	    public virtual int ExecInt(string SProc,params SqlParameter[] Params ){
		return 0;
	    }
	    public virtual string ExecStr(string SProc,params SqlParameter[] Params ){
		return null;
	    }
	    
	    /// <summary>
	    /// Builds a plain-text command on the shared Connection and Transaction, so any command
	    /// issued after BeginTransaction runs inside that transaction; a null Params adds no
	    /// parameters.
	    /// </summary>
	    private SqlCommand Command(string SProc,params SqlParameter[] Params)
	    {
		SqlCommand comm;
		comm = (new SqlCommand( SProc, Connection, Transaction ));
		comm.CommandType=CommandType.Text;
		if(Params!=null)
		    for(int i=0;i<Params.Length;i++)
			comm.Parameters.Add(Params[i]);
		return comm;
	    }
	    public object SqlOne(string SProc)
	    {
		return Command(SProc).ExecuteScalar();
	    }
	    /// <summary>
	    /// Any failure, such as a null DataSet or a missing table or row, yields null instead of an
	    /// exception.
	    /// </summary>
	    public object GetFirstFromDS(DataSet ds) {
		try {
		    return ds.Tables[0].Rows[0][0];
		} catch {
		    return null;
		}
	    }
	    public object SqlOne(string SProc,params SqlParameter[] Params)
	    {
		return Command(SProc,Params).ExecuteScalar();
	    }
	    /// <summary>
	    /// Passes null so Command skips parameter binding.
	    /// </summary>
	    public void SqlVoid(string SProc)
	    {
		SqlVoid(SProc, null);
	    }
	    public void SqlVoid(string SProc,params SqlParameter[] Params)
	    {
		Command(SProc,Params).ExecuteNonQuery();
	    }
	    /// <summary>
	    /// The returned reader stays open and the caller must close it.
	    /// </summary>
	    public SqlDataReader Sql(string SProc)
	    {
		return Sql(SProc, null);
	    }
	    public SqlDataReader Sql(string SProc,params SqlParameter[] Params)
	    {
		return Command(SProc, Params).ExecuteReader();
	    }
	    public DataTable SqlAsDataTable(string SProc,params SqlParameter[] Params)
	    {
		return DataTableFromReader(Command(SProc,Params).ExecuteReader());
	    }
	    public ArrayList SqlAsArrayList(string SProc,params SqlParameter[] Params)
	    {
		return ArrayListFromReader(Command(SProc,Params).ExecuteReader());
	    }
	    public Hashtable SqlAsHashtable(string SProc,params SqlParameter[] Params)
	    {
		return HashtableFromReader(Command(SProc,Params).ExecuteReader());
	    }
	    public virtual SqlParameter Param(string Name, SqlDbType Type, int Size, object Value )
	    {
		return null;
	    }
	    virtual public int last_autoid()
	    {
		return 0;
	    }

	    /// <summary>
	    /// Collects the first column of every row and closes the reader in every case. The buffer
	    /// is reused per row, which works because each value is added before the next read
	    /// overwrites it.
	    /// </summary>
	    public static ArrayList ArrayListFromReader(SqlDataReader sqlDataReader)
	    {
		ArrayList ReturnVal=new ArrayList();
		//Get column metadata

		try
		{
		    sqlDataReader.GetSchemaTable();
		    object[] myValues=new object[sqlDataReader.FieldCount];
		    while(sqlDataReader.Read())
		    {
			sqlDataReader.GetValues(myValues);
			if(sqlDataReader.FieldCount > 0)
			    ReturnVal.Add(myValues[0]);
		    }
		    
		}
		catch (Exception e)
		{
		    throw e;
		}
		finally
		{
		    if(sqlDataReader!=null)
			sqlDataReader.Close();
		}
		return ReturnVal;
	    }

	    /// <summary>
	    /// Maps the first column's text to the second column's text for each row. With fewer than
	    /// two columns the table stays empty, and a repeated key makes Hashtable.Add throw.
	    /// </summary>
	    public static Hashtable HashtableFromReader(SqlDataReader sqlDataReader)
	    {
		Hashtable ReturnVal=new Hashtable();
		//Get column metadata

		try
		{
		    sqlDataReader.GetSchemaTable();
		    object[] myValues=new object[sqlDataReader.FieldCount];
		    while(sqlDataReader.Read())
		    {
			sqlDataReader.GetValues(myValues);
			if(sqlDataReader.FieldCount > 1)
			    ReturnVal.Add(myValues[0].ToString(), myValues[1].ToString());
		    }
		    
		}
		catch (Exception e)
		{
		    throw e;
		}
		finally
		{
		    if(sqlDataReader!=null)
			sqlDataReader.Close();
		}
		return ReturnVal;
	    }

	    public static System.Data.DataTable DataTableFromReader(SqlDataReader sqlDataReader)
	    {
		System.Data.DataTable ReturnVal=new System.Data.DataTable();
		try
		{
		    
		    object[] myValues;
		System.Data.DataTable myMetaData=sqlDataReader.GetSchemaTable();
		myValues = new object[sqlDataReader.FieldCount];
		for(int i = 0;i<sqlDataReader.FieldCount;i++)
		    ReturnVal.Columns.Add(myMetaData.Rows[i]["ColumnName"].ToString(),(Type)myMetaData.Rows[i]["DataType"]);
		    while(sqlDataReader.Read())
		    {
			sqlDataReader.GetValues(myValues);
			// Rows.Add copies the array into a new row, so the same buffer can be refilled for the
			// next row.
			ReturnVal.Rows.Add(myValues);
		    }
		    
		}
		catch (Exception e)
		{
		    throw e;
		}
		finally
		{
		    if(sqlDataReader!=null)
			sqlDataReader.Close();
		}
		return ReturnVal;
	    }
	}//end class
}
