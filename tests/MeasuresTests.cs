/*
 * Drives the Measures dialog from the ribbon and replaces the first listed measure's formula. It
 * then checks that the model and a refreshed pivot both see the new expression.
 */
using System.Linq;
using System.Windows.Forms;
using ExampleHost;
using RalbeNoCommon.Model;
using Xunit;

namespace RalbeNo.Tests
{
    /// <summary>The measures dialog changes a PowerPivot measure's formula in the model.</summary>
    public class MeasuresTests
    {
        [Fact]
        public void ANewFormulaIsWrittenIntoTheModel()
        {
            Session s = new Session();
            string[] listed = null;
            // Answer hands the modal dialog to the lambda, which reads the list, edits the formula
            // and closes the dialog while Click is still waiting on it.
            s.Answer(() => s.Ribbon.Click("Measures"), form =>
            {
                ListBox list = Program.ControlsOf<ListBox>(form).Single();
                listed = list.Items.Cast<object>().Select(x => x.ToString()).ToArray();
                list.SelectedIndex = 0;
                Program.ControlsOf<TextBox>(form).Single().Text = "SUM('Sales'[Weight])";
                Program.ControlsOf<Button>(form).Single(x => x.Text == "Update").PerformClick();
                Program.ControlsOf<Button>(form).Single(x => x.Text == "Close").PerformClick();
            });

            Assert.Equal(new[] { "Sum of Amount", "Sum of Weight" }, listed);
            // Each model measure's formula is read through a new Measure built from its full name
            // and expression.
            var measures = s.Master.GetMeasures().ToDictionary(x => x.Name, x => new Measure(x.FullName, x.Expression).FormulaText);
            // Both measures now hold the Weight formula, so the first list entry, Sum of Amount,
            // was rewritten. FormulaText keeps a leading space.
            Assert.Equal(" SUM('Sales'[Weight])", measures["Sum of Amount"]);
            Assert.Equal(" SUM('Sales'[Weight])", measures["Sum of Weight"]);
            // Update makes the pivot evaluate the changed formula before C4 is read.
            s["Pivot!C4"].PivotTable.Update();
            Assert.Equal(1.0, s["Pivot!C4"].Value2);
        }
    }
}
