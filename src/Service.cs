/*
 * Exposes web methods that send expense-report lines and journal, inventory-transfer, quality,
 * express and pick-list requests to AXhelp for a given company, plus one method that reads
 * attendance diary rows through Database and returns them as JSON. The expense-line methods build
 * a dictionary that maps field names to values, fill in account fields by calling AXhelp lookups
 * keyed by CostType and ExpNumber, then pass the dictionary to AXhelp.Create and report the
 * outcome as a bool. Most other methods forward their arguments to AXhelp.Call and cast the result
 * to string or bool. No state is shared between requests; each call builds its own dictionary or
 * Database instance.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Services;
using autoLinkDataBase;
using System.Data.SqlClient;
using System.Data.SqlTypes;

public partial class Service : System.Web.Services.WebService
{


    /// <summary>
    /// Builds one expense line and creates it through AXhelp.Create. It returns false both when
    /// Create reports failure and when any step throws, so a failed lookup and a rejected insert
    /// look the same to the caller.
    /// </summary>
    [WebMethod(Description = "费用报销行,ExpNumber 支出报表编号,LineNumber 行号,CostType 支出类别, ExpType 支出类型,PayMethod 付款方式,TransDate 日期,ExchangeCode 币种,AmountCurr 金额, AdditionalInformation 附加信息,Notes 注释")]
    public bool TrvExpTrans(string ExpNumber, decimal LineNumber, string CostType, int ExpType, string PayMethod, DateTime TransDate, string ExchangeCode, decimal AmountCurr, string AdditionalInformation, string Notes, string company)
    {
        // The three AXhelp lookups and Convert.ToInt32 all sit inside this try, so an account type
        // that is not numeric text ends as false rather than as a fault.
        try
        {
            String Dimension;
            IDictionary<string, Object> valueTables = new Dictionary<string, Object>();
            // Only the empty string is skipped here. A null argument fails the != "" test and is
            // stored as a null value under its key; the same holds for every optional field below.
            if (ExpNumber != "") { valueTables.Add("ExpNumber", ExpNumber); };//报销号
            valueTables.Add("LineNumber", LineNumber);//行号
            if (CostType != "") { valueTables.Add("CostType", CostType); };//费用类别
            valueTables.Add("ExpType", ExpType);//支出类型
            // AccountType and AccountNum are both looked up from CostType, even when CostType was
            // empty and left out of the dictionary. The lookup result is turned into text and
            // parsed, so "2" becomes 2 and non-numeric text throws.
            int AccountType = Convert.ToInt32(AXhelp.Call(company, "TrvExpTrans", "getAccountType", CostType).ToString());
            valueTables.Add("AccountType", AccountType);//科目类型
            string AccountNum = AXhelp.Call(company, "TrvExpTrans", "getAccountNum", CostType).ToString();
            valueTables.Add("AccountNum", AccountNum);//科目
            // Dimension is looked up per expense report (ExpNumber), not per line. It is stored
            // under the key "Dimension[2]" only when the lookup returns non-empty text.
            Dimension = AXhelp.Call(company, "TrvExpTrans", "GetDimension", ExpNumber).ToString();
            if (Dimension != "") { valueTables.Add("Dimension[2]", Dimension); };
            if (PayMethod != "") { valueTables.Add("PayMethod", PayMethod); };
            // Every date sent on is moved forward eight hours before it is stored; for example, a
            // TransDate of 00:00 is written as 08:00 on the same day.
            TransDate = TransDate.AddHours(8);
            valueTables.Add("TransDate", TransDate);//日期
            valueTables.Add("ExchangeCode", ExchangeCode);//币种
            valueTables.Add("AmountCurr", AmountCurr);//金额
            if (AdditionalInformation != "") { valueTables.Add("AdditionalInformation", AdditionalInformation); };
            if (Notes != "") { valueTables.Add("Notes", Notes); };
            // Create receives the table name, the filled dictionary and company, and its bool
            // result becomes this method's result.
            if (!AXhelp.Create("TrvExpTrans", valueTables, company))
            {
                return false;
            }

            return true;
        }

        catch
        {
            return false;
        }


    }

    /// <summary>
    /// Same flow as TrvExpTrans with one extra key, RealAmountCurr, added right after AmountCurr.
    /// Lookups, the eight-hour shift and error handling are identical.
    /// </summary>
    [WebMethod(Description = "费用报销行,ExpNumber 支出报表编号,LineNumber 行号,CostType 支出类别, ExpType 支出类型,PayMethod 付款方式,TransDate 日期,ExchangeCode 币种,AmountCurr 金额,RealAmountCurr 实付金额, AdditionalInformation 附加信息,Notes 注释")]
    public bool TrvExpTransNew(string ExpNumber, decimal LineNumber, string CostType, int ExpType, string PayMethod, DateTime TransDate, string ExchangeCode, decimal AmountCurr, decimal RealAmountCurr, string AdditionalInformation, string Notes, string company)
    {
        try
        {
            String Dimension;
            IDictionary<string, Object> valueTables = new Dictionary<string, Object>();
            if (ExpNumber != "") { valueTables.Add("ExpNumber", ExpNumber); };//报销号
            valueTables.Add("LineNumber", LineNumber);//行号
            if (CostType != "") { valueTables.Add("CostType", CostType); };//费用类别
            valueTables.Add("ExpType", ExpType);//支出类型
            int AccountType = Convert.ToInt32(AXhelp.Call(company, "TrvExpTrans", "getAccountType", CostType).ToString());
            valueTables.Add("AccountType", AccountType);//科目类型
            string AccountNum = AXhelp.Call(company, "TrvExpTrans", "getAccountNum", CostType).ToString();
            valueTables.Add("AccountNum", AccountNum);//科目
            Dimension = AXhelp.Call(company, "TrvExpTrans", "GetDimension", ExpNumber).ToString();
            if (Dimension != "") { valueTables.Add("Dimension[2]", Dimension); };
            if (PayMethod != "") { valueTables.Add("PayMethod", PayMethod); };
            TransDate = TransDate.AddHours(8);
            valueTables.Add("TransDate", TransDate);//日期
            valueTables.Add("ExchangeCode", ExchangeCode);//币种
            valueTables.Add("AmountCurr", AmountCurr);//金额
            valueTables.Add("RealAmountCurr", RealAmountCurr);//实付金额
            if (AdditionalInformation != "") { valueTables.Add("AdditionalInformation", AdditionalInformation); };
            if (Notes != "") { valueTables.Add("Notes", Notes); };
            if (!AXhelp.Create("TrvExpTrans", valueTables, company))
            {
                return false;
            }

            return true;
        }

        catch
        {
            return false;
        }


    }

    //新方法，修改getDimension，忽略旧方法getDimension
    [WebMethod(Description = "费用报销行,Dimension 成本中心,ExpNumber 支出报表编号,LineNumber 行号,CostType 支出类别, ExpType 支出类型,PayMethod 付款方式,TransDate 日期,ExchangeCode 币种,AmountCurr 金额, AdditionalInformation 附加信息,Notes 注释")]
    public bool TrvExpTrans_A(string Dimension, string ExpNumber, decimal LineNumber, string CostType, int ExpType, string PayMethod, DateTime TransDate, string ExchangeCode, decimal AmountCurr, string AdditionalInformation, string Notes, string company)
    {
        // The caller can supply Dimension here, and the lookup by ExpNumber runs only when that
        // argument is empty.
        try
        {
            IDictionary<string, Object> valueTables = new Dictionary<string, Object>();
            if (ExpNumber != "") { valueTables.Add("ExpNumber", ExpNumber); };//报销号
            valueTables.Add("LineNumber", LineNumber);//行号
            if (CostType != "") { valueTables.Add("CostType", CostType); };//费用类别
            valueTables.Add("ExpType", ExpType);//支出类型
            int AccountType = Convert.ToInt32(AXhelp.Call(company, "TrvExpTrans", "getAccountType", CostType).ToString());
            valueTables.Add("AccountType", AccountType);//科目类型
            string AccountNum = AXhelp.Call(company, "TrvExpTrans", "getAccountNum", CostType).ToString();
            valueTables.Add("AccountNum", AccountNum);//科目

            // A caller-supplied Dimension is stored as given, without the non-empty check. An
            // empty one falls back to GetDimension, and if that also returns empty the key is left
            // out. Example: Dimension "" with a lookup result of "" adds nothing, while Dimension
            // "D01" stores "D01" without any lookup.
            if (Dimension == "")
            {
                Dimension = AXhelp.Call(company, "TrvExpTrans", "GetDimension", ExpNumber).ToString();
                if (Dimension != "") { valueTables.Add("Dimension[2]", Dimension); };
            }
            else
            {
                valueTables.Add("Dimension[2]", Dimension);
            }

            if (PayMethod != "") { valueTables.Add("PayMethod", PayMethod); };
            // TransDate is shifted by eight hours here, as in the other expense-line methods.
            TransDate = TransDate.AddHours(8);
            valueTables.Add("TransDate", TransDate);//日期
            valueTables.Add("ExchangeCode", ExchangeCode);//币种
            valueTables.Add("AmountCurr", AmountCurr);//金额

            if (AdditionalInformation != "") { valueTables.Add("AdditionalInformation", AdditionalInformation); };
            if (Notes != "") { valueTables.Add("Notes", Notes); };
            if (!AXhelp.Create("TrvExpTrans", valueTables, company))
            {
                return false;
            }

            return true;
        }

        catch
        {
            return false;
        }


    }

    /// <summary>
    /// Extends TrvExpTrans_A with DateFrom, DateTo and Location. A create that fails or throws
    /// still counts as success when the line turns out to exist already.
    /// </summary>
    [WebMethod(Description = "费用报销行,Dimension 成本中心,ExpNumber 支出报表编号,LineNumber 行号,CostType 支出类别, ExpType 支出类型,PayMethod 付款方式,TransDate 日期,ExchangeCode 币种,AmountCurr 金额, AdditionalInformation 附加信息,Notes 注释,DateFrom 出差津贴开始日期,DateTo 出差津贴结束日期,Location 地点")]
    public bool TrvExpTrans_B(string Dimension, string ExpNumber, decimal LineNumber, string CostType, int ExpType, string PayMethod, DateTime TransDate, string ExchangeCode, decimal AmountCurr, string AdditionalInformation, string Notes, string company, DateTime DateFrom, DateTime DateTo, string Location)
    {
        try
        {
            IDictionary<string, Object> valueTables = new Dictionary<string, Object>();
            if (ExpNumber != "") { valueTables.Add("ExpNumber", ExpNumber); };//报销号
            valueTables.Add("LineNumber", LineNumber);//行号
            if (CostType != "") { valueTables.Add("CostType", CostType); };//费用类别
            valueTables.Add("ExpType", ExpType);//支出类型
            int AccountType = Convert.ToInt32(AXhelp.Call(company, "TrvExpTrans", "getAccountType", CostType).ToString());
            valueTables.Add("AccountType", AccountType);//科目类型
            string AccountNum = AXhelp.Call(company, "TrvExpTrans", "getAccountNum", CostType).ToString();
            valueTables.Add("AccountNum", AccountNum);//科目

            if (Dimension == "")
            {
                Dimension = AXhelp.Call(company, "TrvExpTrans", "GetDimension", ExpNumber).ToString();
                if (Dimension != "") { valueTables.Add("Dimension[2]", Dimension); };
            }
            else
            {
                valueTables.Add("Dimension[2]", Dimension);
            }

            if (PayMethod != "") { valueTables.Add("PayMethod", PayMethod); };
            // TransDate is shifted by eight hours, the same as DateFrom and DateTo further down.
            TransDate = TransDate.AddHours(8);
            valueTables.Add("TransDate", TransDate);//日期
            valueTables.Add("ExchangeCode", ExchangeCode);//币种
            valueTables.Add("AmountCurr", AmountCurr);//金额

            if (AdditionalInformation != "") { valueTables.Add("AdditionalInformation", AdditionalInformation); };
            if (Notes != "") { valueTables.Add("Notes", Notes); };
            // DateFrom and DateTo get the same eight-hour shift and are always stored, because a
            // DateTime argument cannot be empty.
            DateFrom = DateFrom.AddHours(8);
            valueTables.Add("DateFrom", DateFrom);
            DateTo = DateTo.AddHours(8);
            valueTables.Add("DateTo", DateTo);
            // Location follows the same empty-string rule as the other optional text fields.
            if (Location != "") { valueTables.Add("Location", Location); };

            if (!AXhelp.Create("TrvExpTrans", valueTables, company))
            {
                // When Create returns false, Hon_isExistsTrvExpTrans is asked about this ExpNumber
                // and LineNumber, and only a reply equal to ExpNumber gives true. Example: a
                // resubmitted line whose record already exists returns its ExpNumber, so the call
                // reports true; an empty reply or any other text reports false.
                string isExists = AXhelp.Call(company, "TrvExpTrans", "Hon_isExistsTrvExpTrans", ExpNumber, LineNumber).ToString();
                if (isExists == "")
                {
                    return false;
                }
                else
                {
                    if (isExists == ExpNumber)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }

            }

            return true;
        }

        catch
        {
            // The same existence check runs after an exception, but here it is not inside any try.
            // An exception from this call therefore reaches the web service caller instead of
            // becoming false.
            string isExists = AXhelp.Call(company, "TrvExpTrans", "Hon_isExistsTrvExpTrans", ExpNumber, LineNumber).ToString();
            if (isExists == "")
            {
                return false;
            }
            else
            {
                if (isExists == ExpNumber)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }


    }

    /// <summary>
    /// Same as TrvExpTrans_B plus RealAmountCurr, with the same Dimension fallback, date shifts and
    /// existence check on failure.
    /// </summary>
    [WebMethod(Description = "费用报销行,Dimension 成本中心,ExpNumber 支出报表编号,LineNumber 行号,CostType 支出类别, ExpType 支出类型,PayMethod 付款方式,TransDate 日期,ExchangeCode 币种,AmountCurr 金额,RealAmountCurr 实付金额, AdditionalInformation 附加信息,Notes 注释,DateFrom 出差津贴开始日期,DateTo 出差津贴结束日期,Location 地点")]
    public bool TrvExpTrans_BNew(string Dimension, string ExpNumber, decimal LineNumber, string CostType, int ExpType, string PayMethod, DateTime TransDate, string ExchangeCode, decimal AmountCurr,decimal RealAmountCurr, string AdditionalInformation, string Notes, string company, DateTime DateFrom, DateTime DateTo, string Location)
    {
        try
        {
            IDictionary<string, Object> valueTables = new Dictionary<string, Object>();
            if (ExpNumber != "") { valueTables.Add("ExpNumber", ExpNumber); };//报销号
            valueTables.Add("LineNumber", LineNumber);//行号
            if (CostType != "") { valueTables.Add("CostType", CostType); };//费用类别
            valueTables.Add("ExpType", ExpType);//支出类型
            int AccountType = Convert.ToInt32(AXhelp.Call(company, "TrvExpTrans", "getAccountType", CostType).ToString());
            valueTables.Add("AccountType", AccountType);//科目类型
            string AccountNum = AXhelp.Call(company, "TrvExpTrans", "getAccountNum", CostType).ToString();
            valueTables.Add("AccountNum", AccountNum);//科目

            if (Dimension == "")
            {
                Dimension = AXhelp.Call(company, "TrvExpTrans", "GetDimension", ExpNumber).ToString();
                if (Dimension != "") { valueTables.Add("Dimension[2]", Dimension); };
            }
            else
            {
                valueTables.Add("Dimension[2]", Dimension);
            }

            if (PayMethod != "") { valueTables.Add("PayMethod", PayMethod); };
            TransDate = TransDate.AddHours(8);
            valueTables.Add("TransDate", TransDate);//日期
            valueTables.Add("ExchangeCode", ExchangeCode);//币种
            valueTables.Add("AmountCurr", AmountCurr);//金额
            // RealAmountCurr is always stored, directly after AmountCurr.
            valueTables.Add("RealAmountCurr", RealAmountCurr);//实付金额
            if (AdditionalInformation != "") { valueTables.Add("AdditionalInformation", AdditionalInformation); };
            if (Notes != "") { valueTables.Add("Notes", Notes); };
            DateFrom = DateFrom.AddHours(8);
            valueTables.Add("DateFrom", DateFrom);
            DateTo = DateTo.AddHours(8);
            valueTables.Add("DateTo", DateTo);
            if (Location != "") { valueTables.Add("Location", Location); };

            if (!AXhelp.Create("TrvExpTrans", valueTables, company))
            {
                // When the create fails, true comes back only if the existence lookup returns
                // exactly this ExpNumber.
                string isExists = AXhelp.Call(company, "TrvExpTrans", "Hon_isExistsTrvExpTrans", ExpNumber, LineNumber).ToString();
                if (isExists == "")
                {
                    return false;
                }
                else
                {
                    if (isExists == ExpNumber)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }

            }

            return true;
        }

        catch
        {
            // Not guarded by a try, so an exception here propagates to the caller.
            string isExists = AXhelp.Call(company, "TrvExpTrans", "Hon_isExistsTrvExpTrans", ExpNumber, LineNumber).ToString();
            if (isExists == "")
            {
                return false;
            }
            else
            {
                if (isExists == ExpNumber)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }


    }

    /// <summary>
    /// Passes contract and RECDID to Hon_CreateLedgerJournalTrans on LedgerJournalTable and returns
    /// the text unchanged. There is no try, so exceptions surface as service faults, and the
    /// (string) cast throws if the call returns a non-string object.
    /// </summary>
    [WebMethod(Description = "合同付款,company 公司编号，contract 合同类型，RECDID，")]
    public string Hon_CreateLedgerJournalTrans(string company, string contract, long RECDID)
    {
        string error = (string)AXhelp.Call(company, "LedgerJournalTable", "Hon_CreateLedgerJournalTrans", contract, RECDID);
        return error;
    }

    /// <summary>
    /// Calls the same target method as Hon_CreateLedgerJournalTrans, but RECDID is passed as a
    /// string instead of a long, so the receiving method gets a different argument type.
    /// </summary>
    [WebMethod(Description = "合同付款,company 公司编号，contract 合同类型，RECDID，")]
    public string Hon_CreateLedgerJournalTrans1(string company, string contract, string RECDID)
    {
        string error = (string)AXhelp.Call(company, "LedgerJournalTable", "Hon_CreateLedgerJournalTrans", contract, RECDID);
        return error;
    }


    /// <summary>
    /// Creates a journal header for vendId and returns whatever text AXhelp gives back.
    /// </summary>
    [WebMethod(Description = "PDA HUB仓 入库 创建其他出入库订单头,company 公司编号，vendId 供应商编号")]
    public string Hon_CreateInventJournalTable(string company, string vendId)
    {
        string error = (string)AXhelp.Call(company, "InventJournalTable", "Hon_CreateInventJournalTable", vendId);
        return error;
    }

    /// <summary>
    /// Adds one line to journal JournalId. The values are forwarded in this method's parameter
    /// order after company.
    /// </summary>
    [WebMethod(Description = "PDA HUB仓入库 创建其他出入库订单行,company 公司编号，JournalId 日记账号,ItemId物料编号,vendId 供应商编号,Qty 数量,transdate供应商制造日期,vendBatch 供应商批号")]
    public string Hon_CreateInventJournalTrnas(string company, string JournalId, string ItemId, string vendId, decimal Qty, DateTime transdate, string vendBatch)
    {
        string error = (string)AXhelp.Call(company, "InventJournalTable", "Hon_CreateInventJournalTrnas", JournalId, ItemId, vendId, Qty, transdate, vendBatch);
        return error;
    }
    /// <summary>
    /// Same as Hon_CreateInventJournalTrnas, but it calls the New target method and also forwards
    /// m_wMSLocationId.
    /// </summary>
    [WebMethod(Description = "PDA HUB仓入库 创建其他出入库订单行,company 公司编号，JournalId 日记账号,ItemId物料编号,vendId 供应商编号,Qty 数量,transdate供应商制造日期,vendBatch 供应商批号,m_wMSLocationId 库位")]
    public string Hon_CreateInventJournalTrnasNew(string company, string JournalId, string ItemId, string vendId, decimal Qty, DateTime transdate, string vendBatch,string m_wMSLocationId)
    {
        string error = (string)AXhelp.Call(company, "InventJournalTable", "Hon_CreateInventJournalTrnasNew", JournalId, ItemId, vendId, Qty, transdate, vendBatch,m_wMSLocationId);
        return error;
    }
    /// <summary>
    /// Starts a quality order for the whole journal identified by JournalId and returns the text
    /// from AXhelp.
    /// </summary>
    [WebMethod(Description = "PDA HUB仓入库 创建其他出入库报检,JournalId 日记账号")]
    public string Hon_CreateIJTQualityOrder(string company, string JournalId)
    {
        string error = (string)AXhelp.Call(company, "InventJournalTable", "Hon_CreateIJTQualityOrder", JournalId);
        return error;
    }

    /// <summary>
    /// Forwards all nine values, in parameter order, to MESTOAX on Hon_SMTTable2. The quantities
    /// stay decimal and nothing is validated here.
    /// </summary>
    [WebMethod(Description = "MES 创建SMT外协收回")]
    public string  MESTOAX(string company, string _flowid, string itemid, string CreateBy, string _wMSLocationId,decimal SMTGoodQty, decimal SMTGoodQty1, decimal SMTErrorQty, decimal FPCErrorRecycleQtyQuality, decimal FPCErrorRecycleQtyMiss)
    {
        string error = (string)AXhelp.Call(company,"Hon_SMTTable2", "MESTOAX",  _flowid,  itemid,  CreateBy,  _wMSLocationId, SMTGoodQty,  SMTGoodQty1,  SMTErrorQty,  FPCErrorRecycleQtyQuality,  FPCErrorRecycleQtyMiss);
        return error;
    }

    /// <summary>
    /// The three check methods share one signature and differ only in the AXhelp method name they
    /// call. num is forwarded between Qty and transdate.
    /// </summary>
    [WebMethod(Description = "转移单判断,company 公司编号，JournalId 日记账号,ItemId物料编号,vendId 供应商编号,Qty 数量,transdate供应商制造日期")]
    public string Hon_CheckInventJournalTable(string company, string JournalId, string ItemId, decimal Qty, int num, DateTime transdate)
    {
        string error = (string)AXhelp.Call(company, "InventJournalTable", "Hon_CheckInventJournalTable", JournalId, ItemId, Qty, num, transdate);
        return error;
    }

    [WebMethod(Description = "转移单判断,company 公司编号，JournalId 日记账号,ItemId物料编号,vendId 供应商编号,Qty 数量,transdate供应商制造日期")]
    public string Hon_CheckInventJournalTable1(string company, string JournalId, string ItemId, decimal Qty, int num, DateTime transdate)
    {
        string error = (string)AXhelp.Call(company, "InventJournalTable", "Hon_CheckInventJournalTable1", JournalId, ItemId, Qty, num, transdate);
        return error;
    }

    [WebMethod(Description = "转移单判断,company 公司编号，JournalId 日记账号,ItemId物料编号,vendId 供应商编号,Qty 数量,transdate供应商制造日期")]
    public string Hon_CheckInventJournalTableNew(string company, string JournalId, string ItemId, decimal Qty,  int num, DateTime transdate)
    {
        string error = (string)AXhelp.Call(company, "InventJournalTable", "Hon_CheckInventJournalTableNew", JournalId, ItemId, Qty,  num, transdate);
        return error;
    }
    /// <summary>
    /// The result is unboxed with a (bool) cast, so a null or non-bool return throws instead of
    /// reading as false.
    /// </summary>
    [WebMethod(Description = "转移单过账,company 公司编号，JournalId 日记账号")]
    public bool Hon_PostInventJournalTable(string company, string JournalId)
    {
        bool isok = (bool)AXhelp.Call(company, "InventJournalTable", "Hon_PostInventJournalTable", JournalId);
        return isok;
    }

    /// <summary>
    /// Same unboxing rule as Hon_PostInventJournalTable; only the AXhelp method name differs.
    /// </summary>
    [WebMethod(Description = "转移单过账,company 公司编号，JournalId 日记账号")]
    public bool Hon_PostInventJournalTable1(string company, string JournalId)
    {
        bool isok = (bool)AXhelp.Call(company, "InventJournalTable", "Hon_PostInventJournalTable1", JournalId);
        return isok;
    }

    [WebMethod(Description = "获取钢片转移订单头,company 公司编号")]
    public string Hon_GetInventTransId(string company)
    {
        // This call uses a three-argument form: the table and method names come first and company
        // is the only data argument.
        string msg = (string)AXhelp.Call("InventJournalTable", "Hon_CreateInventJournalTableGP1", company);
        return msg;
    }

    /// <summary>
    /// The forwarded order differs from the parameter order: Qty arrives third but is passed after
    /// ItemId and VendAccount.
    /// </summary>
    [WebMethod(Description = "写入钢片转移明细,company 公司编号,JournalId 转移单号,Qty 数量,ItemId 物料,VendAccount 供应商, TransDate 供应商生产日期,VendLotNo 供应商批号")]
    public string Hon_GetInventTrans_Detail(string company, string JournalId, decimal Qty, string ItemId, string VendAccount, DateTime TransDate, string VendLotNo)
    {
        string msg = (string)AXhelp.Call(company, "InventJournalTable", "Hon_CreateInventJournalTrnasGP12", JournalId, ItemId, VendAccount, Qty, TransDate, VendLotNo);
        return msg;
    }

    [WebMethod(Description = "跨越快递")]
    public string Hon_ExpressTableA(DateTime TransDate, string IWS_ExpressNum, decimal Qty, decimal Weight, decimal Price, int ExpressService,int ExpressCompany, string PickMan,string companyName)
    {
        try
        {
            // The company argument to AXhelp is a fixed literal, and companyName travels as the
            // last data argument. The call's return value is discarded.
            AXhelp.Call( "hxdz", "Hon_ExpressTableA", "InsertFromAPIB",  TransDate,  IWS_ExpressNum,  Qty,  Weight,  Price,  ExpressService,  ExpressCompany,  PickMan,  companyName);
        }
        catch (Exception ex)
        {
            // Errors return as text with the 出错： prefix followed by the exception message, and
            // success is the empty string below.
            return "出错：" + ex.Message;
        }


        return "";
    }

    [WebMethod(Description = "MES领料单登记导入")]
    public string mesmr08hInsert(string ShipOrder,string companyName)
    {
        string backStr = "";
        try
        {
            // Returns the text the call gives back, or the prefixed error text if it throws, so
            // the caller has to inspect the string to tell the two apart.
            backStr = (string)AXhelp.Call(companyName, "WMSOrderTrans", "mesmr08hInsert", ShipOrder);
        }
        catch (Exception ex)
        {
            return "出错：" + ex.Message;
        }

        return backStr;
    }

    [WebMethod(Description = "MES领料单登记更新")]
    public string mesmr08hUpdate(string ShipOrder, string companyName)
    {
        string backStr = "";
        try
        {
            // Same contract as mesmr08hInsert, but it calls mesmr08hUpdate.
            backStr = (string)AXhelp.Call(companyName, "WMSOrderTrans", "mesmr08hUpdate", ShipOrder);
        }
        catch (Exception ex)
        {
            return "出错：" + ex.Message;
        }

        return backStr;
    }

    /// <summary>
    /// 日报明细
    /// </summary>
    /// <param name="emplid">工号</param>
    /// <param name="startTime">开始日期</param>
    /// <param name="endTime">结束日期</param>
    /// <returns></returns>
    [WebMethod(Description = "日报明细,emplid 工号，startTime 开始日期，endTime 结束日期")]
    public string h_diary(string emplid, DateTime startTime, DateTime endTime)
    {
        // The earliest diary date allowed is the 21st of an earlier month. From the 21st onward it
        // is the 21st of last month; before that it is the 21st of the month before last. Example:
        // on the 25th of month M the floor is the 21st of M-1, and on the 10th of M it is the 21st
        // of M-2.
        int day = DateTime.Now.Day;
        string diarydate = DateTime.Now.AddMonths(-2).ToString("yyyy-MM") + "-21";
        if (day > 20)
        {
            diarydate = DateTime.Now.AddMonths(-1).ToString("yyyy-MM") + "-21";
        }
        // A row must have diary_valid = 0, fall on or after both @Diary_date and @starttime, and
        // fall on or before @endtime. Unmatched leave types become empty strings through isnull.
        // Overtime is split into two columns by diary_ov_caltype 0 or 1, so each row shows its
        // hours in only one of them.
        string strSql = "select h_emp_mstr.emp_id as '工号',h_emp_mstr.emp_name as '姓名',cc_mstr.cc_desc as '部门名称', h_diary.Diary_date as '日期', h_emp_mstr.emp_sjcode as '厂区', h_class.class_desc as '班次',   '状态'= case(diary_state) when 1 then '正常' when 2 then '异常' when 3 then '修改' when 4 then '确认' end,h_diary.Diary_ic as '刷卡数据', '工作类型'= case(diary_type) when 1 then '平时' when 2 then '周末' when 3 then '节日' end, h_diary.Diary_normal as '正常工时',h_diary.diary_pic_nor as '缺勤时数', h_diary.diary_abnhour  as '旷工时数',h_diary.diary_abnday_number as '旷工次数', h_diary.diary_ov as '加班时数', h_diary.diary_reason as '异常原因', isnull(H_leave_set.leas_desc,'') as '假别1' ,  h_diary.diary_time1 as '请假时数1' , isnull(b.leas_desc,'') as '假别2', case when diary_ov_caltype=0 then diary_ov else 0 end as '加班时数计加班费', case when diary_ov_caltype=1 then diary_ov else 0 end as '加班时数计调休' , h_diary.diary_time2 as '请假时数2' from h_emp_mstr,h_diary left outer join h_class on h_diary.diary_class =h_class.class_id left join H_leave_set on h_diary.diary_lea1=H_leave_set.leas_id  left join H_leave_set b on h_diary.diary_lea2=b.leas_id,cc_mstr where  h_emp_mstr.cc_code=cc_mstr.cc_code and h_diary.emp_id=h_emp_mstr.emp_id and h_diary.diary_valid=0 and h_diary.Diary_date >= @Diary_date and  h_emp_mstr.emp_id =@emplid and h_diary.Diary_date >=@starttime and h_diary.Diary_date <= @endtime";
      
        Database dc = new Database();
        dc.Type = "0";
        // The prefix of the employee id chooses dc.Type and is then stripped. For example,
        // "HH1234" sets Type "2" and queries "1234". Matching uses ToUpper, but Substring keeps
        // the rest of the id in its original case.
        if (emplid.ToUpper().StartsWith("HH"))
        {
            dc.Type = "2";
            emplid = emplid.Substring(2);
        }
        else if (emplid.ToUpper().StartsWith("XLX"))
        {
            dc.Type = "3";
            emplid = emplid.Substring(3);
        }
        else if (emplid.ToUpper().StartsWith("JX"))
        {
            dc.Type = "4";
            emplid = emplid.Substring(2);
        }
        else if (emplid.ToUpper().StartsWith("JY"))
        {
            dc.Type = "20";
            emplid = emplid.Substring(2);
        }
        else if (emplid.ToUpper().StartsWith("XNY"))
        {
            // For XNY ids, the numeric part decides. Within 102962 to 105539 inclusive, XNY
            // becomes NY and Type stays "0"; otherwise the prefix is removed. Example: "XNY103000"
            // queries "NY103000" and "XNY5" queries "5". This parse runs outside the try, so a
            // non-numeric remainder throws to the caller.
            if (Convert.ToInt32(emplid.ToUpper().Replace("XNY", "")) >= 102962 && Convert.ToInt32(emplid.ToUpper().Replace("XNY", "")) <= 105539)
            {
                emplid = emplid.ToUpper().Replace("XNY", "NY");
            }
            else
            {
                emplid = emplid.ToUpper().Replace("XNY", "");
                dc.Type = "0";
            }

        }
        // The filters reach SQL only as parameters, so the emplid text is never spliced into the
        // statement.
        SqlParameter[] spar = new SqlParameter[] { 
                dc.MakeInParam("@emplid", System.Data.SqlDbType.VarChar,50, emplid),
                dc.MakeInParam("@starttime", System.Data.SqlDbType.DateTime,50, startTime),
                 dc.MakeInParam("@endtime", System.Data.SqlDbType.DateTime,50, endTime),
                 dc.MakeInParam("@Diary_date", System.Data.SqlDbType.DateTime,50, diarydate)
           };
        DataSet ds = new DataSet();
        try
        {
            // RunSql fills ds by reference. Failures return prefixed error text instead of JSON,
            // so the caller gets either JSON or an error string.
            dc.RunSql(strSql, spar, ref ds, false);
        }
        catch (Exception err)
        {
            return "出错：" + err.Message;
        }
        // Only the first table of the result set is converted.
        return DataTableToJson(ds.Tables[0]);
    }
}
