// Stand-in for the Dynamics AX Business Connector: the X++ table methods that the code calls through
// AxaptaRecord.Call, one entry each ("Table.method"), each answering in the type its caller reads, from its
// arguments and the company's tables. A method not in the table throws, as AX does for an unknown method.
// Tables read (master data that a test or a run puts in):
//   EmplTable (EmplId, Dimension[2]), TrvCostType (CostType, AccountNum, AccountType), LedgerTable (AccountNum),
//   Dimensions (DimensionCode: 1 = cost centre, Num), Hon_BurningCode (RecId, ItemId, InventSizeId, BurningCode,
//   CustItemId, CustAccount), Hon_BurningCodeSet (ItemId, InventSizeId, Type, BurningCode), InventTableModule
//   (ItemId, ModuleType: 1 = purchase, Price), Hon_SafetyStockTable (ItemId, wMSLocationId, InventLocationId, Year,
//   Month, Qty), VendTable (AccountNum), ProdTable (ProdId), Hon_StockOrderLine (PurchId, ItemId, Qty, QtyCancel),
//   PurchLine (InventTransId, PurchId, ItemId).
// Numbers handed out come from NumberSequence (one record per table: Table, Next).
using System;
using System.Collections.Generic;
using System.Linq;
using static Microsoft.Dynamics.BusinessConnectorNet.Axapta;

namespace Microsoft.Dynamics.BusinessConnectorNet
{
    /// <summary>
    /// Answers AxaptaRecord.Call by looking up "Table.method" in a case-insensitive dictionary and
    /// running the matching lambda with the session, the record buffer and the argument array. The
    /// lambdas act only through the session's Find, Where, Insert, Set, Delete and Next helpers, so
    /// every effect lands in the same tables that later calls and tests read. Check methods answer
    /// an empty string when all is well, or a message naming what is wrong. Create methods number
    /// the new record from the table's sequence and return that number. Init methods write fields
    /// into the buffer passed in and return null.
    /// </summary>
    static class XppMethods
    {
        delegate object Method(Axapta ax, AxaptaRecord rec, object[] a);

        static readonly Dictionary<string, Method> Methods = new Dictionary<string, Method>(StringComparer.OrdinalIgnoreCase)
        {
            // Burning and ICT code lists: records joined by ';', their fields by '|'.
            ["Hon_BurningCode.BurningCode"] = (ax, r, a) => Codes(ax.Where("Hon_BurningCode", "ItemId", a[0], "InventSizeId", a[1]), "BurningCode"),
            ["Hon_BurningCode.BurningCodeE"] = (ax, r, a) => Codes(ax.Where("Hon_BurningCode", "RecId", a[0]), "BurningCode"),
            ["Hon_BurningCode.BurningCodeNew"] = (ax, r, a) => Codes(ax.Where("Hon_BurningCode", "ItemId", a[0], "InventSizeId", a[1]), "BurningCode", "CustItemId"),
            ["Hon_BurningCode.BurningCodeNew9"] = (ax, r, a) =>
                Codes(ax.Where("Hon_BurningCode", "ItemId", a[0], "InventSizeId", a[1]), "BurningCode", "CustItemId", "CustAccount"),
            // every version of the item when no version is given
            ["Hon_BurningCode.BurningCodeA"] = (ax, r, a) => Codes(ax.Where("Hon_BurningCode", "ItemId", a[0])
                .Where(b => Text(a[1]) == "" || Text(Field(b, "InventSizeId")) == Text(a[1])), "InventSizeId", "BurningCode"),
            ["Hon_BurningCodeSet.BurningCode"] = (ax, r, a) =>
                Codes(ax.Where("Hon_BurningCodeSet", "ItemId", a[0], "InventSizeId", a[1], "Type", a[2]), "BurningCode"),

            // Expense reports
            ["TrvExpTable.TrvNum"] = (ax, r, a) => ax.Next("TrvExpTable", "EXP"),
            ["TrvExpTable.GetDimension"] = (ax, r, a) => Text(Field(ax.Find("EmplTable", "EmplId", a[0]), "Dimension[2]")),
            ["TrvExpTable.Hon_isExists"] = (ax, r, a) => ax.Find("TrvExpTable", "ExpNumber", a[0]) != null ? Text(a[0]) : "",
            ["TrvExpTable.deleteExpnumB"] = (ax, r, a) => ax.Delete("TrvExpTrans", "ExpNumber", a[0]) + ax.Delete("TrvExpTable", "ExpNumber", a[0]) > 0,
            ["TrvExpTrans.getAccountNum"] = (ax, r, a) => Text(Field(ax.Find("TrvCostType", "CostType", a[0]), "AccountNum")),
            ["TrvExpTrans.getAccountType"] = (ax, r, a) => (int)Number(Field(ax.Find("TrvCostType", "CostType", a[0]), "AccountType")),
            ["TrvExpTrans.GetDimension"] = (ax, r, a) => Text(Field(ax.Find("TrvExpTable", "ExpNumber", a[0]), "Dimension[2]")),
            ["TrvExpTrans.Hon_isExistsTrvExpTrans"] = (ax, r, a) => ax.Find("TrvExpTrans", "ExpNumber", a[0], "LineNumber", a[1]) != null ? Text(a[0]) : "",
            ["TrvExpTrans.updateStatus"] = (ax, r, a) => Void(() => ax.Set(ax.Where("TrvExpTrans", "ExpNumber", a[0]), "ApprovalStatus", 3)),
            ["LedgerTable.checkDimensionB"] = (ax, r, a) =>
                ax.Find("LedgerTable", "AccountNum", a[0]) != null && ax.Find("Dimensions", "DimensionCode", 1, "Num", a[1]) != null,

            // Purchase requisitions (an X++ real comes back as a double)
            ["PurchReqTable.TrvNum"] = (ax, r, a) => ax.Next("PurchReqTable", "PR"),
            ["PurchReqLine.GetSafetyStockTableNew1"] = (ax, r, a) => (double)Number(Field(ax.Find("Hon_SafetyStockTable",
                "ItemId", a[0], "wMSLocationId", a[1], "InventLocationId", a[2], "Year", a[3], "Month", a[4]), "Qty")),
            ["PurchReqLine.GetPurchReqLine_Price"] = (ax, r, a) => (double)(PurchPrice(ax, a[0]) * Number(a[1])),
            ["PurchReqLine.updateStatus"] = (ax, r, a) => Void(() => ax.Set(ax.Where("PurchReqLine", "PurchReqId", a[0]), "Status", 8)),
            ["PurchReqLine.initFromPurchReqTable_A"] = (ax, r, a) => Fill(r, "PurchReqId", a[0],
                "Requisitioner", Field(ax.Find("PurchReqTable", "PurchReqId", a[0]), "Requisitioner"),
                "Dimension[2]", Field(ax.Find("PurchReqTable", "PurchReqId", a[0]), "Dimension[2]")),
            ["PurchReqLine.initInventItem_AAB"] = (ax, r, a) => Fill(r, "ItemId", a[0], "LineNum", a[1], "PurchQty", a[2], "wMSLocationId", a[3],
                "InventLocationId", a[4], "PurchPrice", PurchPrice(ax, a[0]), "LineAmount", PurchPrice(ax, a[0]) * Number(a[2])),

            ["Hon_GPExpiryDate.GPExpiryDate"] = (ax, r, a) => Void(() =>
            {
                var gp = ax.Find("Hon_GPExpiryDate", "ItemId", a[0], "VendAccount", a[1]);
                if (gp == null) ax.Insert("Hon_GPExpiryDate", "ItemId", a[0], "VendAccount", a[1], "TransDate", a[2]);
                else ax.Set(new[] { gp }, "TransDate", a[2]);
            }),

            // SMT order transfer
            ["ProdTable.Hon_CheckProdSMTChangeTable"] = (ax, r, a) => Missing(ax, "VendTable", "AccountNum", a[0])
                ?? (ax.Find("Hon_ProdSMTChangeTable", "SmtId", a[2]) != null ? $"SMT order {a[2]} is already on a transfer." : ""),
            ["ProdTable.Hon_CreateProdSMTChangeTable"] = (ax, r, a) => Numbered(ax, "Hon_ProdSMTChangeTable", "ProdSMTChangeId", "SMT",
                "VendId", a[0], "TransDate", a[1], "SmtId", a[2], "SmtUser", a[3]),
            ["ProdTable.Hon_CheckProdSMTChangeTrans"] = (ax, r, a) =>
                Missing(ax, "Hon_ProdSMTChangeTable", "ProdSMTChangeId", a[0]) ?? Missing(ax, "ProdTable", "ProdId", a[4]) ?? "",
            ["ProdTable.Hon_CheckProdSMTChangeTrans2"] = (ax, r, a) =>
                Missing(ax, "ProdTable", "ProdId", a[0]) ?? Missing(ax, "VendTable", "AccountNum", a[1]) ?? Missing(ax, "ProdTable", "ProdId", a[5]) ?? "",
            ["ProdTable.Hon_CreateProdSMTChangeTrans"] = (ax, r, a) => Line(ax, "Hon_ProdSMTChangeTrans",
                "ProdSMTChangeId", a[0], "OrgProdId", a[1], "ItemId", a[2], "Qty", a[3], "InventBatchId", a[4], "ProdId", a[5]),
            ["ProdTable.Hon_deleteProdSMTChangeTable"] = (ax, r, a) =>
                ax.Delete("Hon_ProdSMTChangeTrans", "ProdSMTChangeId", a[0]) + ax.Delete("Hon_ProdSMTChangeTable", "ProdSMTChangeId", a[0]) > 0,

            ["Hon_StockOrderLine.CheckPurch"] = (ax, r, a) => ax.Find("Hon_StockOrderLine", "PurchId", a[0], "ItemId", a[1], "Qty", a[2], "QtyCancel", a[3]) != null,
            ["Hon_PauseInvent.insertNew"] = (ax, r, a) => Line(ax, "Hon_PauseInvent", "ProdId", a[0], "ItemId", a[1], "Hon_PauseReason", a[2], "Remarks", a[3], "Qty", a[4]),

            // Quality orders of the receiving system; the test AOS's method also takes the name (6 arguments)
            ["PurchLine.IWS_CreateQualityTable"] = (ax, r, a) => Numbered(ax, "IWS_QualityOrderTable", "IWS_QualityOrderId", "QO"),
            ["PurchLine.IWS_CreateQualityOrder"] = (ax, r, a) =>
            {
                var line = ax.Find("PurchLine", "InventTransId", a[0]) ?? throw new InvalidOperationException($"Lot ID {a[0]} is not on a purchase line.");
                bool named = a.Length == 6;
                return Line(ax, "IWS_QualityOrderTrans", "IWS_QualityOrderId", a.Length > 4 ? a[a.Length - 1] : "", "InventTransId", a[0],
                    "PurchId", Field(line, "PurchId"), "ItemId", Field(line, "ItemId"), "TransDate", a[1], "Qty", a[2],
                    "VendBatch", a[named ? 4 : 3], "Name", named ? a[3] : "");
            },

            ["LedgerJournalTable.Hon_CreateLedgerJournalTrans"] = (ax, r, a) =>
            {
                var done = ax.Find("LedgerJournalTrans", "Contract", a[0], "RefRecId", a[1]);
                if (done != null) return $"Payment {a[1]} of contract {a[0]} is already in journal {Field(done, "JournalNum")}.";
                string num = Numbered(ax, "LedgerJournalTable", "JournalNum", "LJ", "Contract", a[0]);
                return Line(ax, "LedgerJournalTrans", "JournalNum", num, "Contract", a[0], "RefRecId", a[1]);
            },

            // Inventory journals (PDA hub receipts, transfers, steel stiffeners)
            ["InventJournalTable.Hon_CreateInventJournalTable"] = (ax, r, a) => Numbered(ax, "InventJournalTable", "JournalId", "IJ", "VendId", a[0], "Posted", 0),
            ["InventJournalTable.Hon_CreateInventJournalTableGP1"] = (ax, r, a) => Numbered(ax, "InventJournalTable", "JournalId", "IJ", "Posted", 0),
            ["InventJournalTable.Hon_CreateInventJournalTrnas"] = JournalLine,
            ["InventJournalTable.Hon_CreateInventJournalTrnasNew"] = JournalLine,
            ["InventJournalTable.Hon_CreateInventJournalTrnasGP12"] = JournalLine,
            ["InventJournalTable.Hon_CreateIJTQualityOrder"] = (ax, r, a) =>
            {
                var lines = ax.Where("InventJournalTrans", "JournalId", a[0]);
                foreach (var l in lines)
                    Numbered(ax, "InventQualityOrderTable", "QualityOrderId", "QO", "JournalId", a[0], "ItemId", Field(l, "ItemId"), "Qty", Field(l, "Qty"));
                return lines.Count == 0 ? $"Journal {a[0]} has no lines." : "";
            },
            ["InventJournalTable.Hon_CheckInventJournalTable"] = CheckJournal,
            ["InventJournalTable.Hon_CheckInventJournalTable1"] = CheckJournal,
            ["InventJournalTable.Hon_CheckInventJournalTableNew"] = CheckJournal,
            ["InventJournalTable.Hon_PostInventJournalTable"] = PostJournal,
            ["InventJournalTable.Hon_PostInventJournalTable1"] = PostJournal,

            ["Hon_SMTTable2.MESTOAX"] = (ax, r, a) => ax.Find("Hon_SMTTable2", "FlowId", a[0]) != null ? $"Flow {a[0]} is already in AX." : Line(ax, "Hon_SMTTable2",
                "FlowId", a[0], "ItemId", a[1], "CreateBy", a[2], "wMSLocationId", a[3], "SMTGoodQty", a[4], "SMTGoodQty1", a[5], "SMTErrorQty", a[6],
                "FPCErrorRecycleQtyQuality", a[7], "FPCErrorRecycleQtyMiss", a[8]),
            ["Hon_ExpressTableA.InsertFromAPIB"] = (ax, r, a) => Line(ax, "Hon_ExpressTableA", "TransDate", a[0], "IWS_ExpressNum", a[1], "Qty", a[2],
                "Weight", a[3], "Price", a[4], "ExpressService", a[5], "ExpressCompany", a[6], "PickMan", a[7], "CompanyName", a[8]),
            ["WMSOrderTrans.mesmr08hInsert"] = (ax, r, a) =>
                ax.Find("WMSOrderTrans", "ShipOrder", a[0]) != null ? $"Ship order {a[0]} is already registered." : Line(ax, "WMSOrderTrans", "ShipOrder", a[0], "Status", 0),
            ["WMSOrderTrans.mesmr08hUpdate"] = (ax, r, a) =>
            {
                var rows = ax.Where("WMSOrderTrans", "ShipOrder", a[0]);
                ax.Set(rows, "Status", 1);
                return rows.Count == 0 ? $"Ship order {a[0]} is not registered." : "";
            },
            ["Hon_ProdRouteJournal.CreateNew"] = (ax, r, a) => ax.Find("ProdTable", "ProdId", a[0]) != null && Line(ax, "Hon_ProdRouteJournal",
                "ProdId", a[0], "OprNum", a[1], "Qty", a[2], "BadQty", a[3], "DateWIP", a[4], "OprId", a[5], "WiList", a[6]) == "",

            // Price journals: i == 1 a purchase price journal, else a sales one
            ["PriceDiscAdmTrans.CreatePriceDiscAdmTable"] = (ax, r, a) => PriceJournal(ax, a[0], ""),
            ["PriceDiscAdmTrans.CreatePriceDiscAdmTableNew"] = (ax, r, a) => PriceJournal(ax, a[0], a[1]),
            ["PriceDiscAdmTrans.CreatePriceDiscAdmTrans1"] = (ax, r, a) => Missing(ax, "PriceDiscAdmTable", "JournalNum", a[0]) ?? Line(ax, "PriceDiscAdmTrans",
                "JournalNum", a[0], "PriceType", a[1], "AccountNum", a[2], "ItemId", a[3], "Price", a[4], "InventSizeId", a[5]),
        };

        internal static object Call(Axapta ax, AxaptaRecord rec, string method, object[] args)
        {
            if (!Methods.TryGetValue(rec.Table + "." + method, out var m))
                throw new InvalidOperationException($"Method {method} is not found in table {rec.Table}.");
            return m(ax, rec, args);
        }

        static string Codes(IEnumerable<Newtonsoft.Json.Linq.JObject> records, params string[] fields)
        {
            return string.Join(";", records.Select(b => string.Join("|", fields.Select(f => Text(Field(b, f))))));
        }

        static decimal PurchPrice(Axapta ax, object item) { return Number(Field(ax.Find("InventTableModule", "ItemId", item, "ModuleType", 1), "Price")); }

        /// <summary>null when the table has a record with the value, else a message.</summary>
        static string Missing(Axapta ax, string table, string field, object value)
        {
            return ax.Find(table, field, value) == null ? $"{field} {value} does not exist in {table}." : null;
        }

        /// <summary>Inserts a record numbered from the table's sequence; returns the number.</summary>
        static string Numbered(Axapta ax, string table, string field, string prefix, params object[] fieldValues)
        {
            string num = ax.Next(table, prefix);
            ax.Insert(table, new object[] { field, num }.Concat(fieldValues).ToArray());
            return num;
        }

        /// <summary>Inserts a record made of the arguments; returns "" (no error).</summary>
        static string Line(Axapta ax, string table, params object[] fieldValues)
        {
            ax.Insert(table, fieldValues);
            return "";
        }

        /// <summary>Runs a method that returns nothing (void in X++: null here).</summary>
        static object Void(Action action)
        {
            action();
            return null;
        }

        /// <summary>Sets fields of the record buffer (the methods that init a record); returns nothing.</summary>
        static object Fill(AxaptaRecord r, params object[] fieldValues)
        {
            for (int i = 0; i < fieldValues.Length; i += 2) r.set_Field((string)fieldValues[i], fieldValues[i + 1]);
            return null;
        }

        static string PriceJournal(Axapta ax, object i, object empName)
        {
            return Numbered(ax, "PriceDiscAdmTable", "JournalNum", "PD", "Type", Number(i) == 1 ? "Purch" : "Sales", "EmpName", empName);
        }

        static string OpenJournal(Axapta ax, object journalId)
        {
            var j = ax.Find("InventJournalTable", "JournalId", journalId);
            return j == null ? $"Journal {journalId} does not exist." : Number(Field(j, "Posted")) == 1 ? $"Journal {journalId} is posted." : null;
        }

        /// <summary>Hon_CreateInventJournalTrnas(New) and ...GP12: (JournalId, ItemId, vendor, Qty, date, vendor batch[, bin]).</summary>
        static object JournalLine(Axapta ax, AxaptaRecord r, object[] a)
        {
            return OpenJournal(ax, a[0]) ?? Line(ax, "InventJournalTrans", "JournalId", a[0], "LineNum", ax.Where("InventJournalTrans", "JournalId", a[0]).Count + 1,
                "ItemId", a[1], "VendId", a[2], "Qty", a[3], "TransDate", a[4], "VendBatch", a[5], "wMSLocationId", a.Length > 6 ? a[6] : "");
        }

        /// <summary>(JournalId, ItemId, Qty, num, date): "" when the open journal has the item.</summary>
        static object CheckJournal(Axapta ax, AxaptaRecord r, object[] a)
        {
            return OpenJournal(ax, a[0])
                ?? (ax.Find("InventJournalTrans", "JournalId", a[0], "ItemId", a[1]) == null ? $"Item {a[1]} is not on journal {a[0]}." : "");
        }

        static object PostJournal(Axapta ax, AxaptaRecord r, object[] a)
        {
            if (OpenJournal(ax, a[0]) != null || ax.Find("InventJournalTrans", "JournalId", a[0]) == null) return false;
            ax.Set(ax.Where("InventJournalTable", "JournalId", a[0]), "Posted", 1);
            return true;
        }
    }
}
