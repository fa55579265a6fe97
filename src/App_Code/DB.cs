/*
 * Runs SQL through the ADO.NET provider that the connection-string settings name, and reports
 * failures through the Exception property instead of throwing. Every public query goes through
 * Run. Run clears Exception, opens a connection for that one call unless a transaction is open,
 * binds the DBParam values, runs a delegate on the command and then closes what it opened.
 * BeginTrans holds one connection and transaction in m_TransConn and m_Trans, so every later call
 * runs on it until CommitTrans or RollbackTrans releases it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace BaseClass.Data
{
    /// <summary>
    /// 查詢參數
    /// </summary>
    public class DBParam
    {
        public string Name { get; private set; }
        public object Value { get; private set; }

        public DBParam(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    /// <summary>
    /// 查詢參數清單
    /// </summary>
    public class DBParams : List<DBParam>
    {
    }

    /// <summary>
    /// 資料庫存取: the provider is the one that web.config names for the connection string
    /// </summary>
    public class DB
    {
        private readonly DbProviderFactory m_Factory;
        private readonly string m_ConnectionString;
        /// <summary>
        /// Non-null only between BeginTrans and CommitTrans or RollbackTrans; while it is set, Run
        /// reuses it and does not close it.
        /// </summary>
        private DbConnection m_TransConn;
        private DbTransaction m_Trans;

        /// <summary>
        /// The last call's error, null when it succeeded
        /// </summary>
        public Exception Exception { get; private set; }

        private DB(DbProviderFactory factory, string connectionString)
        {
            m_Factory = factory;
            m_ConnectionString = connectionString;
        }

        public static DB CreateDB(ConnectionStringSettings settings)
        {
            return new DB(DbProviderFactories.GetFactory(settings.ProviderName), settings.ConnectionString);
        }

        private DbConnection Open()
        {
            var conn = m_Factory.CreateConnection();
            conn.ConnectionString = m_ConnectionString;
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Runs work on a command for sql, in the open transaction if there is one; failed on error
        /// </summary>
        private T Run<T>(string sql, DBParam[] aParams, Func<DbCommand, T> work, T failed)
        {
            Exception = null;
            DbConnection conn = null;
            try
            {
                conn = m_TransConn ?? Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Transaction = m_Trans;
                    foreach (var each in aParams ?? new DBParam[0])
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = each.Name;
                        // A null Value is sent as DBNull.Value, the form providers take for SQL
                        // NULL.
                        p.Value = each.Value ?? DBNull.Value;
                        cmd.Parameters.Add(p);
                    }
                    return work(cmd);
                }
            }
            catch (Exception ex)
            {
                // Any exception from opening, binding, executing or the delegate is kept here
                // rather than thrown, so the caller sees only the failed value, e.g. false from
                // Query or dflt from QueryFld.
                Exception = ex;
                return failed;
            }
            finally
            {
                // Only a connection opened for this call is closed; the transaction's connection
                // stays open for the next call.
                if (conn != null && conn != m_TransConn)
                    conn.Close();
            }
        }

        /// <summary>
        /// Fills dt; true when it has a row
        /// </summary>
        public bool Query(ref DataTable dt, string sql, DBParam[] aParams)
        {
            // A lambda cannot capture a ref parameter, hence the local copy. Load fills the
            // caller's table in place and appends to any rows it already holds, so a table passed
            // in with rows yields true even when the query returns none.
            var table = dt;
            return Run(sql, aParams, cmd =>
            {
                using (var reader = cmd.ExecuteReader())
                    table.Load(reader);
                return table.Rows.Count > 0;
            }, false);
        }

        /// <summary>
        /// True when the query returns a row
        /// </summary>
        public bool Query(string sql, DBParam[] aParams)
        {
            return Run(sql, aParams, cmd =>
            {
                using (var reader = cmd.ExecuteReader())
                    return reader.Read();
            }, false);
        }

        /// <summary>
        /// The first field of the first row as T, else dflt
        /// </summary>
        public T QueryFld<T>(string sql, DBParam[] aParams, T dflt)
        {
            return Run(sql, aParams, cmd =>
            {
                var value = cmd.ExecuteScalar();
                // ChangeType converts provider types, e.g. a count returned as the long 3 becomes
                // the int 3 for QueryFld<int>; a value it cannot convert throws, and Run turns
                // that into dflt with Exception set.
                return value == null || value == DBNull.Value ? dflt : (T)System.Convert.ChangeType(value, typeof(T));
            }, dflt);
        }

        public bool ExecuteSQL(string sql, DBParam[] aParams)
        {
            return Run(sql, aParams, cmd =>
            {
                // The affected-row count is dropped, so an update that matches no rows still
                // returns true.
                cmd.ExecuteNonQuery();
                return true;
            }, false);
        }

        /// <summary>
        /// One row per column of the table, with ColumnName and ColumnSize
        /// </summary>
        public bool GetTableInfo(ref DataTable dt, string tableName)
        {
            DataTable schema = null;
            // where 1=0 returns no rows, and SchemaOnly reads only the column metadata; dt is
            // replaced only when this succeeds.
            if (!Run("select * from " + tableName + " where 1=0", null, cmd =>
            {
                using (var reader = cmd.ExecuteReader(CommandBehavior.SchemaOnly))
                    schema = reader.GetSchemaTable();
                return true;
            }, false))
                return false;
            dt = schema;
            return true;
        }

        public void BeginTrans()
        {
            // Unlike Run, a failure here is not caught and propagates to the caller.
            m_TransConn = Open();
            m_Trans = m_TransConn.BeginTransaction();
        }

        public void CommitTrans()
        {
            // Must follow BeginTrans, because m_Trans is used without a null check.
            m_Trans.Commit();
            EndTrans();
        }

        public void RollbackTrans()
        {
            // Works with no open transaction, since both this check and EndTrans allow null.
            if (m_Trans != null)
                m_Trans.Rollback();
            EndTrans();
        }

        private void EndTrans()
        {
            if (m_TransConn != null)
                m_TransConn.Close();
            // Clearing both fields sends later calls back to opening one connection per call in
            // Run.
            m_Trans = null;
            m_TransConn = null;
        }
    }
}
