/*
 * Opens the writeback settings pane from the ribbon and checks its grid. It expects one row per
 * data column of the model, the source and measure drop-down lists, and the rows built again after
 * the model changes. It also checks that settings saved into a worksheet custom property come back
 * when the workbook is reopened. The Settings only filter and Cancel releasing the Settings toggle
 * are checked too.
 */
using System.Linq;
using System.Windows.Forms;
using RalbeNo.View;
using RalbeNoCommon;
using RalbeNoCommon.Model;
using Xunit;

namespace RalbeNo.Tests
{
    /// <summary>The settings pane, saved into the workbook and restored from it.</summary>
    public class SettingsTests
    {
        /// <summary>
        /// Values of one grid column, top row first.
        /// </summary>
        private static object[] Column(UCWritebackSettings pane, int index)
        {
            return pane.Grid.Rows.Cast<DataGridViewRow>().Select(x => x.Cells[index].Value).ToArray();
        }

        private static string[] Items(UCWritebackSettings pane, int index)
        {
            // Takes the choices from the combo column's DataSource, which must be a List of
            // RefColumn, and returns their Column text.
            return ((System.Collections.Generic.List<RefColumn>)((DataGridViewComboBoxColumn)pane.Grid.Columns[index]).DataSource).Select(x => x.Column).ToArray();
        }

        [Fact]
        public void ThePaneHasARowPerDataColumnAndTheLists()
        {
            Session s = new Session();
            s.Ribbon.Click("Settings");

            Assert.True(s.Ribbon.Pressed("Settings"));
            UCWritebackSettings pane = s.Pane;
            // Measures get no row. The source list below starts with an empty choice and leaves
            // out Weight.
            Assert.Equal(new object[] { "'Sales'[Region]", "'Sales'[Product]", "'Sales'[Amount]", "'Sales'[Weight]" }, Column(pane, pane.ColumnIndex));
            Assert.Equal(new[] { "", "'Sales'[Region]", "'Sales'[Product]", "'Sales'[Amount]" }, Items(pane, pane.SourceIndex));
            Assert.Equal(new[] { "", "Sum of Amount", "Sum of Weight" }, Items(pane, pane.MeasureIndex));

            // After a model change the pane reads the model again.
            ExampleHost.SampleWorkbook.AddTable(s.Workbook, "Regions", "Regions", new object[,] { { "Region" }, { "North" } });
            // The pane is toggled closed and open after ChangeModel so its rows are built from the
            // changed model; the new table's column is then the last row.
            s.App.ChangeModel(s.Workbook);
            s.Ribbon.Click("Settings");
            s.Ribbon.Click("Settings");
            Assert.Equal("'Regions'[Region]", Column(pane, pane.ColumnIndex).Last());
        }

        [Fact]
        public void SavedSettingsComeBackInTheNextMaster()
        {
            Session s = new Session();
            s.Ribbon.Click("Settings");
            s.Set("'Sales'[Region]", ColumnWritebackType.Granularity, source: "'Sales'[Region]");
            s.Set("'Sales'[Amount]", ColumnWritebackType.Editable, allocation: AllocationMode.WEIGHTED_ALLOCATION, weight: "[Measures].[Sum of Weight]", measure: "Sum of Amount");
            // Without an allocation an editable row is not saved.
            s.Set("'Sales'[Weight]", ColumnWritebackType.Editable, measure: "Sum of Weight");
            s.Answer(() => s.Press("Save"));
            // Save reports through a single message box, whose text Answer recorded.
            Assert.Equal(new[] { "Settings saved!" }, s.Messages);
            // Settings are stored as the value of a custom property on the first worksheet.
            string saved = s.Workbook.Worksheets[1].CustomProperties.Single(x => x.Name == "ralvevik.SETTINGS").Value;
            Assert.Contains("'Sales'[Amount]", saved);
            Assert.DoesNotContain("'Sales'[Weight]", saved);

            // Closing and reopening the workbook in the same App makes the next pane read the
            // property back.
            s.App.Close(s.Workbook);
            s.App.Open(s.Workbook);
            s.App.Activate(s.Workbook);
            s.Ribbon.Click("Settings");
            UCWritebackSettings pane = s.Pane;
            // Rows keep the order Region, Product, Amount, Weight. Only the saved rows get values
            // back, so Product and Weight come back empty.
            Assert.Equal(new object[] { ColumnWritebackType.Granularity, null, ColumnWritebackType.Editable, null }, Column(pane, pane.TypeIndex));
            Assert.Equal(new object[] { "'Sales'[Region]", null, null, null }, Column(pane, pane.SourceIndex));
            Assert.Equal(new object[] { null, null, AllocationMode.WEIGHTED_ALLOCATION, null }, Column(pane, pane.AllocationIndex));
            Assert.Equal(new object[] { null, null, "[Measures].[Sum of Weight]", null }, Column(pane, pane.WeightedIndex));
            Assert.Equal(new object[] { null, null, "Sum of Amount", null }, Column(pane, pane.MeasureIndex));

            s.Press("Settings only");
            // Settings only hides the rows that have no saved type.
            Assert.Equal(new[] { true, false, true, false }, pane.Grid.Rows.Cast<DataGridViewRow>().Select(x => x.Visible));

            s.Press("Cancel");
            // Cancel closes the pane and releases the ribbon toggle.
            Assert.False(s.Ribbon.Pressed("Settings"));
        }
    }
}
