/*
 * Starts a fake Excel application with the add-in loaded against a sample or given workbook. It
 * gives tests ways to click the ribbon, fill the writeback settings grid, press pane buttons, read
 * ranges by "Sheet!A1" address, and catch modal windows. Start opens and activates the workbook
 * only after the add-in's startup handler has run. Master and Pane are looked up again on each
 * get. Modal windows are found through the static Application.OpenForms, and the assembly
 * attribute turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ExampleHost;
using Microsoft.Office.Tools;
using RalbeNo.Controller;
using RalbeNo.View;
using RalbeNoCommon;
using RalbeNoCommon.Model;
using Excel = Microsoft.Office.Interop.Excel;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RalbeNo.Tests
{
    /// <summary>Excel with a workbook open and the add-in loaded, as the example host does.</summary>
    internal class Session
    {
        /// <summary>
        /// Each session owns its own Application and task pane collection. Messages gathers the
        /// text of every modal window seen by Answer.
        /// </summary>
        internal readonly Excel.Application App = new Excel.Application();
        internal readonly CustomTaskPaneCollection Panes = new CustomTaskPaneCollection();
        internal readonly List<string> Messages = new List<string>();
        internal Excel.Workbook Workbook;
        internal ThisAddIn AddIn;
        internal RibbonHost Ribbon;

        internal Session(Excel.Workbook workbook = null)
        {
            // When no workbook is passed, a new sample workbook is built in this session's App.
            Workbook = workbook ?? SampleWorkbook.Create(App, NewName());
            Start();
        }

        internal static string NewName()
        {
            // A new GUID folder on each call keeps every workbook path distinct.
            return $"/tmp/{Guid.NewGuid()}/Sample.xlsx";
        }

        /// <summary>The sample workbook with a Regions table that Sales[Region] relates to.</summary>
        internal static Excel.Workbook SampleWithRegions()
        {
            // Built in its own Application, apart from any Session.
            Excel.Workbook wb = SampleWorkbook.Create(new Excel.Application(), NewName());
            SampleWorkbook.AddTable(wb, "Regions", "Regions", new object[,] { { "Region", "Manager" }, { "North", "Ann" }, { "South", "Bob" } });
            // Links Sales[Region] to Regions[Region]; ModelTests reads this back as Many to One.
            wb.Model.AddRelationship("Sales", "Region", "Regions", "Region");
            return wb;
        }

        internal void Start()
        {
            AddIn = new ThisAddIn(App, Panes);
            Ribbon = new RibbonHost(AddIn.CreateRibbonExtensibilityObject());
            // The startup handler is called by hand, and only then is the workbook opened and
            // activated.
            AddIn.ThisAddIn_Startup(AddIn, EventArgs.Empty);
            App.Open(Workbook);
            App.Activate(Workbook);
        }

        internal Master Master
        {
            // A new ribbon object is created on each get and asked for the Master of this
            // workbook.
            get { return ((Ribbon1)AddIn.CreateRibbonExtensibilityObject()).MasterOf(Workbook); }
        }

        internal UCWritebackSettings Pane
        {
            // Single throws unless exactly one task pane has been created.
            get { return (UCWritebackSettings)Panes.Single().Control; }
        }

        /// <summary>Picks, in the settings grid row of the column, what the user picks.</summary>
        internal void Set(string column, ColumnWritebackType type, string source = null, AllocationMode? allocation = null, string weight = null, string measure = null)
        {
            UCWritebackSettings pane = Pane;
            // The row is found by the name in its column cell; Single throws if no row or several
            // rows match.
            DataGridViewRow row = pane.Grid.Rows.Cast<DataGridViewRow>().Single(x => (string)x.Cells[pane.ColumnIndex].Value == column);
            row.Cells[pane.TypeIndex].Value = type;
            // Every call writes all five cells, so any argument left unset clears its cell to
            // null.
            row.Cells[pane.SourceIndex].Value = source;
            row.Cells[pane.AllocationIndex].Value = allocation;
            row.Cells[pane.WeightedIndex].Value = weight;
            row.Cells[pane.MeasureIndex].Value = measure;
        }

        internal void Press(string text)
        {
            // Looks among all controls inside the pane for the one with this text.
            Program.Press(Program.ControlsOf<Control>(Pane), text);
        }

        /// <summary>Saves settings for the sample's Sales table through the pane, then commits them.</summary>
        internal void Prepare(AllocationMode allocation = AllocationMode.EQUAL_ALLOCATION, string weight = null)
        {
            // Settings is a toggle, so it is clicked only when the pane is not already showing.
            if (!Ribbon.Pressed("Settings"))
                Ribbon.Click("Settings");
            Set("'Sales'[Region]", ColumnWritebackType.Granularity, source: "'Sales'[Region]");
            Set("'Sales'[Product]", ColumnWritebackType.Granularity, source: "'Sales'[Product]");
            Set("'Sales'[Amount]", ColumnWritebackType.Editable, allocation: allocation, weight: weight, measure: "Sum of Amount");
            // Save shows a message box, so it runs under Answer to be closed.
            Answer(() => Press("Save"));
            Press("Commit");
        }

        internal Excel.Range this[string address]
        {
            // The text before the first '!' names the sheet and the text after it names the range;
            // an address without '!' throws on p[1].
            get { string[] p = address.Split('!'); return Workbook.Sheets[p[0]].Range[p[1]]; }
        }

        /// <summary>Runs the action; each modal window it opens is kept in Messages and handed to answer (closed by default).</summary>
        internal void Answer(Action action, Action<Form> answer = null)
        {
            // A 50 ms WinForms timer polls for modal forms while action is blocked inside the
            // form's modal loop.
            Timer timer = new Timer() { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(x => x.Modal).ToList())
                {
                    // The timer stays stopped while a form is handled, so another tick cannot
                    // start a second handling, and restarts afterwards.
                    timer.Stop();
                    // Reads the private msgbox_text field when the form's type has one; other
                    // forms record their title instead.
                    FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    Messages.Add(text != null ? (string)text.GetValue(f) : f.Text);
                    (answer ?? (x => x.Close()))(f);
                    timer.Start();
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                // Disposing in finally stops the polling even when action throws.
                timer.Dispose();
            }
        }
    }
}
