/*
 * Keeps one Master per open workbook in a dictionary and answers the ribbon's callbacks from the
 * Master whose Active flag is set. ThisAddIn's events call Open, MasterOf and Close. The
 * getEnabled and getPressed callbacks read that Master's state. The onToggle and onButton
 * callbacks change it, then invalidate the ribbon so the host asks for every control's state
 * again. With no active Master, every control reads as disabled and unpressed and every action
 * does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using RalbeNo.Controller;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace RalbeNo
{
    /// <summary>
    /// The add-in's ribbon (Ribbon1.xml). Each workbook has its Master; the controls act on the active
    /// workbook's Master and are enabled only while there is one.
    /// </summary>
    [ComVisible(true)]
    public class Ribbon1 : Office.IRibbonExtensibility
    {
        /// <summary>
        /// Stays null until the host calls Ribbon_Load, so InvalidateRibbon does nothing before
        /// then.
        /// </summary>
        private Office.IRibbonUI _ribbon;
        /// <summary>
        /// Keyed by the workbook object itself; a second Open for the same workbook replaces its
        /// entry.
        /// </summary>
        private Dictionary<Excel.Workbook, Master> _masters = new Dictionary<Excel.Workbook, Master>();

        public string GetCustomUI(string ribbonID)
        {
            // The name is the default namespace plus the embedded file name. If it does not match,
            // GetManifestResourceStream returns null and the StreamReader constructor throws.
            using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("RalbeNo.Ribbon1.xml")))
                return reader.ReadToEnd();
        }

        public void Ribbon_Load(Office.IRibbonUI ribbonUI)
        {
            _ribbon = ribbonUI;
        }

        internal void Open(Excel.Workbook wb)
        {
            // No invalidation here: the new Master only shows on the ribbon once a
            // WorkbookActivate marks it active.
            _masters[wb] = new Master(this, wb);
        }

        internal Master MasterOf(Excel.Workbook wb)
        {
            Master master;
            return _masters.TryGetValue(wb, out master) ? master : null;
        }

        internal void Close(Excel.Workbook wb)
        {
            // A workbook that never got a Master is ignored.
            Master master = MasterOf(wb);
            if (master == null)
                return;
            // The Master is closed before it leaves the dictionary, so it is still found if
            // MasterOf is called while it closes.
            master.Close();
            _masters.Remove(wb);
            // Refreshes the controls, which turn disabled if the closed workbook held the active
            // Master.
            InvalidateRibbon();
        }

        private Master ActiveMaster
        {
            // Searches on every callback. If more than one Master were active, the first in
            // dictionary order would win.
            get { return _masters.Values.FirstOrDefault(x => x.Active); }
        }

        internal void InvalidateRibbon()
        {
            if (_ribbon != null)
                _ribbon.Invalidate();
        }

        public bool GetEnabled(Office.IRibbonControl control)
        {
            Master master = ActiveMaster;
            if (master == null)
                return false;

            switch (control.Id)
            {
                case "Writeback": return master.IsPrepared;
                // Current can be null, and then Calculate stays disabled.
                case "Calculate": return master.Current != null && master.Current.CalculateChangesEnabled;
                case "Discard": return master.DiscardChangesEnabled;
                // Controls not listed here, such as Refresh or Measures, are enabled whenever some
                // Master is active.
                default: return true;
            }
        }

        public bool GetPressed(Office.IRibbonControl control)
        {
            Master master = ActiveMaster;
            if (master == null)
                return false;

            switch (control.Id)
            {
                case "Writeback": return master.Enabled;
                case "ManualCalculation": return master.ManuallyCalculateChanges;
                case "Settings": return master.SettingsPaneVisible;
                case "WbkSheets": return master.WbkSheetsVisible;
                // Plain buttons and unknown ids never show as pressed.
                default: return false;
            }
        }

        public void OnToggle(Office.IRibbonControl control, bool pressed)
        {
            Master master = ActiveMaster;
            if (master == null)
                return;

            switch (control.Id)
            {
                case "Writeback": master.Enabled = pressed; break;
                case "ManualCalculation": master.ManuallyCalculateChanges = pressed; break;
                case "Settings": master.SettingsPaneVisible = pressed; break;
                case "WbkSheets": master.WbkSheetsVisible = pressed; break;
            }
            // Invalidates even for an unknown id, so the pressed state is always read back from
            // the Master.
            InvalidateRibbon();
        }

        public void OnButton(Office.IRibbonControl control)
        {
            Master master = ActiveMaster;
            if (master == null)
                return;

            switch (control.Id)
            {
                case "Calculate":
                    // Current is not checked here; the button is enabled only while Current is
                    // non-null. Calculate runs before Update, so Update works on the newly
                    // computed changes.
                    master.Current.Calculate();
                    master.Current.Update();
                    break;
                case "Refresh": master.Refresh(); break;
                case "Discard": master.Discard(); break;
                case "Measures": master.ShowMeasures(); break;
            }
            InvalidateRibbon();
        }
    }
}
