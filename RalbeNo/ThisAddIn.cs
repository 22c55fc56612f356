/*
 * Connects Excel's application events to the per-workbook Masters held by Ribbon1. The constructor
 * stores Excel's Application and task panes and publishes the add-in through Globals.
 * ThisAddIn_Startup makes sure the single Ribbon1 exists, then subscribes handlers. Each handler
 * looks up the Master of the event's workbook and does nothing when there is none.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Office.Tools;
using RalbeNo.Controller;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace RalbeNo
{
    /// <summary>
    /// The class Excel starts. The host (VSTO) hands in Excel's Application and the task pane collection,
    /// asks for the ribbon, then calls ThisAddIn_Startup, which joins Excel's events to each workbook's Master.
    /// </summary>
    public class ThisAddIn
    {
        /// <summary>
        /// One instance, shared by the host's ribbon request and by the event handlers, so both see
        /// the same Masters.
        /// </summary>
        private Ribbon1 _ribbon;

        public ThisAddIn(Excel.Application application, CustomTaskPaneCollection customTaskPanes)
        {
            Application = application;
            CustomTaskPanes = customTaskPanes;
            // Set during construction, so code reaching Globals.ThisAddIn finds this instance from
            // then on.
            Globals.ThisAddIn = this;
        }

        public Excel.Application Application { get; private set; }

        public CustomTaskPaneCollection CustomTaskPanes { get; private set; }

        public Office.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            // Repeated calls return the same Ribbon1, whether the host or Startup calls first.
            if (_ribbon == null)
                _ribbon = new Ribbon1();
            return _ribbon;
        }

        public void ThisAddIn_Startup(object sender, EventArgs e)
        {
            CreateRibbonExtensibilityObject();
            // Only workbooks opened after this subscription get a Master; one already open when
            // Startup runs gets none.
            Application.WorkbookOpen += _ribbon.Open;
            Application.WorkbookActivate += (wb) => SetActive(wb, true);
            Application.WorkbookDeactivate += (wb) => SetActive(wb, false);
            Application.SheetSelectionChange += Application_SheetSelectionChange;
            Application.SheetChange += (sh, target) => MasterOf(sh)?.OnSheetChange(target);
            Application.SheetPivotTableUpdate += (sh, target) => MasterOf(sh)?.OnPivotTableUpdate(target);
            Application.WorkbookModelChange += (wb, changes) => _ribbon.MasterOf(wb)?.ModelChange(changes);
            // cancel is left unchanged, so the close goes ahead once the Master has been closed
            // and removed.
            Application.WorkbookBeforeClose += (Excel.Workbook wb, ref bool cancel) => _ribbon.Close(wb);
        }

        private Master MasterOf(object sheet)
        {
            // The worksheet's Parent is its workbook, which is the dictionary key.
            return _ribbon.MasterOf(((Excel.Worksheet)sheet).Parent);
        }

        private void SetActive(Excel.Workbook wb, bool active)
        {
            Master master = _ribbon.MasterOf(wb);
            if (master != null)
                master.Active = active;
        }

        private void Application_SheetSelectionChange(object sh, Excel.Range target)
        {
            Master master = MasterOf(sh);
            if (master == null)
                return;

            // The selection's pivot table, or none outside a pivot.
            Excel.PivotTable pivotTable = null;
            try
            {
                // Excel raises a COMException when the range lies outside any pivot table; that
                // case leaves pivotTable null.
                pivotTable = target.PivotTable;
            }
            catch (COMException)
            {
            }
            master.SelectionChange(pivotTable, target);
        }
    }

    internal static class Globals
    {
        /// <summary>
        /// Assigned by the ThisAddIn constructor, and null before it runs.
        /// </summary>
        internal static ThisAddIn ThisAddIn { get; set; }
    }
}
