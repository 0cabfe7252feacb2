/*
 * Wraps Dynamics AX Business Connector sessions so the rest of the program can call a table
 * method, insert a record, insert a purchase requisition line, or update a record found by up to
 * three key fields. Every public method opens its own Axapta session under one service account and
 * picks the client configuration file from the company code. It then does one piece of work and
 * logs off, so no session or record is shared between calls. Writes run between TTSBegin and
 * either TTSCommit or TTSAbort and report a bool, while the Call overloads rethrow failures.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.Dynamics.BusinessConnectorNet;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Each company code maps to its own .axc client configuration, and the same chain of company
/// checks is repeated in every method that logs on, so adding a company means editing every chain.
/// </summary>
public class AXhelp
{
    /// <summary>
    /// AX 服务账号 oa_user 的密码（Web.config appSettings 的 AxPassword）
    /// </summary>
    private static string Password { get { return System.Configuration.ConfigurationManager.AppSettings["AxPassword"]; } }

    /// <summary>
    /// Takes company last, unlike the main overload, and passes an explicit null so the main
    /// overload takes its parameterless rec.Call branch.
    /// </summary>
    public static object Call(string tableName, string callName,string company)
    {
        return Call(company, tableName, callName, null);
    }

    /// <summary>
    /// 自动化调用AX
    /// </summary>
    /// <param name="tableName">类名</param>
    /// <param name="callName">调用方法名</param>
    /// <param name="parmList">参数</param>
    /// <returns></returns>
    public static object Call(string company, string tableName, string callName, params object[] parmList)
    {
        object iRetVal = null;
        Axapta ax = new Axapta();
        NetworkCredential _creden = new NetworkCredential("oa_user", Password, "corp.example");
        try
        {
            // Company codes are compared case-sensitively; for a code outside this chain no
            // LogonAs is made before the record is created.
            if (company == "hxdz")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\CRP.axc");
            }
            else if (company == "hxhy")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\HXHY.axc");
            }
            else if (company == "jxhx")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\JXHX.axc");
            }

            else if (company == "hhgd")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\HHGD.axc");
            }
            else if (company == "jmhh")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\JMHH.axc");
            }
            else if (company == "Test")
            {
                // Test is an alias: it logs on to company hxdz through Test.axc, so callers
                // passing Test act on hxdz data.
                company = "hxdz";
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\Test.axc");
            }
            else if (company == "jmhy")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\JMHY.axc");
            }
            // callName must be a method of this table's record; the using block disposes the
            // record before Logoff runs.
            using (AxaptaRecord rec = ax.CreateAxaptaRecord(tableName))
            {
                // parmList is null only when null is passed explicitly or the short overload is
                // used; a params call with no extra arguments gives an empty array and takes the
                // else branch.
                if (parmList == null)
                {
                    iRetVal = rec.Call(callName);
                }
                else
                {
                    iRetVal = rec.Call(callName, parmList);
                }
            }
            ax.Logoff();
        }
        catch (Exception ex)
        {
            iRetVal = "";
            // Logoff runs before rethrowing, and the new Exception keeps only the message, so
            // callers cannot catch Business Connector exception types here.
            ax.Logoff();
            throw new Exception(ex.Message);
        }
        return iRetVal;
    }
    /// <summary>
    /// Same as the main Call, but it always logs on through TEST.axc with the company passed as is
    /// and no Test alias rewrite.
    /// </summary>
    public static object Call(int testServer,string company, string tableName, string callName, params object[] parmList)
    {
        object iRetVal = null;
        Axapta ax = new Axapta();
        NetworkCredential _creden = new NetworkCredential("oa_user", Password, "corp.example");
        try
        {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\TEST.axc");
            using (AxaptaRecord rec = ax.CreateAxaptaRecord(tableName))
            {
                if (parmList == null)
                {
                    iRetVal = rec.Call(callName);
                }
                else
                {

                    iRetVal = rec.Call(callName, parmList);
                }
            }
            ax.Logoff();
        }
        catch (Exception ex)
        {

            ax.Logoff();
            throw new Exception(ex.Message);
        }
        return iRetVal;
    }

    /// <summary>
    /// AX-新增
    /// </summary>
    /// <param name="tableName"></param>
    /// <param name="dict"></param>
    /// <returns></returns>
    public static bool Create(string tableName, IDictionary<string, object> dict,string company)
    {
        // Returns true only after Insert and TTSCommit both ran; a failed ValidateWrite or any
        // exception, including one from logon, leaves false and is not rethrown.
        bool isSucc = false;
        Axapta ax = new Axapta();
        NetworkCredential _creden = new NetworkCredential("oa_user", Password, "corp.example");
        try
        {
            if (company == "hxdz")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\CRP.axc");
            }
            else if (company == "hxhy")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\HXHY.axc");
            }
            else if (company == "jxhx")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\JXHX.axc");
            }
            else if (company == "hhgd")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\HHGD.axc");
            }
            else if (company == "jmhh")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\JMHH.axc");
            }
            else if (company == "jmhy")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\JMHY.axc");
            }
            else if (company == "Test")
            {  
                company = "hxdz";
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\Test.axc");
            }
            IEnumerator<KeyValuePair<string, object>> ie = dict.GetEnumerator();
            using (AxaptaRecord rec = ax.CreateAxaptaRecord(tableName))
            {
                // The transaction opens before any field is written so that TTSAbort in the else
                // branch can roll the attempt back.
                ax.TTSBegin();
                 // Clear then InitValue resets the buffer to the table defaults; the dict entries
                 // written afterwards overwrite those defaults.
                 rec.Clear();
                 rec.InitValue();
                 while (ie.MoveNext())
                 {
                     string key = ie.Current.Key;
                     object value = ie.Current.Value;
                     rec.set_Field(key, value);
                 }
                 // Only a record that passes the table's ValidateWrite is inserted and committed.
                 if (rec.ValidateWrite())
                 {
                     rec.Insert();
                     ax.TTSCommit();
                     isSucc = true;
                 }
                 else
                 {
                     ax.TTSAbort(); //异常撤销数据
                 }
            }
           
            ax.Logoff();
        }
        catch (Exception ex)
    {   
    
            ax.Logoff();
        }
        return isSucc;
        
    }

    /// <summary>
    /// Inserts one PurchReqLine: the header comes from requisition PurchReqId through
    /// initFromPurchReqTable_A, and item, line number, quantity and locations come through
    /// initInventItem_AAB. Then dict overrides any field. initInventItem_AAB receives wMSLocationId
    /// before InventLocationId, the reverse of this method's parameter order.
    /// </summary>
    public static bool PurchReqLine_create(IDictionary<string, object> dict, string company, string PurchReqId, string ItemId, decimal PurchQty, 
        string InventLocationId, string wMSLocationId, decimal lineNum)
    {
        bool isSucc = false;
        Axapta ax = new Axapta();
        NetworkCredential _creden = new NetworkCredential("oa_user", Password, "corp.example");
        try
        {
            if (company == "hxdz")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\CRP.axc");
            }
            else if (company == "hxhy")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\HXHY.axc");
            }
            else if (company == "jxhx")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\JXHX.axc");
            }
            else if (company == "hhgd")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\HHGD.axc");
            }
            else if (company == "jmhh")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\JMHH.axc");
            }
            else if (company == "jmhy")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\JMHY.axc");
            }
            else if (company == "Test")
            {
                company = "hxdz";
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\Test.axc");
            }
            IEnumerator<KeyValuePair<string, object>> ie = dict.GetEnumerator();
            using (AxaptaRecord rec = ax.CreateAxaptaRecord("PurchReqLine"))
            {
                ax.TTSBegin();
                rec.Clear();
                rec.InitValue();
                // Order matters: header first, then item data, then dict, so each later step can
                // overwrite fields set by an earlier one.
                rec.Call("initFromPurchReqTable_A", PurchReqId);
                rec.Call("initInventItem_AAB", ItemId, lineNum, PurchQty,
                    wMSLocationId, InventLocationId);
         
                while (ie.MoveNext())
                {
                    string key = ie.Current.Key;
                    object value = ie.Current.Value;
                    rec.set_Field(key, value);
                }
                // Runs after dict is applied, so CNY is used only when neither the header copy nor
                // dict left a currency.
                if (rec.get_Field("CurrencyCode").ToString() == "")
                {
                    rec.set_Field("CurrencyCode", "CNY");
                }

                rec.get_Field("InventDimId").ToString();
                rec.get_Field("PurchQty").ToString();
                rec.get_Field("PurchPrice").ToString();
                rec.get_Field("LineAmount").ToString();
                if (rec.ValidateWrite())
                {
                    rec.Insert();
                    ax.TTSCommit();
                    isSucc = true;
                }
                else
                {
                    ax.TTSAbort(); //异常撤销数据
                }
            }

            ax.Logoff();
        }
        catch (Exception ex)
        {

            ax.Logoff();
        }
        return isSucc;

    }

    /// <summary>
    /// Same as PurchReqLine_create, plus a dimension value written to Dimension[2] after item
    /// initialisation; an empty dimension leaves whatever initialisation put there.
    /// </summary>
    public static bool PurchReqLine_create_A(IDictionary<string, object> dict, string company, string PurchReqId, string ItemId, decimal PurchQty,
       string InventLocationId, string wMSLocationId, decimal lineNum, string dimension)
    {
        bool isSucc = false;
        Axapta ax = new Axapta();
        NetworkCredential _creden = new NetworkCredential("oa_user", Password, "corp.example");
        try
        {
            if (company == "hxdz")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\CRP.axc");
            }
            else if (company == "hxhy")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\HXHY.axc");
            }
            else if (company == "jxhx")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\JXHX.axc");
            }
            else if (company == "hhgd")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\HHGD.axc");
            }
            else if (company == "jmhh")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\JMHH.axc");
            }
            else if (company == "jmhy")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\JMHY.axc");
            }
            else if (company == "Test")
            {
                company = "hxdz";
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\Test.axc");
            }
            IEnumerator<KeyValuePair<string, object>> ie = dict.GetEnumerator();
            using (AxaptaRecord rec = ax.CreateAxaptaRecord("PurchReqLine"))
            {
                ax.TTSBegin();
                rec.Clear();
                rec.InitValue();
                rec.Call("initFromPurchReqTable_A", PurchReqId);
                rec.Call("initInventItem_AAB", ItemId, lineNum, PurchQty,
                    wMSLocationId, InventLocationId);
                // Set before dict is applied, so a Dimension[2] entry in dict wins over the
                // dimension argument.
                if (dimension != "")
                {
                    rec.set_Field("Dimension[2]", dimension);
                }
                while (ie.MoveNext())
                {
                    string key = ie.Current.Key;
                    object value = ie.Current.Value;
                    rec.set_Field(key, value);
                }
                if (rec.get_Field("CurrencyCode").ToString() == "")
                {
                    rec.set_Field("CurrencyCode", "CNY");
                }

                rec.get_Field("PurchQty").ToString();
                rec.get_Field("PurchPrice").ToString();
                rec.get_Field("LineAmount").ToString();
                if (rec.ValidateWrite())
                {
                    rec.Insert();
                    ax.TTSCommit();
                    isSucc = true;
                }
                else
                {
                    ax.TTSAbort(); //异常撤销数据
                }
            }

            ax.Logoff();
        }
        catch (Exception ex)
        {

            ax.Logoff();
        }
        return isSucc;

    }

    /// <summary>
    /// Only checks that logon to hxhy through HXHY.axc works, returning the exception message on
    /// failure and the success text otherwise; no record is read or written.
    /// </summary>
    public static string test()
    {
        Axapta ax = new Axapta();
        NetworkCredential _creden = new NetworkCredential("oa_user", Password, "corp.example");
        try
        {
            ax.LogonAs("oa_user", "corp.example", _creden, "hxhy", null, null,@"C:\HXHY.axc");
        }
        catch (Exception ex)
        {

            return ex.Message;
        }
        return "登陆成功";

    }
    /// <summary>
    /// Same logon check for hhgd through HHGD.axc.
    /// </summary>
    public static string testHHGD()
    {
        Axapta ax = new Axapta();
        NetworkCredential _creden = new NetworkCredential("oa_user", Password, "corp.example");
        try
        {
            ax.LogonAs("oa_user", "corp.example", _creden, "hhgd", null, null, @"C:\HHGD.axc");
        }
        catch (Exception ex)
        {

            return ex.Message;
        }
        return "登陆成功";

    }
    /// <summary>
    /// Same logon check for jmhy through JMHY.axc.
    /// </summary>
    public static string testJMHY()
    {
        Axapta ax = new Axapta();
        NetworkCredential _creden = new NetworkCredential("oa_user", Password, "corp.example");
        try
        {
            ax.LogonAs("oa_user", "corp.example", _creden, "jmhy", null, null, @"C:\JMHY.axc");
        }
        catch (Exception ex)
        {

            return ex.Message;
        }
        return "登陆成功";

    }

    /// <summary>
    /// AX-更新
    /// </summary>
    /// <param name="tableName"></param>
    /// <param name="pkey"></param>
    /// <param name="where"></param>
    /// <param name="dict"></param>
    /// <returns></returns>
    public static bool Update(string company, string tableName, string pkey1, string where1,string pkey2,string where2,string pkey3,string where3, IDictionary<string, object> dict)
    {
        // Selects a record forupdate using up to three key/value pairs, writes every dict entry
        // into it, and updates it inside a transaction; returns false when nothing matches or on
        // any exception.
        bool isSucc = false;

        Axapta ax = new Axapta();
        NetworkCredential _creden = new NetworkCredential("oa_user", Password, "corp.example");
        try
        {
            if (company == "hxdz")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\CRP.axc");
            }
            else if (company == "hxhy")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\HXHY.axc");
            }
            else if (company == "jxhx")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\JXHX.axc");
            }
            else if (company == "hhgd")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\HHGD.axc");
            }
            else if (company == "jmhh")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\JMHH.axc");
            }
            else if (company == "jmhy")
            {
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\JMHY.axc");
            }
            else if (company == "Test")
            {
                company = "hxdz";
                ax.LogonAs("oa_user", "corp.example", _creden, company, null, null, @"C:\Test.axc");
            }
            


            IEnumerator<KeyValuePair<string, object>> ie = dict.GetEnumerator();
            using (AxaptaRecord rec = ax.CreateAxaptaRecord(tableName))
            {
                string strSql = string.Empty;
                ax.TTSBegin();
                // A non-null pkey3 uses all three pairs, otherwise a non-null pkey2 uses two,
                // otherwise only the first. where1 is always quoted as text, while where2 and
                // where3 go through Literal and stay bare when numeric.
                if (pkey3 != null)
                {
                    // With pkey3 set but pkey2 null, FieldName(null) throws, the catch logs off
                    // and the method returns false.
                    strSql = string.Format("select forupdate * from %1 where %1.{0} == '{1}' && %1.{2} == {3} && %1.{4} == {5}", FieldName(pkey1), EscapeValue(where1), FieldName(pkey2), Literal(where2), FieldName(pkey3), Literal(where3));
                }
                else if (pkey2 != null)
                {
                    // Example: pkey1 PurchReqId, where1 PR-001, pkey2 LineNum, where2 3 give
                    // select forupdate * from %1 where %1.PurchReqId == 'PR-001' && %1.LineNum ==
                    // 3.
                    strSql = string.Format("select forupdate * from %1 where %1.{0} == '{1}' && %1.{2} == {3}", FieldName(pkey1), EscapeValue(where1), FieldName(pkey2), Literal(where2));
                }
                else
                {
                    strSql = string.Format("select forupdate * from %1 where %1.{0} == '{1}'", FieldName(pkey1), EscapeValue(where1));
                }
                
                // In a statement passed to ExecuteStmt, %1 stands for this record's table;
                // forupdate inside the open transaction lets the selected row be updated.
                rec.ExecuteStmt(strSql);
                
                
                // When nothing matched, no field is written, the transaction is aborted and false
                // is returned.
                if (rec.Found)
                {
                    //轮询设置每一个字段的值
                    while (ie.MoveNext())
                    {
                        string key = ie.Current.Key;
                        object value = ie.Current.Value;
                        rec.set_Field(key, value);
                    }

                    rec.Update();
                    ax.TTSCommit();
                    isSucc = true;
                }
                else
                {
                    ax.TTSAbort();
                }

            }
            ax.Logoff();
        }
        catch (Exception ex)
        {
            
            ax.Logoff();
        }
        return isSucc;
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped; the reverse order would double the
    /// backslash just added to each quote. Example: O'Neil becomes O\'Neil and a\b becomes a\\b.
    /// </summary>
    private static string EscapeValue(string value)
    {
        if (value == null) return null;
        return value.Replace("\\", "\\\\").Replace("'", "\\'");
    }

    /// <summary>
    /// X++ 语句中的值：数字原样，其余加引号并转义
    /// </summary>
    private static string Literal(string value)
    {
        // Only an optional sign and decimal point are accepted in invariant culture: -12.5 stays
        // bare, while 1,000, 1e5 or a value with spaces is quoted. Null fails the parse and
        // becomes '' because EscapeValue returns null.
        decimal number;
        return decimal.TryParse(value, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out number) ? value : "'" + EscapeValue(value) + "'";
    }

    /// <summary>
    /// X++ 语句中的字段名：只能是字段名（如 PurchReqId、Dimension[2]）
    /// </summary>
    private static string FieldName(string name)
    {
        // Allows one identifier optionally followed by one bracketed index, so anything with
        // spaces, quotes or operators throws before it reaches the statement. A null name throws
        // ArgumentNullException from Regex.IsMatch.
        if (!System.Text.RegularExpressions.Regex.IsMatch(name, @"^[A-Za-z_]\w*(\[\d+\])?$"))
        {
            throw new ArgumentException("字段名无效：" + name);
        }
        return name;
    }
}
