/*
 * Runs SQL Server work through one connection per instance, which Open creates on first use from
 * the string code set through Type, and offers text queries, non-query statements, stored
 * procedures, scalar lookups and a DataTable-driven insert. Every database call goes through Open,
 * which builds the connection when it is null and reopens it when it is closed. Most calls then
 * Close in a finally block, so the same SqlConnection object is reused while its session is opened
 * and closed per call. Transactional methods keep their transaction in a shared field and commit
 * or roll it back before closing. The SqlDataReader overload is the exception: it returns with the
 * connection still open for the caller.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Collections.Generic;
using System.Data.SqlClient;

/// <summary>
/// 数据库连接与操作类
/// </summary>
namespace autoLinkDataBase
{
    /// <summary>
    /// Holds one connection and one transaction field per instance. Each transactional method
    /// overwrites the shared transaction field, so an instance should run one operation at a time.
    /// Dispose releases the connection, and a later Open builds a new one.
    /// </summary>
    public class Database : IDisposable
    {
        #region 数据库连接、关闭，DataSet填充

        //数据库链接对象
        private SqlConnection conn;
        //事务定义对象
        private SqlTransaction trans;
        /// <summary>
        /// Connection code read by Open and by the timeout branches below, defaulting to "0". Open
        /// builds the connection only while conn is null, so changing Type after the first Open
        /// does not change the target database until Dispose clears conn. The timeout checks see
        /// the new code at once.
        /// </summary>
        private string strType = "0";
        public string Type
        {
            set
            {
                strType = value;
            }
        }

        /// <summary>
        /// 打开数据库连接
        /// </summary>
        public void Open()
        {
            // Only the first Open, or the first after Dispose, picks a connection string; Close
            // leaves conn in place, so later calls just reopen the same object.
            if (conn == null)
            {
                // Each code maps to one fixed connection string. A code matching none of the
                // branches leaves conn null, and the State check below then throws
                // NullReferenceException, so Type must be one of these codes before any database
                // call.
                if (strType == "1")
                {//学研所数据库
                    // This code and the next two use a one-second connect timeout, so an
                    // unreachable server fails almost at once; the other codes wait 60 or 6000
                    // seconds.
                    conn = new SqlConnection("Data Source=10.10.10.4;Initial Catalog=cynotix;Persist Security Info=True;User ID=sa;Password=***REMOVED***;Connect Timeout=1;");
                }
                else if (strType == "7")
                {
                    conn = new SqlConnection("Data Source=192.168.130.251;Initial Catalog=Print;Persist Security Info=True;User ID=sa;Password=***REMOVED***;Connect Timeout=1;"); 
                } else if (strType == "8")
                {
                    conn = new SqlConnection("Data Source=192.168.130.251;Initial Catalog=DynamicsAx1;Persist Security Info=True;User ID=sa;Password=***REMOVED***;Connect Timeout=1;");
                }
                else if (strType == "0")
                {
                    conn = new SqlConnection("Data Source=192.168.123.1;Initial Catalog=cynotix_xhc;User ID=port_user;Password=***REMOVED***;Connect Timeout=6000;");
                }
                else if (strType == "YW")
                {
                    conn = new SqlConnection("Data Source=192.168.123.1;Initial Catalog=cynotix_xhc;User ID=oauser;Password=***REMOVED***;Connect Timeout=6000;");
                }
                else if (strType == "xny")
                {
                    conn = new SqlConnection("Data Source=192.168.123.8;Initial Catalog=cynotix_xny;User ID=port_user;Password=***REMOVED***;Connect Timeout=6000;");
                }
                else if (strType == "2")
                {//光电部数据库
                    conn = new SqlConnection("Data Source=192.168.123.3;Initial Catalog=hx_hhgd;User ID=sa;Password=***REMOVED***;Connect Timeout=6000;");
                }
                else if (strType == "3")
                {//人力资源部数据库
                    conn = new SqlConnection("Data Source=192.168.150.7;Initial Catalog=xlx_hr;User ID=sa;Password=***REMOVED***;Connect Timeout=6000;");
                }
                else if (strType == "4")
                {//计资部数据库
                    conn = new SqlConnection("Data Source=172.18.85.5;Initial Catalog=JXHX;User ID=sa;Password=***REMOVED***;Connect Timeout=6000;");
                }
                else if (strType == "5")
                {//行政部数据库
                    conn = new SqlConnection("Data Source=192.168.123.102;Initial Catalog=xmhx_test;User ID=port_user;Password=***REMOVED***;Connect Timeout=6000;");
                }
                else if (strType == "6")
                {//行政部数据库
                    conn = new SqlConnection("Data Source=192.168.123.102;Initial Catalog=xmhx_test2;User ID=sa;Password=***REMOVED***;Connect Timeout=6000;");
                }
                else if (strType == "17")
                {//MDM数据库
                    conn = new SqlConnection("Data Source=192.168.130.115;Initial Catalog=cynotix_MES;User ID=sa;Password=***REMOVED***;Connect Timeout=60;");                    
                }
                else if (strType == "18")
                {//MDM数据库
                    conn = new SqlConnection("Data Source=192.168.130.241;Initial Catalog=cynotix_MES;User ID=sa;Password=***REMOVED***;Connect Timeout=60;");
                } else if (strType == "19")
                {//数字荟萃APP数据库
                    conn = new SqlConnection("Data Source=192.168.130.241;Initial Catalog=HXDZAPP;User ID=sa;Password=***REMOVED***;Connect Timeout=60;");
                } else if (strType == "10") {//测试
                    conn = new SqlConnection("Data Source=192.168.130.241;Initial Catalog=ekp;User ID=sa;Password=***REMOVED***;Connect Timeout=60;");
                } else if (strType == "11") {//EKP
                    conn = new SqlConnection("Data Source=192.168.130.87;Initial Catalog=ekp;User ID=sa;Password=***REMOVED***;Connect Timeout=60;");
                } else if (strType == "20")
                {//研发中心数据库
                    conn = new SqlConnection("Data Source=10.99.2.22;Initial Catalog=jmhy_hr;User ID=sa;Password=***REMOVED***;Connect Timeout=60;");
                }
                else if (strType == "86") {//备份
                    conn = new SqlConnection("Data Source=192.168.130.87;Initial Catalog=EKP20221102;User ID=sa;Password=***REMOVED***;Connect Timeout=60;");
                } else if (strType == "87") {//数据中心继电器
                    conn = new SqlConnection("Data Source=192.168.130.87;Initial Catalog=EKP;User ID=sa;Password=***REMOVED***;Connect Timeout=60;");
                }
                else if (strType == "88" )
                {
                    conn = new SqlConnection("Data Source=192.168.123.8;Initial Catalog=cynotix_xny;User ID=sa;Password=***REMOVED***;Connect Timeout=6000;");
                }
                else if (strType == "89")
                {//MES
                    conn = new SqlConnection("Data Source=192.168.130.120;Initial Catalog=HONMES;User ID=sa;Password=***REMOVED***;Connect Timeout=60;");
                }
                else if (strType == "hy")
                {
                    conn = new SqlConnection("Data Source=10.7.1.214;Initial Catalog=HX_HY;User ID=sa;Password=***REMOVED***;Connect Timeout=6000;");
                }
                // appSettings 的 SqlServerDataSource 设置时，连接改指该地址，Initial Catalog 不变
                string dataSource = System.Configuration.ConfigurationManager.AppSettings["SqlServerDataSource"];
                // The override sits inside the null check, so it is applied once, when the
                // connection is built. SqlConnectionStringBuilder reparses the string and replaces
                // only the Data Source key, keeping the credentials and connect timeout chosen
                // above.
                if (conn != null && !string.IsNullOrEmpty(dataSource))
                {
                    conn.ConnectionString = new SqlConnectionStringBuilder(conn.ConnectionString) { DataSource = dataSource }.ConnectionString;
                }
            }
            // A connection that is already open, such as one left open by the SqlDataReader
            // overload, is reused instead of being opened again.
            if (conn.State == ConnectionState.Closed)
            {//判断数据库而已连接是否处于关闭状态
                conn.Open();
            }
        }

        /// <summary>
        /// 关闭数据库连接
        /// </summary>
        public void Close()
        {
            // Close keeps the object for a later Open. Closing an already closed connection does
            // nothing, which lets several finally blocks below call Close twice in one call.
            if (conn != null)
            {
                conn.Close();
            }
        }

        /// <summary>
        /// 实现资源释放接口中的Dispose方法
        /// </summary>
        public void Dispose()
        {
            // Setting conn to null after disposing makes the next Open rebuild the connection from
            // the current Type; a second Dispose call does nothing.
            if (conn != null)
            {
                conn.Dispose();
                conn = null;
            }
        }

        /// <summary>
        /// 执行相应SQL并填充相应SqlDataReader对象
        /// </summary>
        /// <param name="strSql">要执行的SQL语句</param>
        /// <param name="dr">要填充的SqlDataReader对象</param>
        public void RunSql(string strSql, ref SqlDataReader dr)
        {
            try
            {
                // The connection stays open after this method returns, because the reader reads
                // over it. The caller must close the reader and then call Close or Dispose, or the
                // connection remains open.
                Open();
                SqlCommand cmm = new SqlCommand(strSql, conn);
                // Code "3" gets a 15-second command timeout here, unlike the 6000 seconds the
                // non-query overloads use for that code. Other codes keep the SqlCommand default
                // of 30 seconds.
                if (strType == "3")
                {
                    cmm.CommandTimeout = 15;
                }
                dr = cmm.ExecuteReader();
            }
            catch (Exception ex)
            {
                // Failures are rethrown as a plain Exception whose message carries the SQL text
                // and the original message; the original exception is not attached as
                // InnerException.
                throw new Exception("执行" + strSql + "并填充dr时：" + ex.Message);
            }
        }

        /// <summary>
        /// 执行SQL语句并将结果填充到DataSet中
        /// </summary>
        /// <param name="strSql">要执行的SQL语句</param>
        /// <param name="ds">填充SQL执行结果值dataset对象</param>
        public void RunSql(string strSql, ref DataSet ds)
        {
            try
            {
                Open();
                SqlDataAdapter da = new SqlDataAdapter(strSql, conn);
                // Fill adds rows to the caller's DataSet, one table per result set named Table,
                // Table1 and so on, or appends to existing tables with those names.
                da.Fill(ds);
            }
            catch (Exception ex)
            {
                throw new Exception("执行" + strSql + "并填充ds时：" + ex.Message);
            }
            finally
            {
                // Close runs on success and on failure, so this overload does not leave the
                // connection open.
                Close();
            }
        }

        /// <summary>
        /// 功能:执行SQL语句并将结果填充到DataSet中
        /// </summary>
        /// <param name="strSql">要执行的SQL语句</param>
        /// <param name="ds">填充SQL执行结果值dataset对象</param>
        /// <param name="strTableName">指定从数据库获取DataSet对应的表名</param>
        public void RunSql(string strSql, ref DataSet ds, string strTableName)
        {
            try
            {
                Open();
                SqlDataAdapter da = new SqlDataAdapter(strSql, conn);
                // With a table name, Fill names the tables strTableName, strTableName1 and so on
                // instead of Table.
                da.Fill(ds, strTableName);
            }
            catch (Exception ex)
            {
                throw new Exception("执行" + strSql + "并填充ds时：" + ex.Message);
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// 执行SQL语句并将获取的值填充到DataTable表中
        /// </summary>
        /// <param name="strSql">要执行的SQL语句</param>
        /// <param name="dt">填充SQL执行结果值DataTable对象</param>
        public void RunSql(string strSql, ref DataTable dt)
        {
            try
            {
                DataSet ds = new DataSet();
                // The DataSet overload already opens and closes the connection. A statement that
                // returns no result set leaves ds with no tables, so Tables[0] throws, and the
                // error is wrapped again here, nesting both messages.
                RunSql(strSql, ref ds);
                dt = ds.Tables[0];
            }
            catch (Exception ex)
            {
                throw new Exception("执行" + strSql + "并填充dt时：" + ex.Message);
            }
            finally
            {
                // The inner call has already closed the connection, so this Close does nothing.
                Close();
            }
        }
        #endregion

        #region 不带参数执行相应sql语句
        /// <summary>
        /// 不带参数执行相应sql语句(增、删、改)
        /// </summary>
        /// <param name="strSql">要执行的sql语句</param>
        /// <returns>执行成功返回true执行失败返回false</returns>
        public bool RunSql(string strSql)
        {
            // Failures are swallowed: the method returns false with no reason given. Callers that
            // need the error text should use the overload with strMsg.
            bool returnValue = false;
            try
            {
                Open();
                // The whole strSql batch runs in one transaction and is committed or rolled back
                // together.
                trans = conn.BeginTransaction();
                SqlCommand cmd = new SqlCommand(strSql, conn);
                // Code "3" waits up to 6000 seconds; other codes keep the default command timeout.
                if (strType == "3")
                {
                    cmd.CommandTimeout = 6000;
                }
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
                trans.Commit();
                returnValue = true;
            }
            catch
            {
                // If Open or BeginTransaction itself fails, trans is null or left over (completed)
                // from an earlier call, so only a transaction still open is rolled back.
                if (trans != null && trans.Connection != null) trans.Rollback();
            }
            finally
            {
                Close();
            }
            return returnValue;
        }
        #endregion
        #region 不带参数执行相应sql语句带错误返回
        /// <summary>
        /// 不带参数执行相应sql语句(增、删、改)
        /// </summary>
        /// <param name="strSql">要执行的sql语句</param>
        /// <param name="strMsg">错误信息</param>
        /// <returns>执行成功返回true执行失败返回false</returns>
        public bool RunSql(string strSql, ref string strMsg)
        {
            bool returnValue = false;
            try
            {
                Open();
                trans = conn.BeginTransaction();
                SqlCommand cmd = new SqlCommand(strSql, conn);
                if (strType == "3")
                {
                    cmd.CommandTimeout = 6000;
                }
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
                trans.Commit();
                returnValue = true;
                // strMsg is appended to, not replaced, with an HTML line break before each entry,
                // so one string can collect the results of several calls in order.
                strMsg += "<br>执行" + strSql + "操作成功";
            }
            catch (Exception ex)
            {
                if (trans != null && trans.Connection != null) trans.Rollback();
                // The message holds the SQL and the provider's error text; the method returns
                // false instead of throwing.
                strMsg += "<br>执行" + strSql + "操作失败" + ex.Message;
            }
            finally
            {
                Close();
            }
            return returnValue;
        }
        #endregion
        #region 不带参数执行相应sql语句带错误返回
        /// <summary>
        /// 不带参数执行相应sql语句(增、删、改)
        /// </summary>
        /// <param name="strSql">要执行的sql语句</param>
        /// <param name="strMsg">错误信息</param>
        /// <returns>执行成功返回true执行失败返回false</returns>
        public bool RunSql(string strSql, ref string strMsg, SqlParameter[] parameters)
        {
            bool returnValue = false;
            try
            {
                Open();
                trans = conn.BeginTransaction();
                SqlCommand cmm = new SqlCommand(strSql, conn);
                // A null array runs the SQL without parameters. SqlClient will not add a
                // SqlParameter that another command's collection already holds, so the same
                // parameter objects cannot be passed to a second call.
                if (parameters != null)
                {
                    foreach (SqlParameter parameter in parameters)
                    {
                        cmm.Parameters.Add(parameter);
                    }
                }
                if (strType == "3")
                {
                    cmm.CommandTimeout = 6000;
                }
                cmm.Transaction = trans;
                cmm.ExecuteNonQuery();
                trans.Commit();
                returnValue = true;
                strMsg += "<br>执行" + strSql + "操作成功";
            }
            catch (Exception ex)
            {
                if (trans != null && trans.Connection != null) trans.Rollback();
                strMsg += "<br>执行" + strSql + "操作失败" + ex.Message;
            }
            finally
            {
                Close();
            }
            return returnValue;
        }
        #endregion

        /// <summary>
        /// 执行sql语句并更新数据库
        /// </summary>
        /// <param name="strTableName">数据库表名</param>
        /// <param name="strQryColName">过滤列名数组</param>
        /// <param name="strQryColValue">过滤值数组</param>
        /// <param name="sdt">要更新的DataTable对象</param>
        /// <param name="strMsg">保存错误信息字符串</param>
        /// <returns>成功返回true失败返回false</returns>
        public bool UpdateDbTable(string strTableName, string[] strQryColName, string[] strQryColValue, ref DataTable sdt, ref string strMsg)
        {
            bool blReturn = false;
            //新建用于保存sql的DataTable对象
            DataTable nDt = new DataTable();
            //保存serial
            string strSerial = string.Empty;
            //保存sql字符串
            string strSql = "select * from " + strTableName;
            //保存过滤串
            string strQry = string.Empty;
            //保存过滤参数
            List<SqlParameter> qryParams = new List<SqlParameter>();
            // Builds a WHERE clause from every filter pair whose value is not empty. Placeholders
            // keep the original index, so names {"SERIAL","DEPT","LINE"} with values {"42","","7"}
            // give " where SERIAL = @qry0 and LINE = @qry2".
            for (int i = 0; i < strQryColName.Length; i++)
            {
                // A null value is not equal to string.Empty, so it still adds a condition, bound
                // to an empty string by the ?? below. This loop runs before the try, so a value
                // array shorter than the name array throws IndexOutOfRangeException to the caller
                // instead of writing to strMsg.
                if (strQryColValue[i] != string.Empty)
                {
                    // A filter column named SERIAL in any letter case also supplies the value
                    // forced into every inserted row's SERIAL column below. If there are several
                    // such filters, the last non-empty one wins.
                    if (strQryColName[i].ToUpper() == "SERIAL")
                    {
                        strSerial = strQryColValue[i];
                    }
                    if (strQry == string.Empty)
                    {
                        strQry += " where " + strQryColName[i] + " = @qry" + i;
                    }
                    else
                    {
                        strQry += " and " + strQryColName[i] + " = @qry" + i;
                    }
                    qryParams.Add(new SqlParameter("@qry" + i, (object)strQryColValue[i] ?? string.Empty));
                }
            }
            strSql += strQry;
            try
            {
                Open();
                //根据sql语句得到Sql数据并直接更新数据库
                SqlDataAdapter da = new SqlDataAdapter(strSql, conn);
                da.SelectCommand.Parameters.AddRange(qryParams.ToArray());
                // FillSchema reads only the column layout and key information, not rows, so nDt
                // starts empty and every row added below is new. The later Update therefore issues
                // only INSERT statements, and the filter shapes only the query used to read the
                // schema.
                da.FillSchema(nDt, SchemaType.Source); 
                // The builder attaches itself to the adapter and generates the INSERT from the
                // select's schema when Update runs, so it must exist before Update.
                SqlCommandBuilder sb = new SqlCommandBuilder(da);
                //遍历传过来的DataTable
                for (int i = 0; i < sdt.Rows.Count; i++)
                {
                    //向要更新的sql语句对应的DataTable中增加一行
                    DataRow dr = nDt.NewRow();
                    //遍历sdt每一行的每一列，填充dr并加入nDt中
                    for (int j = 0; j < sdt.Columns.Count; j++)
                    {
                        // Names are upper-cased before lookup. DataRow's name indexer falls back
                        // to a case-insensitive match, which works as long as the target has no
                        // two columns that differ only in case. A source column missing from the
                        // target throws, and the catch turns that into a false return.
                        string strColName = sdt.Columns[j].ColumnName.ToUpper();
                        // When a SERIAL filter was given, its value replaces whatever SERIAL value
                        // the source rows carry, so all inserted rows share it. Otherwise the
                        // source value is copied.
                        if (strColName == "SERIAL" && strSerial != string.Empty)
                        {
                            dr[strColName] = strSerial;
                        }
                        else
                        {
                            dr[strColName] = sdt.Rows[i][j];
                        }
                    }
                    // Rows are only staged here, and the database is untouched until Update.
                    // Update sends the rows one at a time with no transaction, so rows inserted
                    // before a failing row stay in the table even though false is returned.
                    nDt.Rows.Add(dr);
                }
                //更新数据库
                da.Update(nDt);
                if (nDt != null)
                {
                    nDt.Dispose();
                }
                if (da != null)
                {
                    da.Dispose();
                }
                blReturn = true;
            }
            catch (Exception ex)
            {
                // The message is appended with no leading separator, unlike the <br> the RunSql
                // overloads use.
                strMsg += "执行" + strSql + "并更新数据库时：" + ex.Message;
            }
            finally
            {
                if (nDt != null)
                {
                    nDt.Dispose();
                }
                Close();
            }
            return blReturn;
        }
        /// <summary>
        /// 创建Command对象，执行指定的procName存储过程，并返回执行结果
        /// </summary>
        /// <param name="procName">存储过程名字</param>
        /// <param name="parameters">存储过程输入或输出参数值</param>
        /// <param name="bTrans">是非需要进行事务控制？</param>
        /// <returns>Command对象，返回的执行结果</returns>
        private SqlCommand CreateCommand(string procName, SqlParameter[] parameters, bool bTrans)
        {
            //打开连接
            Open();

            //创建Command对象
            SqlCommand cmd = new SqlCommand(procName, conn);
            if (strType == "3")
            {
                cmd.CommandTimeout = 6000;
            }

            // Open runs before this try, so a connection failure reaches the caller directly
            // without the Close in the catch. Code "3" gets 6000 seconds above, and several
            // callers set the timeout again after this method returns.
            try
            {
                // With bTrans the new transaction is stored in the shared trans field. The calling
                // method commits or rolls it back; this method does neither.
                if (bTrans)//如果需要事务控制
                {
                    //得到事务对象:合理控制事务可以避免索取锁和系统锁进行的数据库访问时间过长
                    trans = conn.BeginTransaction();
                    //设置执行类型
                    cmd.CommandType = CommandType.StoredProcedure;
                    //设置事务
                    cmd.Transaction = trans;
                }
                else
                {
                    //设置执行类型
                    cmd.CommandType = CommandType.StoredProcedure;
                }
                if (parameters != null)//如果参数传了处理
                {
                    foreach (SqlParameter parameter in parameters)
                    {
                        cmd.Parameters.Add(parameter);
                    }
                }
            }
            catch
            {
                // 失败时关闭已打开的连接（未提交的事务随之回滚）
                Close();
                throw;
            }

            // The command comes back with the connection open. The caller must dispose it and call
            // Close, which every caller in this class does in its finally block.
            return cmd;
        }
        #region 执行sql
        /// <summary>
        /// 创建Command对象，用于执行指定的sql语句
        /// </summary>
        /// <param name="strSql">sql语句</param>
        /// <param name="parameters">sql语句参数值</param>
        /// <param name="bTrans">是非需要进行事务控制？</param>
        /// <returns>Command对象</returns>
        private SqlCommand CreateCommandSql(string strSql, SqlParameter[] parameters, bool bTrans)
        {
            //打开连接
            Open();

            //创建Command对象
            SqlCommand cmd = new SqlCommand(strSql, conn);
            if (strType == "3")
            {
                cmd.CommandTimeout = 6000;
            }

            try
            {
                // Works like CreateCommand but uses CommandType.Text, so strSql is sent as a query
                // batch rather than a procedure name. The same transaction and ownership rules
                // apply.
                if (bTrans)//如果需要事务控制
                {
                    //得到事务对象:合理控制事务可以避免索取锁和系统锁进行的数据库访问时间过长
                    trans = conn.BeginTransaction();
                    //设置执行类型
                    cmd.CommandType = CommandType.Text;
                    //设置事务
                    cmd.Transaction = trans;
                }
                else
                {
                    //设置执行类型
                    cmd.CommandType = CommandType.Text;
                }
                if (parameters != null)//如果参数传了处理
                {
                    foreach (SqlParameter parameter in parameters)
                    {
                        cmd.Parameters.Add(parameter);
                    }
                }
            }
            catch
            {
                // 失败时关闭已打开的连接（未提交的事务随之回滚）
                Close();
                throw;
            }

            return cmd;
        }
        #endregion

        /// <summary>
        /// 执行带参数的sql语句
        /// </summary>
        /// <param name="strSql">sql语句</param>
        /// <param name="ds">要填充的Dataset对象</param>
        /// <param name="parameters">参数数组</param>
        /// <param name="bTrans">是否开启SQL事务的布尔类型变量  BC.TS.YS06191009编码</param>
        public void RunSql(string strSql, SqlParameter[] parameters, ref DataSet ds, bool bTrans)
        {
            //得到一个Command对象cmd 
            SqlCommand cmd = CreateCommandSql(strSql, parameters, bTrans);
            // Codes "3" and "7" get 6000 seconds here. Code "7" gets it only in this overload, so
            // the same SQL under "7" through the other overloads keeps the default timeout.
            if (strType == "3" || strType == "7")
            {
                cmd.CommandTimeout = 6000;
            }
            try
            {
                //根据不同的情况执行存储过程
                if (bTrans)//需要进行事务控制
                {
                    //执行
                    cmd.ExecuteNonQuery();
                    //提交事务
                    trans.Commit();
                }
                else
                {
                    // With bTrans, ds is never filled, because the branch above only runs
                    // ExecuteNonQuery and commits. A SELECT run inside a transaction therefore
                    // returns nothing to ds.
                    if (ds != null)//如果提供了Dataset参数
                    {
                        //通过SqlDataAdapter来执行存储过程并填充Dataset
                        SqlDataAdapter da = new SqlDataAdapter(cmd);
                        // The adapter runs the prepared command with its parameters; passing a
                        // null ds runs the SQL as a non-query instead.
                        da.Fill(ds);
                    }
                    else//如果没有提供Dataset参数
                    {
                        //执行Sql查询并返回，不需要其他操作
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                if (bTrans)//如果需要事务控制，将事务回滚
                {
                    // Rolls back the transaction that CreateCommandSql stored for this call.
                    trans.Rollback();
                }
                throw new Exception("在执行存储过程 " + strSql + " 时：" + ex.Message);
            }
            finally
            {
                //清理command对象，断开连接
                if (cmd != null)
                {
                    cmd.Dispose();
                }
                Close();
            }
        }
        /// <summary>
        /// Returns the first result table, or null when the SQL produced no result set (for example
        /// a plain UPDATE), since Fill then adds no table. This overload never uses a transaction.
        /// </summary>
        public DataTable RunSql(string strSql, SqlParameter[] paras)
        {
            DataSet ds = new DataSet();
            RunSql(strSql, paras, ref ds, false);
            if (ds != null && ds.Tables.Count > 0)
            {
                return ds.Tables[0];
            }
            return null;
        }
        /// <summary>
        /// 执行带参数的sql语句
        /// </summary>
        /// <param name="strSql">sql语句</param>
        /// <param name="parameters">参数数组</param>
        /// <param name="bTrans">是否开启SQL事务的布尔类型变量  BC.TS.YS06191009编码</param>
        public void RunSql(string strSql, SqlParameter[] parameters, bool bTrans)
        {
            //得到一个Command对象cmd 
            SqlCommand cmd = CreateCommandSql(strSql, parameters, bTrans);
            if (strType == "3")
            {
                // Same flow as the DataSet overload without the fill. Code "7" does not get the
                // long timeout here.
                cmd.CommandTimeout = 6000;
            }
            try
            {
                //根据不同的情况执行存储过程
                if (bTrans)//需要进行事务控制
                {
                    //执行
                    cmd.ExecuteNonQuery();
                    //提交事务
                    trans.Commit();
                }
                else
                {
                    //执行Sql查询并返回，不需要其他操作
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                if (bTrans)//如果需要事务控制，将事务回滚
                {
                    trans.Rollback();
                }
                throw new Exception("在执行存储过程 " + strSql + " 时：" + ex.Message);
            }
            finally
            {
                //清理command对象，断开连接
                if (cmd != null)
                {
                    cmd.Dispose();
                }
                Close();
            }
        }

        #region 参数函数
        /// <summary>
        /// 数据库操作过程中使用的参数方法函数
        /// </summary>
        /// <param name="ParamName">参数名</param>
        /// <param name="DbType">参数类型</param>
        /// <param name="Size">参数大小</param>
        /// <returns>SqlParameter类型的值</returns>
        public SqlParameter MakeInParam(string ParamName, SqlDbType DbType, int Size, object Value)
        {//输入类型参数
            // A null Value is assigned as is. SqlClient treats a null Value as not supplied rather
            // than SQL NULL, so DBNull.Value must be passed for a database NULL.
            return MakeParam(ParamName, DbType, Size, ParameterDirection.Input, Value);
        }//输入输出类型参数
        public SqlParameter MakeInOutParam(string ParamName, SqlDbType DbType, int Size, object Value)
        {
            return MakeParam(ParamName, DbType, Size, ParameterDirection.InputOutput, Value);
        }//输出类型参数
        /// <summary>
        /// Output parameters carry no input value. Their Value is readable from the returned
        /// SqlParameter after the command has run.
        /// </summary>
        public SqlParameter MakeOutParam(string ParamName, SqlDbType DbType, int Size)
        {
            return MakeParam(ParamName, DbType, Size, ParameterDirection.Output, null);
        }//设置参数
        public SqlParameter MakeParam(string ParamName, SqlDbType DbType, Int32 Size, ParameterDirection Direction, object Value)
        {
            SqlParameter Param;
            // A Size of zero or less uses the type-only constructor and leaves the size to the
            // provider, as in MakeInParam("@id", SqlDbType.Int, 0, 5). A positive Size, such as 50
            // for NVarChar, bounds the length of the value sent.
            if (Size > 0)
                Param = new SqlParameter(ParamName, DbType, Size);
            else
                Param = new SqlParameter(ParamName, DbType);
            Param.Direction = Direction;
            // Value is assigned in every case except an Output direction with a null value, which
            // leaves Value unset until the command runs.
            if (!(Direction == ParameterDirection.Output && Value == null))
                Param.Value = Value;
            return Param;
        }
        #endregion
        #region 执行存储过程
        /// <summary>
        /// 可以执行带事务控制的存储过程
        /// </summary>
        /// <param name="procName">存储过程名字</param>
        /// <param name="parameters">存储过程输入或输出参数值</param>
        /// <param name="bTrans">是非需要进行事务控制？</param>
        ///  <param name="ds">要填充的Dataset对象</param>
        public void RunProc(string procName, SqlParameter[] parameters, ref DataSet ds, bool bTrans)
        {
            //得到一个Command对象cmd 
            SqlCommand cmd = CreateCommand(procName, parameters, bTrans);
            if (strType == "3")
            {
                cmd.CommandTimeout = 6000;
            }
            // This assignment overrides the type-3 value above, so every call of this overload
            // waits up to 8000 seconds whatever the code.
            cmd.CommandTimeout = 8000;
            try
            {
                //根据不同的情况执行存储过程
                if (bTrans)//需要进行事务控制
                {
                    //执行
                    cmd.ExecuteNonQuery();
                    //提交事务
                    trans.Commit();
                }
                else
                {
                    // As in the RunSql DataSet overload, bTrans skips the fill, so result sets of
                    // a transactional procedure are discarded.
                    if (ds != null)//如果提供了Dataset参数
                    {
                        //通过SqlDataAdapter来执行存储过程并填充Dataset
                        SqlDataAdapter da = new SqlDataAdapter(cmd);
                        da.Fill(ds);
                    }
                    else//如果没有提供Dataset参数
                    {
                        //通过Command执行存储过程，不需要其他操作
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                if (bTrans)//如果需要事务控制，将事务回滚
                {
                    trans.Rollback();
                }
                throw new Exception("在执行存储过程 " + procName + " 时：" + ex.Message);
            }
            finally
            {
                //清理command对象，断开连接
                if (cmd != null)
                {
                    cmd.Dispose();
                }
                Close();
            }
        }
        public void RunProc(string procName, SqlParameter[] parameters, bool bTrans)
        {
            //得到一个Command对象cmd 
            SqlCommand cmd = CreateCommand(procName, parameters, bTrans);
            // This overload has no 8000-second override: code "3" waits 6000 seconds and other
            // codes keep the default.
            if (strType == "3")
            {
                cmd.CommandTimeout = 6000;
            }
            try
            {
                //根据不同的情况执行存储过程
                if (bTrans)//需要进行事务控制
                {
                    //执行
                    cmd.ExecuteNonQuery();
                    //提交事务
                    trans.Commit();
                }
                else
                {
                    //通过Command执行存储过程，不需要其他操作
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                if (bTrans)//如果需要事务控制，将事务回滚
                {
                    trans.Rollback();
                }
                throw new Exception("在执行存储过程 " + procName + " 时：" + ex.Message);
            }
            finally
            {
                //清理command对象，断开连接
                if (cmd != null)
                {
                    cmd.Dispose();
                }
                Close();
            }
        }
        #endregion

        public object RunSqlScalar(string sqltext, SqlParameter[] paras)
        {
            // Always runs without a transaction, so the shared trans field is left untouched.
            SqlCommand cmd = CreateCommandSql(sqltext, paras, false);
            if (strType == "3")
            {
                cmd.CommandTimeout = 6000;
            }
            //要返回的值
            object ret = null;
            try
            {
                // ExecuteScalar returns the first column of the first row. It returns null when
                // there are no rows and DBNull.Value when that cell is SQL NULL, so callers must
                // check for both.
                ret = cmd.ExecuteScalar();
            }
            catch (Exception err)
            {
                throw err;
            }
            finally
            {
                if (cmd != null)
                    cmd.Dispose();
                // The connection is closed on failure too, before the exception reaches the
                // caller.
                Close();
            }
            return ret;
        }
    }


}
