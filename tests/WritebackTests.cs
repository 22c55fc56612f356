/*
 * Runs writeback on the sample workbook after settings are saved and committed through the pane.
 * Pivot edits are checked against rows of the table on the Sales wbk sheet, the Sales_wbk model
 * table's record count, and pivot values after the edit. The facts cover when editing is enabled,
 * equal and weighted allocation, and an edit over two measures. They also cover manual calculation
 * with Calculate, and Refresh, Discard and showing or hiding the writeback sheet.
 */
using System.Linq;
using RalbeNoCommon;
using RalbeNoCommon.Model;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace RalbeNo.Tests
{
    /// <summary>The writeback session on the sample workbook, prepared through the pane.</summary>
    public class WritebackTests
    {
        /// <summary>
        /// Prepare commits the settings before Writeback is clicked, so the session starts with
        /// writeback on.
        /// </summary>
        private static Session Started(AllocationMode allocation = AllocationMode.EQUAL_ALLOCATION, string weight = null)
        {
            Session s = new Session();
            s.Prepare(allocation, weight);
            s.Ribbon.Click("Writeback");
            return s;
        }

        private static Excel.ListObject WbkTable(Session s)
        {
            return s.Workbook.Sheets["Sales wbk"].ListObjects[1];
        }

        private static object[][] Rows(Session s)
        {
            // The first list row is skipped, and each remaining row is flattened to its cell
            // values in column order.
            return WbkTable(s).ListRows.Skip(1).Select(x => ((object[,])x.Range.Value2).Cast<object>().ToArray()).ToArray();
        }

        private static void Edit(Session s, string address, object value)
        {
            // The target is selected first, because editing is enabled only while the selection
            // lies in the measure's value cells.
            s.App.Select(s[address]);
            // Clearing Messages first means the assertion below sees only windows opened by this
            // edit.
            s.Messages.Clear();
            s.Answer(() => s.App.Type(s[address], value));
            Assert.Empty(s.Messages);
        }

        [Fact]
        public void SelectingValueCellsOfTheMeasureEnablesEditing()
        {
            Session s = Started();
            Assert.True(s.Ribbon.Pressed("Writeback"));
            // The writeback settings are keyed by the measure's MDX member name.
            Assert.Contains("[Measures].[Sum of Amount]", s.Master.WritebackSettingsExt.Keys);
            Excel.PivotTable pivot = s["Pivot!C4"].PivotTable;

            // A selection inside column C enables editing; a selection that takes in column B or
            // leaves the pivot turns it off.
            s.App.Select(s["Pivot!C4:C6"]);
            Assert.True(pivot.EnableDataValueEditing);
            s.App.Select(s["Pivot!B4:C4"]);
            Assert.False(pivot.EnableDataValueEditing);
            s.App.Select(s["Pivot!C4"]);
            s.App.Select(s["Data!A1"]);
            Assert.False(pivot.EnableDataValueEditing);
            // Typing into the pivot while editing is off fails with a COMException.
            Assert.Throws<System.Runtime.InteropServices.COMException>(() => s.App.Type(s["Pivot!C4"], 1.0));
        }

        [Fact]
        public void AnEditIsAllocatedEquallyOverItsLeaves()
        {
            Session s = Started();
            int updates = 0;
            // Counts pivot update events so the test can check that one edit causes exactly one
            // update.
            s.App.SheetPivotTableUpdate += (sh, pt) => updates++;

            Edit(s, "Pivot!C6", 400);

            // Each written row holds the Region and Product keys, the allocated value, and the two
            // keys joined by a dot.
            Assert.Equal(new[] { new object[] { "North", "Apples", 100.0, "North.Apples" }, new object[] { "North", "Pears", 0.0, "North.Pears" } }, Rows(s));
            // RecordCount counts every list row, including the first one that Rows skips.
            Assert.Equal(3, s.Workbook.Model.ModelTables["Sales_wbk"].RecordCount);
            Assert.Equal(1, updates);
            Assert.Equal(300.0, s["Pivot!C6"].Value2);

            // A second edit on a key that has a row adds to that row.
            Edit(s, "Pivot!C4", 150);
            // The count stays at two: the edit on C4 changed the existing North Apples row instead
            // of adding a new one.
            Assert.Equal(new object[] { "North", "Apples", 150.0, "North.Apples" }, Rows(s)[0]);
            Assert.Equal(2, Rows(s).Length);

            // A cleared cell is refused as a null allocation, and the pivot shows its value again.
            s.Answer(() => s.App.Type(s["Pivot!C5"], null));
            Assert.Contains(s.Messages, x => x.Contains("null allocation."));
            Assert.Equal(200.0, s["Pivot!C5"].Value2);
            // After the refusal the pivot cache is left with refresh enabled.
            Assert.True(s["Pivot!C5"].PivotTable.PivotCache().EnableRefresh);
        }

        [Fact]
        public void AnEditOverTwoMeasuresWritesEachWithItsOwnSettings()
        {
            Excel.Workbook wb = ExampleHost.SampleWorkbook.Create(new Excel.Application(), Session.NewName());
            Excel.Worksheet both = wb.Worksheets.Add();
            both.Name = "Both";
            // A second pivot with both measures, so a single typed range can cover a cell of each.
            new Excel.PivotTable(both.Range["A3"], new[] { "[Measures].[Sum of Amount]", "[Measures].[Sum of Weight]" }, "[Sales].[Region]", "[Sales].[Product]");
            Session s = new Session(wb);
            s.Ribbon.Click("Settings");
            // Weight gets its own editable row before Prepare. Prepare's Set calls leave that row
            // alone and skip the Settings click, since the pane is already showing.
            s.Set("'Sales'[Weight]", ColumnWritebackType.Editable, allocation: AllocationMode.EQUAL_ALLOCATION, measure: "Sum of Weight");
            s.Prepare();
            s.Ribbon.Click("Writeback");

            Edit(s, "Both!C4:D4", new object[,] { { 120.0, 4.0 } });
            // One written row carries both values, Amount and Weight, each allocated by its own
            // setting.
            Assert.Equal(new[] { new object[] { "North", "Apples", 20.0, 3.0, "North.Apples" } }, Rows(s));
        }

        [Fact]
        public void AnEditIsAllocatedByTheWeightExpression()
        {
            // Weighted allocation takes its weights from the Sum of Weight measure.
            Session s = Started(AllocationMode.WEIGHTED_ALLOCATION, "[Measures].[Sum of Weight]");

            Edit(s, "Pivot!C10", 1000);

            // Weights 1, 3, 2.5 and 1.5 share 1000 as 125, 375, 312.5 and 187.5, rounded keeping the total.
            Assert.Equal(new object[] { 25.0, 175.0, 163.0, 137.0 }, Rows(s).Select(x => x[2]));
        }

        [Fact]
        public void ManualCalculationKeepsEditsPendingUntilCalculate()
        {
            Session s = Started();
            // Under manual calculation, edits wait to be written.
            s.Ribbon.Click("ManualCalculation");

            Edit(s, "Pivot!C4", 120);
            Edit(s, "Pivot!C7", 160);
            // Nothing is written yet, and Calculate is enabled to write the pending edits.
            Assert.Empty(Rows(s));
            Assert.True(s.Ribbon.Enabled("Calculate"));

            s.Ribbon.Click("Calculate");
            // One Calculate writes both pending edits and then disables itself.
            Assert.Equal(new[] { new object[] { "North", "Apples", 20.0, "North.Apples" }, new object[] { "South", "Apples", 10.0, "South.Apples" } }, Rows(s));
            Assert.False(s.Ribbon.Enabled("Calculate"));
        }

        [Fact]
        public void RefreshDiscardAndTheWritebackSheets()
        {
            Session s = Started();
            Edit(s, "Pivot!C6", 400);
            Assert.True(s.Ribbon.Enabled("Discard"));

            // Rows deleted on the sheet are seen after Refresh.
            WbkTable(s).ListRows[3].Delete();
            WbkTable(s).ListRows[2].Delete();
            Assert.True(s.Ribbon.Enabled("Discard"));
            // Refresh reads the sheet's rows back into the model, leaving one record and nothing
            // to discard.
            s.Ribbon.Click("Refresh");
            Assert.False(s.Ribbon.Enabled("Discard"));
            Assert.Equal(1, s.Workbook.Model.ModelTables["Sales_wbk"].RecordCount);

            Edit(s, "Pivot!C6", 400);
            // Discard takes the writeback table, in both the sheet and the model, back to its
            // single kept row.
            s.Ribbon.Click("Discard");
            Assert.Empty(Rows(s));
            Assert.Equal(1, WbkTable(s).ListRows.Count);
            Assert.Equal(1, s.Workbook.Model.ModelTables["Sales_wbk"].RecordCount);
            Assert.False(s.Ribbon.Enabled("Discard"));

            // WbkSheets toggles the writeback sheet between visible and very hidden.
            s.Ribbon.Click("WbkSheets");
            Assert.Equal(Excel.XlSheetVisibility.xlSheetVisible, s.Workbook.Sheets["Sales wbk"].Visible);
            s.Ribbon.Click("WbkSheets");
            Assert.Equal(Excel.XlSheetVisibility.xlSheetVeryHidden, s.Workbook.Sheets["Sales wbk"].Visible);
        }
    }
}
