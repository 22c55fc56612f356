/*
 * A settings pane: a six-column grid plus Save, Cancel, Commit and a "Settings only" check box,
 * each wired straight to the Master in Controller. Controller must therefore be set before any of
 * them is used. The index properties tell the Master where each grid column sits, and the combo
 * columns store the value member of their list items. DisableSubmitButtons switches off Save and
 * Commit; nothing in this class switches them back on.
 */
using System;
using System.Windows.Forms;
using RalbeNo.Controller;
using RalbeNoCommon;
using RalbeNoCommon.Model;

namespace RalbeNo.View
{
    /// <summary>
    /// The settings pane: a grid row per data column of the model, with the column's writeback type,
    /// source column, allocation, weight expression and measure. The Master fills the grid and its lists.
    /// </summary>
    public class UCWritebackSettings : UserControl
    {
        private DataGridView _grid;
        private Button _save;
        private Button _cancel;
        private Button _commit;
        private CheckBox _settingsOnly;

        public UCWritebackSettings()
        {
            _grid = new DataGridView()
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            // The order of these Add calls fixes the positions 0 to 5 returned by the index
            // properties below; the two must change together.
            _grid.Columns.Add(new DataGridViewTextBoxColumn() { Name = "Column", HeaderText = "Column", ReadOnly = true });
            // Cell values hold the ValueMember property of the GridItems classes (an enum or a
            // string), not the item objects. ValueType must match that property's type.
            _grid.Columns.Add(new DataGridViewComboBoxColumn() { Name = "Type", HeaderText = "Type", ValueMember = "WriteBackType", DisplayMember = "DisplayType", ValueType = typeof(ColumnWritebackType) });
            // Source and Measure both list RefColumn items, so their cells hold column-name
            // strings.
            _grid.Columns.Add(new DataGridViewComboBoxColumn() { Name = "Source", HeaderText = "Source", ValueMember = "Column", DisplayMember = "DisplayColumn", ValueType = typeof(string) });
            _grid.Columns.Add(new DataGridViewComboBoxColumn() { Name = "Allocation", HeaderText = "Allocation", ValueMember = "Mode", DisplayMember = "DisplayMode", ValueType = typeof(AllocationMode) });
            // Free text with no list, so any string is accepted.
            _grid.Columns.Add(new DataGridViewTextBoxColumn() { Name = "Weighted", HeaderText = "Weight expression" });
            _grid.Columns.Add(new DataGridViewComboBoxColumn() { Name = "Measure", HeaderText = "Measure", ValueMember = "Column", DisplayMember = "DisplayColumn", ValueType = typeof(string) });
            // A value that the lists don't hold is left as it is.
            _grid.DataError += (s, e) => e.ThrowException = false;

            _save = new Button() { Text = "Save" };
            _save.Click += (s, e) => Controller.UpdateSettings();
            _cancel = new Button() { Text = "Cancel" };
            _cancel.Click += (s, e) => Controller.CancelSettings();
            _commit = new Button() { Text = "Commit" };
            _commit.Click += (s, e) => Controller.Commit();
            _settingsOnly = new CheckBox() { Text = "Settings only", AutoSize = true };
            // Fires on both ticking and unticking, passing the new state each time.
            _settingsOnly.CheckedChanged += (s, e) => Controller.ShowSettings(_settingsOnly.Checked);

            FlowLayoutPanel buttons = new FlowLayoutPanel() { Dock = DockStyle.Bottom, AutoSize = true };
            buttons.Controls.AddRange(new Control[] { _save, _cancel, _commit, _settingsOnly });
            // The Fill grid is added before the Bottom panel, so the grid takes what the buttons
            // leave.
            Controls.Add(_grid);
            Controls.Add(buttons);
        }

        internal Master Controller { get; set; }

        public DataGridView Grid { get { return _grid; } }

        /// <summary>
        /// Fixed positions that mirror the column order in the constructor.
        /// </summary>
        public int ColumnIndex { get { return 0; } }
        public int TypeIndex { get { return 1; } }
        public int SourceIndex { get { return 2; } }
        public int AllocationIndex { get { return 3; } }
        public int WeightedIndex { get { return 4; } }
        public int MeasureIndex { get { return 5; } }

        /// <summary>
        /// Cancel and the check box stay usable.
        /// </summary>
        public void DisableSubmitButtons()
        {
            _save.Enabled = false;
            _commit.Enabled = false;
        }
    }
}
