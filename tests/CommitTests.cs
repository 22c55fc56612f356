/*
 * Checks what Prepare builds after columns of a sample workbook are set up in the settings pane.
 * For a source table it makes a very hidden sheet holding a writeback list object with a computed
 * key column. It marks the first sheet as running, which enables Writeback. It adds model objects
 * that tie the writeback table to the source: a computed key, a relationship, cloned
 * relationships, and a computed replacement for each editable column. Closing and reopening the
 * workbook must leave the master prepared.
 */
using System.Linq;
using ExampleHost;
using RalbeNoCommon;
using RalbeNoCommon.Model;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace RalbeNo.Tests
{
    /// <summary>Commit prepares the workbook for writeback.</summary>
    public class CommitTests
    {
        [Fact]
        public void CommitAddsTheWritebackSheetsTablesAndModelObjects()
        {
            Excel.Workbook wb = Session.SampleWithRegions();
            SampleWorkbook.AddTable(wb, "Budget", "Budget Plan", new object[,] { { "Year", "Plan" }, { 2024.0, 10.5 } });
            Session s = new Session(wb);
            s.Ribbon.Click("Settings");
            // Year is set as granularity and Plan as editable with equal allocation against Sum of
            // Amount, so Budget Plan also gets writeback objects.
            s.Set("'Budget Plan'[Year]", ColumnWritebackType.Granularity, source: "'Budget Plan'[Year]");
            s.Set("'Budget Plan'[Plan]", ColumnWritebackType.Editable, allocation: AllocationMode.EQUAL_ALLOCATION, measure: "Sum of Amount");
            s.Prepare();

            Excel.Worksheet sheet = wb.Sheets["Sales wbk"];
            Assert.Equal(Excel.XlSheetVisibility.xlSheetVeryHidden, sheet.Visible);
            Assert.Equal("Sales", sheet.CustomProperties.Single(x => x.Name == "ralvevik.SHEET_WBKTABLE").Value);
            Excel.ListObject table = sheet.ListObjects[1];
            Assert.Equal("Sales_wbk", table.Name);
            // Row 2 is the first body row. Its placeholder Region and Product are ".", and the key
            // formula on D2 joins them around "." into "...".
            Assert.Equal(new object[] { "Region", "Product", "Amount", "_HKEY_" }, ((object[,])table.HeaderRowRange.Value2).Cast<object>());
            Assert.Equal(new object[] { ".", ".", 0.0, "..." }, ((object[,])table.ListRows[1].Range.Value2).Cast<object>());
            Assert.Equal("=[Region] & \".\" & [Product]", sheet.Range["D2"].FormulaR1C1);
            // Spaces in a table name become underscores in the writeback table's name, while the
            // sheet name keeps them.
            Assert.Equal("Budget_Plan_wbk", wb.Sheets["Budget Plan wbk"].ListObjects[1].Name);

            Assert.Equal("True", wb.Worksheets[1].CustomProperties.Single(x => x.Name == "ralvevik.RUNNING").Value);
            Assert.True(s.Ribbon.Enabled("Writeback"));

            IAnalysisServices srv = Factory.CreateInstance();
            srv.Initialize(wb);
            Model model = srv.GetModel();
            Table sales = model.GetTableByName("Sales"), wbk = model.GetTableByName("Sales_wbk");
            Assert.Equal(srv.GetDimensionIDByName("Sales_wbk"), wbk.ID);
            Column hkey = sales.GetColumnByName("_HKEY_");
            Assert.Equal(ColumnType.COMPUTED, hkey.ColumnType);
            Assert.Equal("[Region] & \".\" & [Product]", hkey.Expression);
            Assert.Contains(sales.Relations, x => x.From == hkey && x.To == wbk.GetColumnByName("_HKEY_"));
            // The source Amount is kept as _Amount. Amount becomes a computed column that takes
            // the related writeback value when it is a number, and otherwise the kept source
            // value.
            Assert.Equal(ColumnType.DEFAULT, sales.GetColumnByName("_Amount").ColumnType);
            Assert.Equal("IF( ISNUMBER( RELATED('Sales_wbk'[Amount]) ), RELATED('Sales_wbk'[Amount]), 'Sales'[_Amount] )", sales.GetColumnByName("Amount").Expression);
            // The source table's relationships are cloned onto the writeback table.
            Assert.Contains(wbk.Relations, x => x.From == wbk.GetColumnByName("Region") && x.To == model.GetTableByName("Regions").GetColumnByName("Region"));
            Assert.NotNull(model.GetTableByName("Budget Plan").GetColumnByName("_Plan"));

            // Closing and opening again checks that the prepared state survives a reopen.
            s.App.Close(wb);
            s.App.Open(wb);
            s.App.Activate(wb);
            Assert.True(s.Master.IsPrepared);
        }
    }
}
