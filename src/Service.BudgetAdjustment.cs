/*
 * Applies budget adjustments to the monthly amount columns of ekp_budget_table from a JSON POST
 * body, and answers with a JSON object written straight to the HTTP response.
 * Set_Insert_EkpBudgeTable reads and checks the body, then branches on index. Index 5 moves
 * amounts between months through repeated update_st calls, each a separate ekp_budget_table_update
 * procedure call. Every other index builds one SQL batch of inserts and updates and runs it in a
 * single RunSql call, with every quoted value passed through EscapeSqlLiteral. Missing fields,
 * parse errors and database errors all end as IsSuccess false, with the message in msg.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.Services;
using System.Web.Configuration;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Microsoft.Dynamics.BusinessConnectorNet;
using System.Data.SqlClient;
using Newtonsoft.Json;
using autoLinkDataBase;
using System.Text;
using Newtonsoft.Json.Linq;

public partial class Service : System.Web.Services.WebService
{
    /// <summary>
    /// Packs the eight request-header values into a new dictionary, keyed by the parameter names.
    /// unlockSAP posts the same key set as IS_REQ. Null arguments are stored as null values rather
    /// than skipped.
    /// </summary>
    public Dictionary<string, object> GetIsReq(string REQKEYID, string MESSAGEID, string SNDPRN, string RCVPRN, string REQUSER, string NOTE1, string NOTE2, string NOTE3)
    {
        Dictionary<string, object> result = new Dictionary<string, object>();
        result.Add("REQKEYID", REQKEYID);
        result.Add("MESSAGEID", MESSAGEID);
        result.Add("SNDPRN", SNDPRN);
        result.Add("RCVPRN", RCVPRN);
        result.Add("REQUSER", REQUSER);
        result.Add("NOTE1", NOTE1);
        result.Add("NOTE2", NOTE2);
        result.Add("NOTE3", NOTE3);
        return result;
    }
	
	 /// <summary>
	 /// Reads the raw request body as UTF-8 JSON instead of taking SOAP parameters, so callers post
	 /// a plain JSON object. Company, index, FdKostlNew, FdGjahr and Array are always required, and
	 /// FdKostl and FdBelnr are required unless index is 5; jine and Month are optional. The reply
	 /// always carries Parms, IsSuccess and msg.
	 /// </summary>
	 [WebMethod(Description = "FA6预算调整申请")]
    public string Set_Insert_EkpBudgeTable()
    {
        string json = "";
        Dictionary<string, object> result = new Dictionary<string, object>();
        bool issucceed = true;
        string mes = "";
        //1.首先获取application/json POST数据
        try
        {
            System.IO.Stream s = System.Web.HttpContext.Current.Request.InputStream;
            byte[] b = new byte[s.Length];
            s.Read(b, 0, (int)s.Length);
            json = System.Text.Encoding.UTF8.GetString(b);
			Dictionary<string, object> Parms = (Dictionary<string, object>)JsonConvert.DeserializeObject(json, typeof(Dictionary<string, object>));
			// The raw body is echoed back under Parms before any check, so it appears in the reply
			// even when validation fails.
			result.Add("Parms", json);
            string Company = "";
			string FdKostl = "";
			string FdBelnr = "";
			string FdGjahr = "";
			// index is parsed as a double and compared only with 5, 1 and 2. Every other value,
			// for example 3, takes the transfer-out branch.
			double index = 0;
			string jine = "0";
			string FdKostlNew = "";
			string jineNew = "0";
			int Month = 0;
			int MonthTable = 0;
			Database database = new Database();
            if (Parms.ContainsKey("Company"))
            {
                Company = Parms["Company"].ToString();
            }
            else
            {
                throw (new Exception("没有传入公司"));
            }
            if (Parms.ContainsKey("index"))
            {
                index = Convert.ToDouble(Parms["index"].ToString());
            }
            else
            {
                throw (new Exception("没有传入是否新增"));
            }
			if (Parms.ContainsKey("FdKostlNew"))
			{
				FdKostlNew = Parms["FdKostlNew"].ToString();
			}
			else
			{
				throw (new Exception("没有传入转入成本中心"));
			}
			// Only the transfer-out statement uses the top-level FdKostl and FdBelnr, so the
			// month-move mode (index 5) skips them and takes FdBelnr from each array item instead.
			if(index != 5){
				if (Parms.ContainsKey("FdKostl"))
				{
					FdKostl = Parms["FdKostl"].ToString();
				}
				else
				{
					throw (new Exception("没有传入转出成本中心"));
				}
				if (Parms.ContainsKey("FdBelnr"))
				{
					FdBelnr = Parms["FdBelnr"].ToString();
				}
				else
				{
					throw (new Exception("没有传入科目代码"));
				}
			}
			if (Parms.ContainsKey("FdGjahr"))
            {
                FdGjahr = Parms["FdGjahr"].ToString();
            }
            else
            {
                throw (new Exception("没有传入申请日期"));
            }
            // When jine is absent it stays "0", so the transfer-out statement subtracts 0.00.
            if (Parms.ContainsKey("jine"))
            {
                jine = Parms["jine"].ToString();
            }
			  if (Parms.ContainsKey("Month"))
            {
                MonthTable = Convert.ToInt32(Parms["Month"].ToString());
            }
			JArray jsonArr = new JArray();
			if (Parms.ContainsKey("Array"))
            {
                // A value under Array that is not a JSON array makes this cast throw, which is
                // reported as a failure like a missing key.
                jsonArr = (JArray)Parms["Array"];
            }
            else
            {
                throw (new Exception("明细表科目没传"));
            }

            database.Type = "11";
                                         string sql = "";
                                         string sqlDetail = "";
			// For each item, the amount leaves the item's month and lands in MonthTable on the
			// FdKostlNew row for the item's FdBelnr. With item Month 2, jine 100 and MonthTable 5,
			// update_st first adds -100 to month 2, then +100 to month 5. If neither the item nor
			// the header has a Month, both calls hit the FdGjahr month and cancel out.
			if(index == 5)
			{
				if(MonthTable == 0)
				{
					MonthTable = Convert.ToDateTime(FdGjahr).Month;
				}
				for(int i = 0; i<jsonArr.Count; i++){
										JObject jo = (JObject)jsonArr[i];
										FdBelnr = "";
									 if (jo.Property("FdBelnr") != null)
										{
											 FdBelnr = jo["FdBelnr"].ToString();
										}
										Month = Convert.ToDateTime(FdGjahr).Month;
										if (jo.Property("Month") != null)
										{
											 Month = Convert.ToInt32(jo["Month"].ToString());
										}
										jineNew = "0";
										if (jo.Property("jine") != null)
										{
											 jineNew = jo["jine"].ToString();
										}
										update_st(Company, FdKostlNew, FdBelnr, Convert.ToDateTime(FdGjahr).Year, Month, -Convert.ToDecimal(jineNew), ref mes);
										// A non-empty mes is the failure signal from update_st.
										// The loop stops at the first one, and procedure calls
										// already made for earlier items are not reverted here.
										if(mes.Length > 0)
										{
											issucceed = false;
											break;
										}
										update_st(Company, FdKostlNew, FdBelnr, Convert.ToDateTime(FdGjahr).Year, MonthTable, Convert.ToDecimal(jineNew), ref mes);
										if(mes.Length > 0)
										{
											issucceed = false;
											break;
										}
				}
			}	else {
			// Index 1 or 2 only ensures that a target row exists for each item. The NOT EXISTS
			// guard keeps a repeated insert with the same fd_company, fd_kostl, fd_belnr and
			// fd_gjahr from adding a duplicate.
			if (index == 1 || index == 2)
			{
				for(int i = 0; i<jsonArr.Count; i++){
										JObject jo = (JObject)jsonArr[i];
										FdBelnr = "";
							 if (jo.Property("FdBelnr") != null)
									{
										 FdBelnr = jo["FdBelnr"].ToString();
										}
							 // fd_gjahr stores only the year that SQL Server's CAST extracts from
							 // FdGjahr, so any date string the server can cast works here.
							 sql += @"INSERT INTO [dbo].[ekp_budget_table]
                                    ([fd_company],
                                    [fd_kostl],
                                    [fd_belnr],
                                    [fd_gjahr])
                                    select '"+EscapeSqlLiteral(Company) +@"' ,
                                    '" + EscapeSqlLiteral(FdKostlNew) + @"',
                                    '" + EscapeSqlLiteral(FdBelnr) + @"',
                                    YEAR(CAST('"+EscapeSqlLiteral(FdGjahr)+@"' AS DATETIME))
                                    where not exists (select 1 from 
                                    ekp_budget_table where
                                    [fd_company] = '"+EscapeSqlLiteral(Company)+@"'
                                    and [fd_kostl] = '" + EscapeSqlLiteral(FdKostlNew) + @"'
                                    and [fd_belnr] = '" + EscapeSqlLiteral(FdBelnr) + @"'
                                    and [fd_gjahr] = YEAR(CAST('" + EscapeSqlLiteral(FdGjahr) + @"' AS DATETIME))) ;";
						}
			}else{
			// Every other index subtracts jine from one month of the row named by the top-level
			// FdKostl and FdBelnr. Each CASE compares the same MonthTable with a fixed month, so
			// only one column changes. MonthTable 3 subtracts jine from fd_amount_march and 0.0
			// from the other eleven columns; a value outside 1 to 12 changes no column.
			if(MonthTable == 0)
			{
				MonthTable = Convert.ToDateTime(FdGjahr).Month;
			}
				// fd_company is bound as @fd_company while the other values are escaped literals;
				// the parameter itself is supplied by the RunSql call below.
				sql = @"update ekp_budget_table set   
						fd_amount_january = fd_amount_january - case "+MonthTable+@" when 1 then CAST( '"+EscapeSqlLiteral(jine)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_february = fd_amount_february - case "+MonthTable+@" when 2 then CAST( '"+EscapeSqlLiteral(jine)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_march = fd_amount_march - case "+MonthTable+@" when 3 then CAST( '"+EscapeSqlLiteral(jine)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_april = fd_amount_april - case "+MonthTable+@" when 4 then CAST( '"+EscapeSqlLiteral(jine)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_may = fd_amount_may - case "+MonthTable+@" when 5 then CAST( '"+EscapeSqlLiteral(jine)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_june = fd_amount_june - case "+MonthTable+@" when 6 then CAST( '"+EscapeSqlLiteral(jine)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_july = fd_amount_july - case "+MonthTable+@" when 7 then CAST( '"+EscapeSqlLiteral(jine)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_august = fd_amount_august - case "+MonthTable+@" when 8 then CAST( '"+EscapeSqlLiteral(jine)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_september = fd_amount_september - case "+MonthTable+@" when 9 then CAST( '"+EscapeSqlLiteral(jine)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_october = fd_amount_october - case "+MonthTable+@" when 10 then CAST( '"+EscapeSqlLiteral(jine)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_november = fd_amount_november - case "+MonthTable+@" when 11 then CAST( '"+EscapeSqlLiteral(jine)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_december = fd_amount_december - case "+MonthTable+@" when 12 then CAST( '"+EscapeSqlLiteral(jine)+@"' AS decimal(18,2)) else 0.0 end    
						where fd_company = @fd_company and fd_kostl ='"+EscapeSqlLiteral(FdKostl)+@"' and fd_belnr = '"+EscapeSqlLiteral(FdBelnr)+@"' and fd_gjahr = YEAR(CAST('"+EscapeSqlLiteral(FdGjahr)+@"' AS DATETIME)) ;";
			}
				// This loop runs for every index except 5, after either branch above. For index 1
				// and 2 it therefore repeats the same inserts, and the NOT EXISTS guard turns the
				// repeats into no-ops.
				for(int i = 0; i<jsonArr.Count; i++){
										JObject jo = (JObject)jsonArr[i];
                                         FdBelnr = "";
									 if (jo.Property("FdBelnr") != null)
										{
											 FdBelnr = jo["FdBelnr"].ToString();
										}
										Month = 0;
										if (jo.Property("Month") != null)
										{
											 Month = Convert.ToInt32(jo["Month"].ToString());
										}
										jineNew = "0";
										if (jo.Property("jine") != null)
										{
											 jineNew = jo["jine"].ToString();
										}
									sqlDetail += @"INSERT INTO [dbo].[ekp_budget_table]
                                    ([fd_company],
                                    [fd_kostl],
                                    [fd_belnr],
                                    [fd_gjahr])
                                    select '"+EscapeSqlLiteral(Company) +@"' ,
                                    '" + EscapeSqlLiteral(FdKostlNew) + @"',
                                    '" + EscapeSqlLiteral(FdBelnr) + @"',
                                    YEAR(CAST('"+EscapeSqlLiteral(FdGjahr)+@"' AS DATETIME))
                                    where not exists (select 1 from 
                                    ekp_budget_table where
                                    [fd_company] = '"+EscapeSqlLiteral(Company)+@"'
                                    and [fd_kostl] = '" + EscapeSqlLiteral(FdKostlNew) + @"'
                                    and [fd_belnr] = '" + EscapeSqlLiteral(FdBelnr) + @"'
                                    and [fd_gjahr] = YEAR(CAST('" + EscapeSqlLiteral(FdGjahr) + @"' AS DATETIME))) ;";
									// An item Month of 0 counts as missing and falls back to the
									// FdGjahr month.
									if(Month == 0)
									{
										Month = Convert.ToDateTime(FdGjahr).Month;
									}
									// Adds each item's jine to one month of the FdKostlNew row.
									// The insert just before it must stay first in the batch, or a
									// new row would not yet exist when this update runs.
									sqlDetail += @"update ekp_budget_table set   
						fd_amount_january = fd_amount_january + case "+Month+@" when 1 then CAST( '"+EscapeSqlLiteral(jineNew)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_february = fd_amount_february + case "+Month+@" when 2 then CAST( '"+EscapeSqlLiteral(jineNew)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_march = fd_amount_march + case "+Month+@" when 3 then CAST( '"+EscapeSqlLiteral(jineNew)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_april = fd_amount_april + case "+Month+@" when 4 then CAST( '"+EscapeSqlLiteral(jineNew)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_may = fd_amount_may + case "+Month+@" when 5 then CAST( '"+EscapeSqlLiteral(jineNew)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_june = fd_amount_june + case "+Month+@" when 6 then CAST( '"+EscapeSqlLiteral(jineNew)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_july = fd_amount_july + case "+Month+@" when 7 then CAST( '"+EscapeSqlLiteral(jineNew)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_august = fd_amount_august + case "+Month+@" when 8 then CAST( '"+EscapeSqlLiteral(jineNew)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_september = fd_amount_september + case "+Month+@" when 9 then CAST( '"+EscapeSqlLiteral(jineNew)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_october = fd_amount_october + case "+Month+@" when 10 then CAST( '"+EscapeSqlLiteral(jineNew)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_november = fd_amount_november + case "+Month+@" when 11 then CAST( '"+EscapeSqlLiteral(jineNew)+@"' AS decimal(18,2)) else 0.0 end,    
						fd_amount_december = fd_amount_december + case "+Month+@" when 12 then CAST( '"+EscapeSqlLiteral(jineNew)+@"' AS decimal(18,2)) else 0.0 end    
						where fd_company = @fd_company and fd_kostl = '" + EscapeSqlLiteral(FdKostlNew) + @"' and fd_belnr = '" + EscapeSqlLiteral(FdBelnr) + @"' and fd_gjahr = YEAR(CAST('"+EscapeSqlLiteral(FdGjahr)+@"' AS DATETIME)) ;";
				}
			//转出与各明细的转入在同一事务中执行
			database.RunSql(sql + sqlDetail, new SqlParameter[] { database.MakeInParam("@fd_company", SqlDbType.NVarChar, 50, Company) }, true);
				
			}
        }
        catch (Exception ex)
        {
            mes = ex.Message;
            issucceed = false;
        }
        result.Add("IsSuccess", issucceed);
        result.Add("msg", mes);
        string JsonStr = JsonConvert.SerializeObject(result);
        // The JSON is written and the response ended here, so the client receives this object
        // rather than a SOAP envelope. Response.End stops the request, which means the return
        // below is not what the client gets.
        Context.Response.ContentEncoding = Encoding.GetEncoding("UTF-8");
        Context.Response.ContentType = "application/json; charset=utf-8";
        Context.Response.Write(JsonStr);
        Context.Response.End();
        //把数据返回为json格式
        return JsonStr;
    }

    /// <summary>
    /// Doubles every single quote so that a value cannot close the surrounding '...' literal; a'b
    /// becomes a''b. Null stays null, and concatenation turns it into an empty string.
    /// </summary>
    private static string EscapeSqlLiteral(string value)
    {
        return value == null ? null : value.Replace("'", "''");
    }
	
	
    /// <summary>
    /// 此方式为fa6对预算表进行修改
    /// </summary>
    public void update_st(string Company, string FdKostl, string FdBelnr, int fd_gjahr, int MonthTable, decimal jineNew, ref string mes)
        {
            // Runs ekp_budget_table_update once with a signed amount for a single year and month.
            // The caller passes a negative amount to take money out and a positive one to add it.
            // The connection Type is the same as in the caller's batch path.
            Database database = new Database();
            database.Type = "11";
            //添加存储过程的参数部分，一定要注意的是out参数使用的MakeOutParam方法。
            SqlParameter[] iDBParameter = 
            {
                                      database.MakeOutParam("@mes",SqlDbType.NVarChar,50),
                                      database.MakeInParam("@fd_company",SqlDbType.NVarChar,50,Company),
                                      database.MakeInParam("@fd_kostl",SqlDbType.NVarChar,50,FdKostl),
                                      database.MakeInParam("@fd_belnr",SqlDbType.NVarChar,50,FdBelnr),
									  database.MakeInParam("@fd_gjahr",SqlDbType.Int,4,fd_gjahr),
                                      database.MakeInParam("@month",SqlDbType.Int,4,MonthTable),
                                      database.MakeInParam("@jine",SqlDbType.Decimal,50,jineNew)
            };
            //执行存储过程
            try
            {
                // @mes is the first array element, so index 0 reads it back after the call. An
                // empty procedure message means success to the caller, and a null output reads as
                // empty.
                database.RunProc("ekp_budget_table_update", iDBParameter, false);
                mes = iDBParameter[0].Value.ToString();
            }
            catch (Exception e)
            {
                // Exceptions are turned into mes instead of being thrown, so the caller's
                // non-empty check covers both procedure-reported failures and runtime failures.
                mes = e.Message;
            }
        }
}
