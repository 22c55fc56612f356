/*
 * Holds a measure's full name, table, name and command expression. Both constructors set the
 * fields first and then extract the formula text, because extraction reads _fullName and
 * _expression. GetPowerPivotExpression writes the command form with a header block, and
 * IsPowerPivotMeasure recognises it by the main header line.
 */
using System;
using System.Linq;
using System.Text;

namespace RalbeNoCommon.Model
{
    public class Measure
    {
        private string _fullName = null;
        private string _tableName = null;
        private string _name = null;
        private string _expression = null;

        private string _formulaText = null;


        public Measure(string fullName, string expression)
        {            
            string table, name;
            RalbeNoCommon.Model.Column.ParseFullName(fullName, out table, out name);
            _fullName = fullName;
            _tableName = table;
            _name = name;
            _expression = expression;
            // The given full name is kept as passed and is also used to find the header, so it
            // must match the text inside the expression exactly.
            ExtractFormulaText();

        }
        public Measure(string tableName, string name, string expression)
        {
            _tableName = tableName;
            _name = name;
            _expression = expression;
            _fullName = string.Format("'{0}'[{1}]", _tableName, _name);
            ExtractFormulaText();
        }
        public string Expression { get { return _expression; } }
        public string FormulaText { get { return _formulaText; } }

        private const string PowerPivotHeader =
            "----------------------------------------------------------\r\n" +
            "-- PowerPivot measures command (do not modify manually) --\r\n" +
            "----------------------------------------------------------";
        private const string PowerPivotMainHeader =
            "-- PowerPivot measures command (do not modify manually) --";
        private const string ExcelHeader =
            "-- Excel measure command (do not modify manually) --";

        public static string GetPowerPivotExpression(string fullName, string formulaText)
        {
            System.Text.StringBuilder sb = new StringBuilder();
            sb.AppendLine("----------------------------------------------------------");
            sb.AppendLine(PowerPivotMainHeader);
            sb.AppendLine("----------------------------------------------------------");
            sb.AppendLine();
            sb.AppendLine();
            // For "'Sales'[Total]" and "SUM(x)" this ends with CREATE MEASURE 'Sales'[Total]=
            // SUM(x); so ExtractFormulaText later returns " SUM(x)", keeping the space after "=".
            sb.AppendFormat("CREATE MEASURE {0}= {1};", fullName, formulaText);
            return sb.ToString();
        }

        /// <summary>
        /// Null, empty and whitespace-only expressions return false before the Contains check.
        /// </summary>
        public static bool IsPowerPivotMeasure(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression)) return false;
            return expression.Contains(PowerPivotMainHeader);
        }

        /// <summary>
        /// Takes the text after "CREATE MEASURE &lt;fullName&gt;=" up to the last ';'. Without the
        /// header, IndexOf returns -1 and start is wrong; with no ';' after it, Substring throws.
        /// </summary>
        private void ExtractFormulaText()
        {
            string header = String.Format("CREATE MEASURE {0}=", _fullName);
            System.Diagnostics.Debug.Assert(_expression.Contains(header));
            int start = _expression.IndexOf(header);
            int end = _expression.LastIndexOf(';');
            start += header.Length;
            _formulaText = _expression.Substring(start, end - start);
        }
    }
}
