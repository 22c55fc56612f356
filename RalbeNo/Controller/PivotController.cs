/*
 * Drives writeback editing of one Excel pivot table through a state machine. Sheet edits to value
 * cells move it to PENDING, which switches off pivot cache refresh, and their new values are
 * gathered per measure in _dataChanges. Calculate then runs the parent's calculation, save and
 * process steps and returns to DEFAULT. Update refreshes the pivot while the state is UPDATE, so
 * an OnUpdate arriving meanwhile does nothing. An edit that touches any non-value cell discards
 * all pending changes through UndoPending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using RalbeNo.Utility;

namespace RalbeNo.Controller
{
    class PivotController
    {
        private Excel.PivotTable _pivotTable = null;
        private Master _parent = null;
        /// <summary>
        /// Pending new values keyed by measure source name; OnSheetChange fills it, and Calculate
        /// and UndoPending clear it.
        /// </summary>
        internal Dictionary<string, Master.DataChanges> _dataChanges = new Dictionary<string, Master.DataChanges>();
        private bool _active = false;

        internal enum STATE
        {
            DEFAULT = 0,
            PENDING = 1,
            CALCULATION = 2,
            SAVE = 3,
            PROCESS = 4,
            UPDATE = 5
        }
        private STATE _state = STATE.DEFAULT;

        internal PivotController(Master parent, Excel.PivotTable pivotTable)
        {
            System.Diagnostics.Debug.Assert(parent != null);
            _parent = parent;
            System.Diagnostics.Debug.Assert(pivotTable != null);
            _pivotTable = pivotTable;

            Active = false;
            CalculateChangesEnabled = false;
            State = STATE.DEFAULT;
        }

        internal Excel.PivotTable PivotTable
        {
            get { return _pivotTable; }
        }
        internal bool Active
        {
            get { return _active; }
            set
            {
                _active = value;
                // Every assignment to Active turns editing off; only EnableDataValueEditing(Range)
                // turns it back on.
                _pivotTable.EnableDataValueEditing = false;
            }
        }

        // Process EnableDataValueEditing property for cell range.
        // It is because, for example, if region contains some kind of cell then EnableDataValueEditing should be disabled.
        internal void EnableDataValueEditing(Excel.Range Target)
        {
            // Editing starts off, so each early return leaves it off. It is turned on only when
            // every cell of Target is a value cell whose measure has an entry in
            // WritebackSettingsExt.
            _pivotTable.EnableDataValueEditing = false;
            if (!Active)
                return;
            int Columns = Target.Cells.Columns.Count;
            int Rows = Target.Cells.Rows.Count;
            for (int i = 1; i <= Columns; i++)
                for (int q = 1; q <= Rows; q++)
                {
                    Excel.PivotCell pivotCell = Target.Cells[q, i].PivotCell;
                    if (pivotCell.PivotCellType != Excel.XlPivotCellType.xlPivotCellValue)
                        return;
                    if (!_parent.WritebackSettingsExt.ContainsKey(pivotCell.DataField.SourceName))
                        return;
                }
            _pivotTable.EnableDataValueEditing = true;
        }

        internal STATE State
        {
            get { return _state; }
            private set
            {
                // Setting the same state is a no-op, so the refresh toggling below runs only on
                // real transitions.
                if (_state == value)
                    return;
                // Cache refresh stays off only while PENDING; any move out of PENDING, including
                // into UPDATE, switches it back on.
                if (_state == STATE.PENDING)
                {
                    _pivotTable.PivotCache().EnableRefresh = true;
                }
                _state = value;
                CalculateChangesEnabled = _state == STATE.PENDING;
                if (_state == STATE.PENDING)
                {
                    _pivotTable.PivotCache().EnableRefresh = false;
                }
                System.Diagnostics.Debug.Print("Current State = {0}", _state.ToString());
            }
        }

        internal void OnUpdate()
        {
            // CALCULATION and SAVE have no case of their own and reach Debug.Fail.
            switch(State)
            {
                case STATE.DEFAULT:
                    {
                        break;
                    }
                case STATE.PENDING:
                    {
                        ResolvePending();
                        break;
                    }
                case STATE.PROCESS:
                    {
                        // Strange update during process. Can't do anything.
                        break;
                    }
                case STATE.UPDATE:
                    {
                        // Called after self.Update. Nothing to do.
                        break;
                    }
                default:
                    System.Diagnostics.Debug.Fail("Unexpected Update!");
                    break;
            }

        }
        internal void OnSheetChange(Excel.Range Target)
        {
            // Edits during CALCULATION, SAVE, PROCESS or UPDATE are ignored. Otherwise the
            // controller enters PENDING, which stops cache refresh, before any cell is read.
            if ((State == STATE.DEFAULT) || (State == STATE.PENDING))
            {
                State = STATE.PENDING;
                string pivotMDX = _pivotTable.MDX;
                int Columns = Target.Cells.Columns.Count;
                int Rows = Target.Cells.Rows.Count;
                // The changes are filed per measure, so each is written with its own settings.
                Dictionary<string, Master.DataChanges> measureChanges = new Dictionary<string, Master.DataChanges>();
                for (int i = 1; i <= Columns; i++)
                    for (int q = 1; q <= Rows; q++)
                    {
                        Excel.PivotCell pivotCell = Target.Cells[q, i].PivotCell;
                        if (pivotCell.PivotCellType != Excel.XlPivotCellType.xlPivotCellValue)
                        {
                            // A single non-value cell drops this whole edit and every change
                            // already pending, then refreshes the pivot.
                            UndoPending();
                            return;
                        }
                        string measure = pivotCell.DataField.SourceName;
                        if (!measureChanges.ContainsKey(measure))
                            measureChanges.Add(measure, new Master.DataChanges() { PivotMDX = pivotMDX });
                        string MDXCellSet = pivotCell.MDX;
                        // An empty or text cell gives NaN, which the allocation refuses as a null
                        // allocation.
                        double NewValue = Target.Cells[q, i].Value2 is double value ? value : double.NaN;
                        measureChanges[measure].Add(MDXCellSet, NewValue);
                    }
                // New values join _dataChanges only after every cell has passed the check. They
                // merge into a measure's earlier pending changes when there are any.
                foreach (string measure in measureChanges.Keys)
                {
                    Master.DataChanges dataChanges = measureChanges[measure];
                    if (_dataChanges.ContainsKey(measure))
                    {
                        _dataChanges[measure].Merge(dataChanges);
                    }
                    else
                        _dataChanges.Add(measure, dataChanges);
                }

                // In manual mode the controller stays PENDING with the changes kept until a caller
                // runs Calculate.
                if (_parent.ManuallyCalculateChanges)
                {
                    // DO NOTHING. CALL MANUALLY
                }
                else
                {
                    // *** CALCULATE ***
                    Calculate();
                    // *** UPDATE ***
                    Update();
                    // Later, user will see what he saves, and it will be modified.
                }
            }
        }

        internal void Update()
        {
            // The previous state is restored in finally, so a failing pivot Update does not leave
            // the controller stuck in UPDATE.
            STATE prevState = State;
            try
            {
                State = STATE.UPDATE;

                _pivotTable.Update();
            }
            finally
            {
                State = prevState;
            }
        }

        internal void Calculate()
        {
            // Each step sets its state before calling the parent. Leaving PENDING here turns cache
            // refresh back on before the calculation starts.
            System.Diagnostics.Debug.Assert(State == STATE.PENDING);
            try
            {
                // *** CALCULATION ***
                State = STATE.CALCULATION;
                Dictionary<string, Master.WritebackOutput> valueChanges;
                _parent.CalculateWbkTableRows(out valueChanges);
                // *** SAVE DATA IN ANALYSIS SERVICES TABULARS ***
                State = STATE.SAVE;
                _parent.Update(valueChanges);
                // *** PROCESS MODIFIED OBJECTS ***
                State = STATE.PROCESS;
                _parent.Process(from x in valueChanges select x.Key);
            }
            catch (System.Exception exception)
            {
                // A failure is shown to the user and not rethrown. The lines below still run, so
                // the changes are dropped and the state returns to DEFAULT either way.
                System.Windows.Forms.MessageBox.Show(exception.ToString());
            }
            _dataChanges.Clear();
            State = STATE.DEFAULT;
        }

        internal void UndoPending()
        {
            System.Diagnostics.Debug.Assert(State == STATE.PENDING);
            // Reset not committed changes.
            _dataChanges.Clear();
            // DEFAULT is set before Update, so cache refresh is already back on when the pivot
            // table is updated.
            State = STATE.DEFAULT;
            Update();
        }

        internal string Id
        {
            get
            {
                // The pivot table's Tag serves as the id; an empty Tag fails the assert in debug
                // builds.
                System.Diagnostics.Debug.Assert(!String.IsNullOrEmpty(_pivotTable.Tag));
                return _pivotTable.Tag;
            }
        }

        internal bool CalculateChangesEnabled
        {
            get;
            private set;
        }
        /// <summary>
        /// Only shows a message; OnUpdate does not use the returned value.
        /// </summary>
        private bool ResolvePending()
        {
            System.Windows.Forms.MessageBox.Show("Pending!");
            return true;
        }
    }
}
