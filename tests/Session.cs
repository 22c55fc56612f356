using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ExampleHost;
using Microsoft.Office.Tools;
using RalbeNo.Controller;
using Excel = Microsoft.Office.Interop.Excel;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RalbeNo.Tests
{
    /// <summary>Excel with a workbook open and the add-in loaded, as the example host does.</summary>
    internal class Session
    {
        internal readonly Excel.Application App = new Excel.Application();
        internal readonly CustomTaskPaneCollection Panes = new CustomTaskPaneCollection();
        internal readonly List<string> Messages = new List<string>();
        internal Excel.Workbook Workbook;
        internal ThisAddIn AddIn;
        internal RibbonHost Ribbon;

        internal Session(Excel.Workbook workbook = null)
        {
            Workbook = workbook ?? SampleWorkbook.Create(App, NewName());
            Start();
        }

        internal static string NewName()
        {
            return $"/tmp/{Guid.NewGuid()}/Sample.xlsx";
        }

        internal void Start()
        {
            AddIn = new ThisAddIn(App, Panes);
            Ribbon = new RibbonHost(AddIn.CreateRibbonExtensibilityObject());
            AddIn.ThisAddIn_Startup(AddIn, EventArgs.Empty);
            App.Open(Workbook);
            App.Activate(Workbook);
        }

        internal Master Master
        {
            get { return ((Ribbon1)AddIn.CreateRibbonExtensibilityObject()).MasterOf(Workbook); }
        }

        internal Excel.Range this[string address]
        {
            get { string[] p = address.Split('!'); return Workbook.Sheets[p[0]].Range[p[1]]; }
        }

        /// <summary>Runs the action; each modal window it opens is kept in Messages and handed to answer (closed by default).</summary>
        internal void Answer(Action action, Action<Form> answer = null)
        {
            Timer timer = new Timer() { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(x => x.Modal).ToList())
                {
                    timer.Stop();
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
                timer.Dispose();
            }
        }

        internal static IEnumerable<T> ControlsOf<T>(Control root)
        {
            return new[] { root }.Concat(root.Controls.Cast<Control>().SelectMany(x => ControlsOf<Control>(x))).OfType<T>();
        }
    }
}
