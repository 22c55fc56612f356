/*
 * Shows a dialog listing the measures returned by the Master. The Master must be assigned to
 * Controller before the form loads, because Load fetches the list. Selecting a PowerPivot measure
 * shows its formula for editing. Update sends the rebuilt expression back, reloads the list and
 * reselects the same position.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using RalbeNo.Controller;
using RalbeNoCommon.Model;

namespace RalbeNo.View
{
    /// <summary>
    /// Lists the model's measures; a PowerPivot measure's formula can be changed and written back.
    /// </summary>
    public class FormMeasures : Form
    {
        private ListBox _measures;
        private TextBox _formula;
        private Button _update;

        public FormMeasures()
        {
            Text = "Measures";
            Width = 500;
            Height = 400;
            _measures = new ListBox() { Dock = DockStyle.Left, Width = 200 };
            // Also fires when LoadMeasures clears the list; SelectedItem is then null, so the
            // editor is emptied and disabled.
            _measures.SelectedIndexChanged += (s, e) => ShowFormula();
            _formula = new TextBox() { Dock = DockStyle.Fill, Multiline = true, Enabled = false };
            _update = new Button() { Text = "Update", Enabled = false };
            _update.Click += (s, e) => UpdateFormula();
            // Escape and this button both close the form with Cancel when it is shown with
            // ShowDialog.
            Button close = new Button() { Text = "Close", DialogResult = DialogResult.Cancel };
            CancelButton = close;
            FlowLayoutPanel buttons = new FlowLayoutPanel() { Dock = DockStyle.Bottom, AutoSize = true };
            buttons.Controls.AddRange(new Control[] { _update, close });
            // Docked controls are laid out from the last added to the first. The Fill box, added
            // first, therefore takes the space left by the Left list and the Bottom buttons.
            Controls.Add(_formula);
            Controls.Add(_measures);
            Controls.Add(buttons);
            Load += (s, e) => LoadMeasures();
        }

        internal Master Controller { get; set; }


        private void LoadMeasures()
        {
            // Clearing first keeps a reload from adding duplicates.
            _measures.Items.Clear();
            _measures.Items.AddRange(Controller.GetMeasures().ToArray());
        }

        private void ShowFormula()
        {
            Column measure = _measures.SelectedItem as Column;
            bool editable = measure != null && measure.IsPowerPivotMeasure();
            // Only the formula part is shown, without the measure's name, trimmed. Other measures
            // show empty text.
            _formula.Text = editable ? new Measure(measure.FullName, measure.Expression).FormulaText.Trim() : string.Empty;
            _formula.Enabled = editable;
            _update.Enabled = editable;
        }

        private void UpdateFormula()
        {
            Column measure = _measures.SelectedItem as Column;
            int index = _measures.SelectedIndex;
            // The reverse of ShowFormula: the trimmed text is wrapped back into a full PowerPivot
            // expression under the measure's full name.
            Controller.UpdateFormula(measure, Measure.GetPowerPivotExpression(measure.FullName, _formula.Text.Trim()));
            LoadMeasures();
            // Restores the position, not the item, so it picks the same measure only while the
            // reloaded order is unchanged.
            _measures.SelectedIndex = index;
        }
    }
}
