/*
 * Exposes ASMX web methods, which ScriptService also lets script callers reach as JSON, that
 * forward business requests to AXhelp and relay its result. Most methods pass a company or data
 * area, a table name, a method name and an argument array to AXhelp.Call. Others build a map of
 * field names to values and hand it to AXhelp.Create or AXhelp.Update. Some flows need a set
 * order: a header method returns the number that the line methods then take, and the approval
 * methods update lines and header afterwards. On an exception, some methods return false, an empty
 * string or a fixed error text, some return the exception message, and others let it reach the
 * client as a SOAP fault.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using Microsoft.Dynamics.BusinessConnectorNet;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;




[WebService(Namespace = "http://oa.example")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
[System.ComponentModel.ToolboxItem(false)]
[System.Web.Script.Services.ScriptService]
public partial class Service : System.Web.Services.WebService
{
    //外协发料测试
    public string SAPUSERTest = "Test";
    /// <summary>
    /// Test-environment user, password and REST adapter base addresses. The three addresses share a
    /// host and numbered path; two end in an OA or HX segment and the third stops before that
    /// segment.
    /// </summary>
    public string SAPPASSWORDTest = "YOUR_SAP_TEST_PASSWORD";
    public string SAPURLTest = @"http://sap-qa.example:50000/RESTAdapter/600/OA";
    public string SAPHXURLTest = @"http://sap-qa.example:50000/RESTAdapter/600/HX";
    public string SAPURLTest600 = @"http://sap-qa.example:50000/RESTAdapter/600";
    //外协发料正式

    public string SAPUSER = "OA";
    /// <summary>
    /// Production counterparts of the test settings above, with the same layout: a user and
    /// password, then two addresses ending in OA and HX and one ending at the numbered segment.
    /// </summary>
    public string SAPPASSWORD = "YOUR_SAP_PASSWORD";
    public string SAPURL = @"http://192.168.130.80:50000/RESTAdapter/800/OA";
    public string SAPHXURL = @"http://192.168.130.80:50000/RESTAdapter/800/HX";
    public string SAPHXURL800 = @"http://192.168.130.80:50000/RESTAdapter/800";
    /// <summary>
    /// Identifier, account and key values kept as instance fields, so each per-request Service
    /// instance that ASP.NET creates gets them afresh from these literals.
    /// </summary>
    public string compid = "YOUR_COMPANY_ID";
    public string account = "YOUR_ACCOUNT";
    public string key = "YOUR_API_KEY";

    public Service()
    {
    }

    /// <summary>
    /// Reads the whole request body into a UTF-8 string first, then replies with a fixed greeting
    /// text whatever the body holds.
    /// </summary>
    [WebMethod(Description = @"TEST")]
    public void HW()
    {
        System.IO.Stream stream = HttpContext.Current.Request.InputStream;
        byte[] bytes = new byte[stream.Length];
        stream.Read(bytes, 0, (int)stream.Length);
        string jsonstring = System.Text.Encoding.UTF8.GetString(bytes);
        string a = "Hello World";
        // Charset and encoding are set before writing so the greeting goes out as UTF-8.
        // Response.End then ends processing, so this void method sends only the raw text and no
        // SOAP envelope.
        Context.Response.Charset = "UTF-8";
        Context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("UTF-8");
        Context.Response.Write(a);
        Context.Response.End();
    }
    /// <summary>
    /// Passes the company as data area, with the table and method names, to AXhelp.Call and sends
    /// item and size as arguments. The result is cast to string, so a non-string return throws and
    /// a null return comes back as null.
    /// </summary>
    [WebMethod(Description = @"烧录代码清单")]
    public string BurningCode(string ItemId, string InventSizeId, string company)
    {
        string dataAreaId = company;
        string table2 = "Hon_BurningCode";
        string fucName2 = "BurningCode";
        return (string)AXhelp.Call(dataAreaId, table2, fucName2, new object[] { ItemId, InventSizeId });
    }
    /// <summary>
    /// Same lookup keyed by a record id instead of item and size; the id travels as a long in the
    /// argument array.
    /// </summary>
    [WebMethod(Description = @"烧录代码清单Recid")]
    public string BurningCodeE(long recid, string company)
    {
        string dataAreaId = company;
        string table2 = "Hon_BurningCode";
        string fucName2 = "BurningCodeE";
        return (string)AXhelp.Call(dataAreaId, table2, fucName2, new object[] { recid });
    }
    /// <summary>
    /// Same table and arguments as BurningCode; only the AX method name differs, so any change to
    /// the arguments must be matched on that side.
    /// </summary>
    [WebMethod(Description = @"烧录代码清单(包含客户料号)")]
    public string BurningCodeNew(string ItemId, string InventSizeId, string company)
    {
        string dataAreaId = company;
        string table2 = "Hon_BurningCode";
        string fucName2 = "BurningCodeNew";
        return (string)AXhelp.Call(dataAreaId, table2, fucName2, new object[] { ItemId, InventSizeId });
    }
    /// <summary>
    /// Another variant on the same table with the same two arguments, reaching BurningCodeNew9.
    /// </summary>
    [WebMethod(Description = @"烧录代码清单(包含客户料号客户代码)")]
    public string BurningCodeNew9(string ItemId, string InventSizeId, string company)
    {
        string dataAreaId = company;
        string table2 = "Hon_BurningCode";
        string fucName2 = "BurningCodeNew9";
        return (string)AXhelp.Call(dataAreaId, table2, fucName2, new object[] { ItemId, InventSizeId });
    }

    /// <summary>
    /// Same pattern again, calling BurningCodeA with item and size.
    /// </summary>
    [WebMethod(Description = @"烧录代码清单")]
    public string BurningCodeA(string ItemId, string InventSizeId, string company)
    {
        string dataAreaId = company;
        string table2 = "Hon_BurningCode";
        string fucName2 = "BurningCodeA";
        return (string)AXhelp.Call(dataAreaId, table2, fucName2, new object[] { ItemId, InventSizeId });
    }

    /// <summary>
    /// Works in two steps against the same company: it maps the cost type to an account number,
    /// then checks the dimension against that account.
    /// </summary>
    [WebMethod(Description = @"测试是否成本中心")]
    public bool checkDimension(string Dimension,string CostType, string company)//测试是否成本中心
    {
        string dataAreaId1 = company;
        string table1 = "TrvExpTrans";
        string fucName1 = "getAccountNum";
        string table2 = "LedgerTable";
        string fucName2 = "checkDimensionB";
        // ToString on the first result throws if the call returns null. Nothing here catches it,
        // so the failure reaches the client as a SOAP fault.
        string accountNum = AXhelp.Call(dataAreaId1, table1, fucName1, new object[] { CostType }).ToString();
        // The account number from the first call goes to checkDimensionB with the dimension; the
        // bool cast requires that method to return a boolean.
        return (bool)AXhelp.Call(dataAreaId1, table2, fucName2, new object[] { accountNum, Dimension });
    }


    /// <summary>
    /// Reports only whether the call threw. Any exception becomes false and the call's own return
    /// value plays no part, so true means no error rather than a confirmed deletion.
    /// </summary>
    [WebMethod(Description = @"删除出错")]
    public bool deleteExpnum(string expnum, string company)
    {
        try
        {

            string table2 = "TrvExpTable";
            string fucName2 = "deleteExpnumB";
            AXhelp.Call(company, table2, fucName2, new object[] { expnum });
        }
        catch (Exception E)
        {
            return false;
        }
        return true;
    }

    [WebMethod(Description = @"采购上月领用量,ItemId 物料编号，wMSLocationId 库位，InventLocationId 仓库，year 年，month 月")]
    public string Gethon_SafetyStockTable_Qty(string company, string ItemId, string wMSLocationId, string InventLocationId, int year, int month)
    {
        // The argument array order is item, location, warehouse, year, month. ToString turns
        // whatever comes back into the response text and throws on null.
        return AXhelp.Call(company, "PurchReqLine", "GetSafetyStockTableNew1", new object[] { ItemId, wMSLocationId, InventLocationId, year, month }).ToString();
    }
    [WebMethod(Description = @"采购行金额,ItemId 物料编号，wMSLocationId 库位，InventLocationId 仓库，PurchQty 采购数量")]
    public string GetPurchReqLine(string ItemId, decimal PurchQty, string InventLocationId, string wMSLocationId, string company)
    {
        // The array puts wMSLocationId before InventLocationId, although the parameters list them
        // the other way round. The AX method receives them in array order.
        return AXhelp.Call(company, "PurchReqLine", "GetPurchReqLine_Price", new object[] { ItemId, PurchQty, wMSLocationId, InventLocationId }).ToString();
    }

    /// <summary>
    /// An empty string signals success. Any exception becomes an error prefix followed by its
    /// message, so callers test for the empty string.
    /// </summary>
    [WebMethod(Description = @"GP审核OK写入AX")]
    public string GPExpiryDate(string m_ItemId, string m_VendAccount, DateTime m_transDate, string company)
    {
        try
        {
            AXhelp.Call(company, "Hon_GPExpiryDate", "GPExpiryDate", new object[] { m_ItemId, m_VendAccount, m_transDate });
        }
        catch (Exception E)
        {
            return ("出错：" + E.Message);
        }
        return "";
    }

    /// <summary>
    /// Header check for an SMT change, ahead of Hon_CreateProdSMTChangeTable. Exceptions are not
    /// caught and surface as SOAP faults; a string result is passed through unchanged.
    /// </summary>
    [WebMethod(Description = @"SMT转单头判断,m_VendId 外协厂，m_transDate 退料日期，m_prodId 生产单号，m_smtId smt单号, m_smtUSer 退料人员")]
    public string Hon_CheckProdSMTChangeTable(string m_VendId, DateTime m_transDate, string m_smtId, string m_smtUSer, string company)
    {
        return (string)AXhelp.Call(company, "ProdTable", "Hon_CheckProdSMTChangeTable", new object[] { m_VendId, m_transDate, m_smtId, m_smtUSer });
    }

    /// <summary>
    /// Line-level check for an existing change id. It sends item, quantity, batch and production
    /// order in parameter order.
    /// </summary>
    [WebMethod(Description = @"SMT转单行判断,m_ProdSMTChangeId 外协转工单编号，m_itemId 物料编号，m_qty 数量，m_inventBatchId 批号, m_prodId 生产单号")]
    public string Hon_CheckProdSMTChangeTrans(string m_ProdSMTChangeId, string m_itemId, decimal m_qty, string m_inventBatchId, string m_prodId, string company)
    {
        return (string)AXhelp.Call(company, "ProdTable", "Hon_CheckProdSMTChangeTrans", new object[] { m_ProdSMTChangeId, m_itemId, m_qty, m_inventBatchId, m_prodId });
    }

    /// <summary>
    /// Variant of the line check that also takes the original production order and the vendor; its
    /// result string is returned unchanged.
    /// </summary>
    [WebMethod(Description = @"SMT转单改变行")]
    public string Hon_CheckProdSMTChangeTrans2(string m_OrgprodId, string m_vendId, string m_itemId, decimal m_qty, string m_inventBatchId, string m_prodId, string company)
    {
        return (string)AXhelp.Call(company, "ProdTable", "Hon_CheckProdSMTChangeTrans2", new object[] { m_OrgprodId, m_vendId, m_itemId, m_qty, m_inventBatchId, m_prodId });
    }

    /// <summary>
    /// False covers both a mismatch reported by CheckPurch and any exception, including a failed
    /// bool cast, so callers cannot tell the two apart.
    /// </summary>
    [WebMethod(Description = @"判断备货单数量是否一致")]
    public bool Hon_CheckPurch(string company, string PurchId, string ItemId, int Qty, int QtyCancel)
    {
        bool vv = false;
        try
        {
            vv = (bool)AXhelp.Call(company, "Hon_StockOrderLine", "CheckPurch", new object[] { PurchId, ItemId, Qty, QtyCancel });
        }
        catch
        {
            return false;
        }
        return vv;
    }

    /// <summary>
    /// Returns the new change id that the line calls below take as m_ProdSMTChangeId. On any
    /// exception it returns a fixed error text instead, so callers must compare against that text
    /// rather than test for empty.
    /// </summary>
    [WebMethod(Description = @"SMT转单头创建,m_VendId 外协厂，m_transDate 退料日期，m_prodId 生产单号，m_smtId smt单号, m_smtUSer 退料人员")]
    public string Hon_CreateProdSMTChangeTable(string m_VendId, DateTime m_transDate, string m_smtId, string m_smtUSer, string company)
    {
        string prodSMTChangeId = "";
        try
        {
            prodSMTChangeId = (string)AXhelp.Call(company, "ProdTable", "Hon_CreateProdSMTChangeTable", new object[] { m_VendId, m_transDate, m_smtId, m_smtUSer });
        }
        catch
        {
            return "运行出错";
        }
        return prodSMTChangeId;
    }

    /// <summary>
    /// Creates one line under a header made by Hon_CreateProdSMTChangeTable; true means only that
    /// the call did not throw.
    /// </summary>
    [WebMethod(Description = @"SMT转单行创建,m_ProdSMTChangeId 外协转工单编号，m_OrgprodId 生产单号,m_itemId 物料编号，m_qty 数量，m_inventBatchId 批号, m_prodId 生产单号")]
    public bool Hon_CreateProdSMTChangeTrans(string m_ProdSMTChangeId, string m_OrgprodId, string m_itemId, decimal m_qty, string m_inventBatchId, string m_prodId, string company)
    {
        try
        {
            AXhelp.Call(company, "ProdTable", "Hon_CreateProdSMTChangeTrans", new object[] { m_ProdSMTChangeId, m_OrgprodId, m_itemId, m_qty, m_inventBatchId, m_prodId });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removes a change by its id; a failure of any kind yields false.
    /// </summary>
    [WebMethod(Description = @"SMT转单删除,m_ProdSMTChangeId 外协转工单编号")]
    public bool Hon_deleteProdSMTChangeTable(string m_ProdSMTChangeId, string company)
    {
        try
        {
            AXhelp.Call(company, "ProdTable", "Hon_deleteProdSMTChangeTable", new object[] { m_ProdSMTChangeId });
            return true;
        }
        catch
        {
            return false;
        }

    }
    /// <summary>
    /// Hon_PauseReason travels as an int, and insertNew receives the five values in parameter
    /// order. True means only that nothing threw.
    /// </summary>
    [WebMethod(Description = @"工单暂存,ProdId 生产单号，ItemId 成品料号，Hon_PauseReason 暂停原因，remarks 工序备注，Qty 在单数量")]
    public bool Hon_PauseInvent_insert(string ProdId, string ItemId, int Hon_PauseReason, string remarks, decimal Qty, string company)
    {
        try
        {
            AXhelp.Call(company, "Hon_PauseInvent", "insertNew", new object[] { ProdId, ItemId, Hon_PauseReason, remarks, Qty });
            return true;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// Uses the BurningCode method name, but on the Hon_BurningCodeSet table and with a third type
    /// argument, so it reaches a different routine from the BurningCode endpoint above.
    /// </summary>
    [WebMethod(Description = @"ICT代码清单")]
    public string ICTCode(string ItemId, string InventSizeId, string strTpye, string company)
    {
        string dataAreaId = company;
        string table2 = "Hon_BurningCodeSet";
        string fucName2 = "BurningCode";

        return (string)AXhelp.Call(dataAreaId, table2, fucName2, new object[] { ItemId, InventSizeId, strTpye });
    }
    /// <summary>
    /// Four-argument form of the quality order call. The On and Test variants below add a quality
    /// order id and differ in which values they send.
    /// </summary>
    [WebMethod(Description = @"仓库收料系统,inventTransId 批次ID，transdate 日期，Qty 数量，vendBatch 批次号")]
    public bool IWS_CreateQualityOrder(string inventTransId, DateTime transdate, decimal Qty, string vendBatch, string company)
    {
        try
        {
            AXhelp.Call(company, "PurchLine", "IWS_CreateQualityOrder", new object[] { inventTransId, transdate, Qty, vendBatch });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts name but sends only five values; the fifth is the quality order id as returned by
    /// the header method IWS_CreateQualityTableTestOn.
    /// </summary>
    [WebMethod(Description = @"正式库仓库收料系统,inventTransId 批次ID，transdate 日期，Qty 数量，vendBatch 批次号")]
    public bool IWS_CreateQualityOrderOn(string inventTransId, DateTime transdate, decimal Qty, string vendBatch, string company, string IWS_QualityOrderId, string name)
    {
        try
        {
            AXhelp.Call(company, "PurchLine", "IWS_CreateQualityOrder", new object[] { inventTransId, transdate, Qty, vendBatch, IWS_QualityOrderId });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the AXhelp.Call overload with a leading integer before the company. It sends six values
    /// with name placed between Qty and vendBatch, and the AX method must accept that order.
    /// </summary>
    [WebMethod(Description = @"测试库仓库收料系统,inventTransId 批次ID，transdate 日期，Qty 数量，vendBatch 批次号")]
    public bool IWS_CreateQualityOrderTest(string inventTransId, DateTime transdate, decimal Qty, string vendBatch, string company, string IWS_QualityOrderId, string name)
    {
        try
        {
            AXhelp.Call(12, company, "PurchLine", "IWS_CreateQualityOrder", new object[] { inventTransId, transdate, Qty, name, vendBatch, IWS_QualityOrderId });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Creates a quality header through the same leading-integer overload with an empty argument
    /// array. Returns its id, or a fixed error text on any exception.
    /// </summary>
    [WebMethod(Description = @"测试库仓库收料系统表头")]
    public string IWS_CreateQualityTableTest(string company)
    {
        string ReturnIWS_QualityOrderId = "";
        try
        {
            ReturnIWS_QualityOrderId = (string)AXhelp.Call(12, company, "PurchLine", "IWS_CreateQualityTable", new object[] { });
        }
        catch
        {
            return "运行出错";
        }
        return ReturnIWS_QualityOrderId;
    }

    /// <summary>
    /// Same header creation through the plain overload, passing null rather than an empty array for
    /// the arguments.
    /// </summary>
    [WebMethod(Description = @"正式库仓库收料系统表头")]
    public string IWS_CreateQualityTableTestOn(string company)
    {
        string ReturnIWS_QualityOrderId = "";
        try
        {
            ReturnIWS_QualityOrderId = (string)AXhelp.Call(company, "PurchLine", "IWS_CreateQualityTable", null);
        }
        catch
        {
            return "运行出错";
        }
        return ReturnIWS_QualityOrderId;
    }

    /// <summary>
    /// Builds a field dictionary for one requisition line and hands it, with the remaining values,
    /// to AXhelp.PurchReqLine_create. The PurchReqId is the number returned by PurchReqTable.
    /// </summary>
    [WebMethod(Description = @"采购申请表行,PurchReqId 单号,ItemId 物料编号,PurchQty 请购数量,InventLocationId 仓库,wMSLocationId 库位,IWS_PurchNotes 备注,Hon_DesignRemark 设计备注, lineNum 行号，CurrencyCode 币种")]
    public bool PurchReqLine(string PurchReqId, string ItemId, decimal PurchQty, string InventLocationId, string wMSLocationId, string IWS_PurchNotes, string Hon_DesignRemark, decimal lineNum, string company)
    {
        try
        {
            // A zero quantity creates nothing yet reports success, so a caller cannot tell a
            // skipped line from a created one.
            if (PurchQty == 0)
            {
                return true;
            }
            IDictionary<string, object> vv = new Dictionary<string, object>();

            vv.Add("PurchReqId", PurchReqId);
            vv.Add("ItemId", ItemId);
            // Notes and design remarks are added only when not empty. A null value is not equal to
            // the empty string, so it passes the check and is added as null.
            if (IWS_PurchNotes != "")
            {
                vv.Add("IWS_PurchNotes", IWS_PurchNotes);
            }
            if (Hon_DesignRemark != "")
            {
                vv.Add("Hon_DesignRemark", Hon_DesignRemark);
            }
            // Quantity, warehouse, location and line number travel as separate arguments, not in
            // the dictionary.
            if (AXhelp.PurchReqLine_create(vv, company, PurchReqId, ItemId, PurchQty, InventLocationId, wMSLocationId, lineNum))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        catch (Exception NE)
        {

            // Any exception from the dictionary or the create call becomes false.
            return false;
        }



    }
    /// <summary>
    /// Same as PurchReqLine, but passes a caller-given dimension as the last argument to
    /// PurchReqLine_create_A.
    /// </summary>
    [WebMethod(Description = @"采购申请表行,PurchReqId 单号,ItemId 物料编号,PurchQty 请购数量,InventLocationId 仓库,wMSLocationId 库位,IWS_PurchNotes 备注,Hon_DesignRemark 设计备注, lineNum 行号，CurrencyCode 币种")]
    public bool PurchReqLine_A(string dimension, string PurchReqId, string ItemId, decimal PurchQty, string InventLocationId, string wMSLocationId, string IWS_PurchNotes, string Hon_DesignRemark, decimal lineNum, string company)
    {
        try
        {
            if (PurchQty == 0)
            {
                return true;
            }
            IDictionary<string, object> vv = new Dictionary<string, object>();

            vv.Add("PurchReqId", PurchReqId);
            vv.Add("ItemId", ItemId);
            if (IWS_PurchNotes != "")
            {
                vv.Add("IWS_PurchNotes", IWS_PurchNotes);
            }
            if (Hon_DesignRemark != "")
            {
                vv.Add("Hon_DesignRemark", Hon_DesignRemark);
            }
            if (AXhelp.PurchReqLine_create_A(vv, company, PurchReqId, ItemId, PurchQty, InventLocationId, wMSLocationId, lineNum, dimension))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        catch (Exception NE)
        {

            return false;
        }
    }

    /// <summary>
    /// Creates a requisition header and returns its generated number for use by the line methods.
    /// An empty string means no number was drawn or Create returned false. An exception's message
    /// is returned in place of a number, so callers cannot tell a message from an id by type.
    /// </summary>
    [WebMethod(Description = @"采购申请表头,PurchReqId 编号,Requisitioner 申请人，SubmittedDateTime 提交日期，RequiredDate 请求日期，PurchReqName 采购申请名称")]
    public string PurchReqTable(string company, string Requisitioner, DateTime SubmittedDateTime, DateTime RequiredDate, string PurchReqName)
    {
        try
        {
            // Both dates are moved eight hours forward before storing; for example, 16:00 becomes
            // 00:00 of the next day.
            SubmittedDateTime = SubmittedDateTime.AddHours(8);
            RequiredDate = RequiredDate.AddHours(8);
            IDictionary<string, object> vv = new Dictionary<string, object>();
            // This three-argument overload takes the table first and the company last, unlike the
            // company-first Call used elsewhere; it supplies the new requisition number.
            string PurchReqId = AXhelp.Call("PurchReqTable", "TrvNum", company).ToString();
            if (PurchReqId == "")
            {
                return "";
            }
            vv.Add("PurchReqId", PurchReqId);
            if (Requisitioner != "")
            {
                vv.Add("Requisitioner", Requisitioner);
            }

            vv.Add("SubmittedDateTime", SubmittedDateTime);
            vv.Add("RequiredDate", RequiredDate);
            // The requisitioner's dimension fills Dimension[2] only when non-empty. A null result
            // would throw on ToString and come back as the returned message.
            string strDimension = AXhelp.Call(company, "TrvExpTable", "GetDimension", new object[] { Requisitioner }).ToString();
            if (strDimension != "")
            {
                vv.Add("Dimension[2]", strDimension);

            }

            vv.Add("PurchReqName", PurchReqName);

            // A false from Create gives an empty string, while an exception gives its message
            // through the catch below.
            if (!AXhelp.Create("PurchReqTable", vv, company))
            {
                return "";
            }
            else
            {
                return PurchReqId;
            }

        }
        catch (Exception NE)
        {

            return NE.Message;
        }
    }
    /// <summary>
    /// Same as PurchReqTable, but the caller supplies the requisition number instead of drawing it
    /// from TrvNum. An empty number is rejected before any AX call.
    /// </summary>
    [WebMethod(Description = @"采购申请表头,PurchReqId 编号,Requisitioner 申请人，SubmittedDateTime 提交日期，RequiredDate 请求日期，PurchReqName 采购申请名称")]
    public string PurchReqTable_A(string PurchReqId, string company, string Requisitioner, DateTime SubmittedDateTime, DateTime RequiredDate, string PurchReqName)
    {
        try
        {
            SubmittedDateTime = SubmittedDateTime.AddHours(8);
            RequiredDate = RequiredDate.AddHours(8);
            IDictionary<string, object> vv = new Dictionary<string, object>();

            if (PurchReqId == "")
            {
                return "";
            }
            vv.Add("PurchReqId", PurchReqId);
            if (Requisitioner != "")
            {
                vv.Add("Requisitioner", Requisitioner);
            }

            vv.Add("SubmittedDateTime", SubmittedDateTime);
            vv.Add("RequiredDate", RequiredDate);
            string strDimension = AXhelp.Call(company, "TrvExpTable", "GetDimension", new object[] { Requisitioner }).ToString();
            if (strDimension != "")
            {
                vv.Add("Dimension[2]", strDimension);

            }

            vv.Add("PurchReqName", PurchReqName);

            if (!AXhelp.Create("PurchReqTable", vv, company))
            {
                return "";
            }
            else
            {
                return PurchReqId;
            }

        }
        catch (Exception NE)
        {

            return NE.Message;
        }
    }

    /// <summary>
    /// Calls updateStatus on the lines first, then sets the header Status to 8 by PurchReqId. The
    /// lines call's return plays no part in the result, and neither call is in a try block, so
    /// exceptions reach the client as faults.
    /// </summary>
    [WebMethod(Description = @"采购申请更新审批完成,PurchReqId 报表编号")]
    public bool PurchReqTable_update(string PurchReqId, string company)
    {
        IDictionary<string, object> vv = new Dictionary<string, object>();

        vv.Add("Status", 8);    //审批完成最终状态

        AXhelp.Call(company, "PurchReqLine", "updateStatus", new object[] { PurchReqId });

        // The four null arguments sit between the key value and the field dictionary. Only the
        // dictionary carries the values written, and the bool from Update becomes the result.
        if (!AXhelp.Update(company, "PurchReqTable", "PurchReqId", PurchReqId, null, null, null, null, vv))
        {
            return false;
        }
        else
        {
            return true;
        }
    }

    /// <summary>
    /// Asks for a dimension with fixed company and employee values and discards it; returns true
    /// whenever nothing throws.
    /// </summary>
    [WebMethod(Description = @"ceshi")]
    public bool test()
    {
        try
        {
            IDictionary<string, object> vv = new Dictionary<string, object>();

            string strDimension = AXhelp.Call("hxhy", "TrvExpTrans", "GetDimension", new object[] { "E010460" }).ToString();

            return true;
        }
        catch
        {
            return false;

        }
    }

    /// <summary>
    /// Returns whatever AXhelp.test returns, or a fixed error text on any exception.
    /// </summary>
    [WebMethod(Description = @"测试甲公司")]
    public string testAAA()
    {
        try
        {
            IDictionary<string, object> vv = new Dictionary<string, object>();
            return AXhelp.test();

        }
        catch
        {
            return "出错";

        }
    }
    /// <summary>
    /// Same pattern for AXhelp.testJMHY.
    /// </summary>
    [WebMethod(Description = @"测试乙公司")]
    public string testJMHY()
    {
        try
        {
            IDictionary<string, object> vv = new Dictionary<string, object>();
            return AXhelp.testJMHY();

        }
        catch
        {
            return "出错";

        }
    }
    /// <summary>
    /// Same pattern for AXhelp.testHHGD.
    /// </summary>
    [WebMethod(Description = @"丙公司")]
    public string testHHGD()
    {
        try
        {
            IDictionary<string, object> vv = new Dictionary<string, object>();
            return AXhelp.testHHGD();

        }
        catch
        {
            return "出错";

        }
    }
    /// <summary>
    /// Marks an expense report approved in three steps: updateStatus on TRVEXPTRANS, then
    /// APPROVALSTATUS 3 on the header, then the same dictionary on the lines by ExpNumber. The line
    /// update runs only after the header update succeeds, so false can mean the header has changed
    /// while the lines have not.
    /// </summary>
    [WebMethod(Description = @"费用报销更新审批完成,ExpNumber 支出报表编号")]
    public bool TrvExpTable_update(string ExpNumber, string company)
    {
        IDictionary<string, object> vv = new Dictionary<string, object>();

        vv.Add("APPROVALSTATUS", 3);    //审批完成最终状态

        AXhelp.Call(company, "TRVEXPTRANS", "updateStatus", new object[] { ExpNumber });

        if (!AXhelp.Update(company, "TrvExpTable", "ExpNumber", ExpNumber, null, null, null, null, vv))
        {
            return false;
        }
        else
        {
            if (!AXhelp.Update(company, "TRVEXPTRANS", "ExpNumber", ExpNumber, null, null, null, null, vv))
            {
                return false;
            }
            else
            {
                return true;
            }
        }
    }


    /// <summary>
    /// Creates an expense report header under a number drawn from TrvNum and returns that number.
    /// It returns empty when no number is drawn or Create returns false, and an exception's message
    /// otherwise.
    /// </summary>
    [WebMethod(Description = @"费用报销头,Txt1 描述,Txt2 支出用途, Employee 员工,CustAccount 客户帐户,VendAccount 供应商帐户,Dimension 成本中心, 报表日期 TrvReportDate")]
    public string TrvExpTableInsert(string Txt1, string Txt2, string Employee, string CustAccount, string VendAccount, DateTime TrvReportDate, string company)
    {
        try
        {

            IDictionary<string, object> vv = new Dictionary<string, object>();
            // Text fields are added only when non-empty; null values pass the check and are added
            // as null.
            if (Txt1 != "")
            {
                vv.Add("Txt1", Txt1);

            }
            if (Txt2 != "")
            {
                vv.Add("Txt2", Txt2);
            }
            string ExpNumber = AXhelp.Call("TrvExpTable", "TrvNum", company).ToString();
            if (ExpNumber == "")
            {
                return "";
            }
            vv.Add("ExpNumber", ExpNumber);
            if (Employee != "")
            {
                vv.Add("Employee", Employee);
            }
            if (CustAccount != "")
            {
                vv.Add("CustAccount", CustAccount);
            }
            if (VendAccount != "")
            {
                vv.Add("VendAccount", VendAccount);
            }
            // The dimension is looked up after the number is drawn. An employee with no dimension
            // still gets a header, just without Dimension[2], and a null result throws and returns
            // the message.
            string strDimension = AXhelp.Call(company, "TrvExpTable", "GetDimension", new object[] { Employee }).ToString();
            if (strDimension != "")
            {
                vv.Add("Dimension[2]", strDimension);

            }
            // The report date is shifted eight hours forward, as in the requisition header.
            TrvReportDate = TrvReportDate.AddHours(8);
            vv.Add("TrvReportDate", TrvReportDate);
            if (!AXhelp.Create("TrvExpTable", vv, company))
            {
                return "";
            }
            else
            {
                return ExpNumber;
            }


        }
        catch (Exception NE)
        {

            return NE.Message;
        }
    }

    /// <summary>
    /// Same as TrvExpTableInsert, except that the caller supplies the number and bank details. On a
    /// false from Create it asks Hon_isExists about that number, and if the same number comes back
    /// it is returned as success, so a repeated call for an existing report still yields its
    /// number.
    /// </summary>
    [WebMethod(Description = @"费用报销头,Txt1 描述,Txt2 支出用途, Employee 员工,CustAccount 客户帐户,VendAccount 供应商帐户,Dimension 成本中心, 报表日期 TrvReportDate,开户行 BankName,银行帐号 BankAccount")]
    public string TrvExpTableInsert_A(string ExpNumber, string Txt1, string Txt2, string Employee, string CustAccount, string VendAccount, DateTime TrvReportDate, string company, string BankName, string BankAccount)
    {
        try
        {

            IDictionary<string, object> vv = new Dictionary<string, object>();
            if (Txt1 != "")
            {
                vv.Add("Txt1", Txt1);

            }
            if (Txt2 != "")
            {
                vv.Add("Txt2", Txt2);
            }
            if (ExpNumber == "")
            {
                return "";
            }
            vv.Add("ExpNumber", ExpNumber);
            if (Employee != "")
            {
                vv.Add("Employee", Employee);
            }
            if (CustAccount != "")
            {
                vv.Add("CustAccount", CustAccount);
            }
            if (VendAccount != "")
            {
                vv.Add("VendAccount", VendAccount);
            }
            if (BankName != "")
            {
                vv.Add("BankName", BankName);
            }
            if (BankAccount != "")
            {
                vv.Add("BankAccount", BankAccount);
            }

            string strDimension = AXhelp.Call(company, "TrvExpTable", "GetDimension", new object[] { Employee }).ToString();
            if (strDimension != "")
            {
                vv.Add("Dimension[2]", strDimension);

            }
            TrvReportDate = TrvReportDate.AddHours(8);
            vv.Add("TrvReportDate", TrvReportDate);
            if (!AXhelp.Create("TrvExpTable", vv, company))
            {
                // Only an exact match with the requested number counts; any other result,
                // including an empty one, gives an empty string.
                string existingExpNumber = AXhelp.Call(company, "TrvExpTable", "Hon_isExists", new object[] { ExpNumber }).ToString();
                if (existingExpNumber == ExpNumber)
                {
                    return existingExpNumber;
                }
                else
                {
                    return "";
                }
            }
            else
            {
                return ExpNumber;
            }


        }
        catch (Exception NE)
        {

            return NE.Message;
        }
    }

    /// <summary>
    /// Same as TrvExpTableInsert_A, plus OATitle. Unlike the other text fields, OATitle is always
    /// added, even when empty or null.
    /// </summary>
    [WebMethod(Description = @"费用报销头,Txt1 描述,Txt2 支出用途, Employee 员工,CustAccount 客户帐户,VendAccount 供应商帐户,Dimension 成本中心, 报表日期 TrvReportDate,开户行 BankName,银行帐号 BankAccount,OA主题 OATitle")]
    public string TrvExpTableInsert_ANew(string ExpNumber, string Txt1, string Txt2, string Employee, string CustAccount, string VendAccount, DateTime TrvReportDate, string company, string BankName, string BankAccount, string OATitle)
    {
        try
        {

            IDictionary<string, object> vv = new Dictionary<string, object>();
            if (Txt1 != "")
            {
                vv.Add("Txt1", Txt1);

            }
            if (Txt2 != "")
            {
                vv.Add("Txt2", Txt2);
            }
            if (ExpNumber == "")
            {
                return "";
            }
            vv.Add("ExpNumber", ExpNumber);
            if (Employee != "")
            {
                vv.Add("Employee", Employee);
            }
            if (CustAccount != "")
            {
                vv.Add("CustAccount", CustAccount);
            }
            if (VendAccount != "")
            {
                vv.Add("VendAccount", VendAccount);
            }
            if (BankName != "")
            {
                vv.Add("BankName", BankName);
            }
            if (BankAccount != "")
            {
                vv.Add("BankAccount", BankAccount);
            }

            string strDimension = AXhelp.Call(company, "TrvExpTable", "GetDimension", new object[] { Employee }).ToString();
            if (strDimension != "")
            {
                vv.Add("Dimension[2]", strDimension);

            }
            TrvReportDate = TrvReportDate.AddHours(8);
            vv.Add("TrvReportDate", TrvReportDate);
            vv.Add("OATitle", OATitle);
            if (!AXhelp.Create("TrvExpTable", vv, company))
            {
                string existingExpNumber = AXhelp.Call(company, "TrvExpTable", "Hon_isExists", new object[] { ExpNumber }).ToString();
                if (existingExpNumber == ExpNumber)
                {
                    return existingExpNumber;
                }
                else
                {
                    return "";
                }
            }
            else
            {
                return ExpNumber;
            }


        }
        catch (Exception NE)
        {

            return NE.Message;
        }
    }

}
