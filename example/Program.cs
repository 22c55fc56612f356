// The example host: a stand-in for Excel that does Excel's part and no more. It opens the sample workbook,
// loads the add-in through ThisAddIn as VSTO does, then performs the user's actions read from standard
// input, one a line, while the add-in's windows stay responsive.
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Tools;
using RalbeNo;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExampleHost
{
    /// <summary>
    /// Runs on two threads. The main thread runs the message loop and every action. A background
    /// thread reads input lines and hands each one over, then waits until the action ends or a
    /// modal window opens.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Each action word here is a case in Run.
        /// </summary>
        private const string Help =
            "Actions: click <ribbon id> | select <Sheet>!<A1[:B2]> | type <Sheet>!<A1> <number> | print <Sheet> | ribbon\n" +
            "         press <button text> | set <column> <grid column> <text> | pick <list item> | fill <text> | quit";

        /// <summary>
        /// Set once in Main before the reader thread starts, then used by Run's helpers on the UI
        /// thread.
        /// </summary>
        private static Excel.Application _app;
        private static Excel.Workbook _workbook;
        private static RibbonHost _ribbon;

        [STAThread]
        public static int Main(string[] args)
        {
            _app = new Excel.Application();
            _workbook = SampleWorkbook.Create(_app, System.IO.Path.GetFullPath("Sample.xlsx"));
            // The ribbon host is built before Startup, so Ribbon_Load has already handed the
            // add-in its IRibbonUI.
            ThisAddIn addIn = new ThisAddIn(_app, new CustomTaskPaneCollection());
            _ribbon = new RibbonHost(addIn.CreateRibbonExtensibilityObject());
            // Startup subscribes before Open, so the WorkbookOpen event reaches Ribbon1.Open and
            // creates the Master.
            addIn.ThisAddIn_Startup(addIn, EventArgs.Empty);
            _app.Open(_workbook);
            // Activation marks the Master active; without it every ribbon control would read as
            // disabled.
            _app.Activate(_workbook);
            Console.WriteLine("Sample.xlsx is open with the add-in loaded.");
            Console.WriteLine(Help);

            // Created on the thread that runs Application.Run, so BeginInvoke on it runs the
            // action on that thread.
            Control ui = new Control();
            ui.CreateControl();
            Thread reader = new Thread(() =>
            {
                string line;
                // Stops at end of input or on "quit". In both cases "quit" is then performed, so
                // the workbook closes before the loop exits.
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                    Perform(ui, line.Trim());
                Perform(ui, "quit");
                ui.BeginInvoke((Action)Application.ExitThread);
            });
            // A background thread cannot keep the process alive while it is blocked in ReadLine.
            reader.IsBackground = true;
            reader.Start();
            Application.Run();
            return 0;
        }

        /// <summary>
        /// Runs the action on the windows' thread; when it opens a modal window, the next line is read
        /// while the window waits (it is the one to answer).
        /// </summary>
        private static void Perform(Control ui, string line)
        {
            if (line.Length == 0)
                return;
            // done is set when Run returns or, earlier, when a modal window is waiting.
            ManualResetEventSlim done = new ManualResetEventSlim();
            EventHandler idle = (s, e) =>
            {
                // Idle also fires inside a modal window's own loop. This is how the reader learns
                // that Run is blocked in ShowDialog and the next line must answer that window.
                if (done.IsSet || !Application.OpenForms.Cast<Form>().Any(x => x.Modal)) return;
                Console.WriteLine("window open: " + string.Join(", ", Application.OpenForms.Cast<Form>().Where(x => x.Modal).Select(x => x.Text.Length > 0 ? x.Text : "a message box (press OK)")));
                done.Set();
            };
            // BeginInvoke rather than Invoke: a modal window would otherwise keep the reader
            // blocked forever.
            ui.BeginInvoke((Action)(() =>
            {
                Application.Idle += idle;
                try
                {
                    Run(line);
                }
                catch (Exception e)
                {
                    // A failing action is printed and the loop goes on with the next line.
                    Console.WriteLine("error: " + e.Message);
                }
                finally
                {
                    // Removing the handler first stops a later idle from reporting an old window.
                    // Setting done again after the idle handler set it is harmless.
                    Application.Idle -= idle;
                    done.Set();
                }
            }));
            done.Wait();
        }

        private static void Run(string line)
        {
            // Splits at the first space only, so for "fill a b" rest is "a b" with its spaces
            // kept.
            string[] words = line.Split(new[] { ' ' }, 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0])
            {
                case "click":
                    if (!_ribbon.Click(rest))
                        Console.WriteLine(rest + " is disabled");
                    break;
                case "select":
                    _app.Select(RangeOf(rest));
                    break;
                case "type":
                    string[] parts = rest.Split(' ');
                    // For "type Data!C2 120", parts[0] is "Data!C2" and parts[1] is "120". The
                    // invariant culture makes "." the decimal point on any system.
                    _app.Type(RangeOf(parts[0]), double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case "print":
                    Print(_workbook.Sheets[rest]);
                    break;
                case "ribbon":
                    foreach (string id in _ribbon.Ids)
                        Console.WriteLine($"{id}: {(_ribbon.Enabled(id) ? "enabled" : "disabled")}{(_ribbon.Pressed(id) ? ", pressed" : "")}");
                    break;
                case "press":
                    Press(Controls(), rest);
                    break;
                case "set":
                    SetGridCell(rest);
                    break;
                case "pick":
                    // Takes the first list box that holds an item with this text.
                    ListBox list = Controls().OfType<ListBox>().First(x => x.Items.Cast<object>().Any(i => i.ToString() == rest));
                    // Setting SelectedIndex raises SelectedIndexChanged, so, for example, the
                    // measures dialog shows the picked formula.
                    list.SelectedIndex = list.Items.Cast<object>().Select(i => i.ToString()).ToList().IndexOf(rest);
                    break;
                case "fill":
                    // Targets the first enabled multiline box, such as the measures dialog's
                    // formula once an editable measure is picked.
                    Controls().OfType<TextBox>().First(x => x.Enabled && x.Multiline).Text = rest;
                    break;
                case "quit":
                    // Closing raises the before-close event, so the add-in closes and drops the
                    // workbook's Master.
                    _app.Close(_workbook);
                    break;
                default:
                    Console.WriteLine("unknown action: " + line);
                    Console.WriteLine(Help);
                    break;
            }
        }

        private static Excel.Range RangeOf(string address)
        {
            // "Data!A1:B2" gives sheet "Data" and range "A1:B2". An address without '!' or with
            // more than one is rejected.
            string[] parts = address.Split('!');
            if (parts.Length != 2)
                throw new ArgumentException("unknown address " + address + " (Sheet!A1)");
            return _workbook.Sheets[parts[0]].Range[parts[1]];
        }

        private static void Print(Excel.Worksheet sheet)
        {
            // Item1 is the row count and Item2 the column count; both run from 1.
            Tuple<int, int> extent = sheet.UsedExtent;
            for (int r = 1; r <= extent.Item1; r++)
            {
                object[] cells = Enumerable.Range(1, extent.Item2).Select(c => (object)sheet.Cells[r, c].Value2).ToArray();
                // The row number comes first, then the cells separated by tabs, formatted in the
                // invariant culture.
                Console.WriteLine(r + "\t" + string.Join("\t", cells.Select(x => Convert.ToString(x, System.Globalization.CultureInfo.InvariantCulture))));
            }
        }

        /// <summary>The controls of the open windows, the last opened first.</summary>
        private static System.Collections.Generic.IEnumerable<Control> Controls()
        {
            // Reversed so the newest window is searched first. ToList takes a snapshot before an
            // action opens or closes windows.
            return Application.OpenForms.Cast<Form>().Reverse().SelectMany(ControlsOf<Control>).ToList();
        }

        /// <summary>Clicks the enabled button, or ticks the check box, with that text.</summary>
        public static void Press(System.Collections.Generic.IEnumerable<Control> controls, string text)
        {
            // First throws when no enabled control has this text. A check box is toggled; anything
            // else is taken to be a Button.
            Control target = controls.First(x => x is ButtonBase && x.Text == text && x.Enabled);
            if (target is CheckBox box)
                box.Checked = !box.Checked;
            else
                ((Button)target).PerformClick();
        }

        /// <summary>The control and all the controls it holds, of that type.</summary>
        public static System.Collections.Generic.IEnumerable<T> ControlsOf<T>(Control root)
        {
            // Pre-order: the root comes first, then each child's whole subtree in turn.
            return new[] { root }.Concat(root.Controls.Cast<Control>().SelectMany(ControlsOf<Control>)).OfType<T>();
        }

        /// <summary>set 'Sales'[Amount] Allocation Equal Allocation: a settings grid cell, by the text it shows.</summary>
        private static void SetGridCell(string rest)
        {
            // The column name runs up to the first ']'. For "'Sales'[Amount] Weighted
            // 'Sales'[Weight]", column is "'Sales'[Amount]", words[0] is "Weighted" and text is
            // "'Sales'[Weight]".
            int close = rest.IndexOf(']');
            string column = rest.Substring(0, close + 1);
            string[] words = rest.Substring(close + 1).Trim().Split(new[] { ' ' }, 2);
            DataGridView grid = Controls().OfType<DataGridView>().First();
            DataGridViewRow row = grid.Rows.Cast<DataGridViewRow>().First(x => (string)x.Cells[0].Value == column);
            DataGridViewCell cell = row.Cells[words[0]];
            string text = words.Length > 1 ? words[1] : "";
            if (cell.OwningColumn is DataGridViewComboBoxColumn combo)
            {
                // Matches the item by its display text, then stores its value member, which is
                // what a user's pick in the combo stores.
                object item = ((IList)combo.DataSource).Cast<object>().First(x => Convert.ToString(x.GetType().GetProperty(combo.DisplayMember).GetValue(x)) == text);
                cell.Value = item.GetType().GetProperty(combo.ValueMember).GetValue(item);
            }
            else
                cell.Value = text;
        }
    }
}
