// Stand-in for Excel (Microsoft.Office.Interop.Excel): worksheets, their cells and ranges, list objects.
// Cells hold what was written; a list object column whose cell got a formula computes it for every row.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Excel = Microsoft.Office.Interop.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Worksheet
    {
        private readonly Dictionary<Tuple<int, int>, object> _values = new Dictionary<Tuple<int, int>, object>();
        private readonly Dictionary<Tuple<int, int>, string> _formulas = new Dictionary<Tuple<int, int>, string>();
        internal readonly List<PivotTable> PivotTables = new List<PivotTable>();

        internal Worksheet(Workbook parent, string name)
        {
            Parent = parent;
            Name = name;
            CustomProperties = new CustomProperties();
            ListObjects = new ListObjects(this);
            Range = new SheetRange(this);
        }

        public Workbook Parent { get; private set; }
        public string Name { get; set; }
        public XlSheetVisibility Visible { get; set; } = XlSheetVisibility.xlSheetVisible;
        public CustomProperties CustomProperties { get; private set; }
        public ListObjects ListObjects { get; private set; }
        public SheetRange Range { get; private set; }
        public Excel.Range Cells { get { return new Excel.Range(this, 1, 1, 1048576, 16384); } }

        /// <summary>The last row and column that hold a value, for printing the sheet.</summary>
        public Tuple<int, int> UsedExtent
        {
            get
            {
                var keys = _values.Keys.Concat(ListObjects.SelectMany(x => new[] { Tuple.Create(x.HeaderRow + x.RowCount, x.FirstColumn + x.ColumnCount - 1) }));
                return Tuple.Create(keys.Select(x => x.Item1).DefaultIfEmpty(0).Max(), keys.Select(x => x.Item2).DefaultIfEmpty(0).Max());
            }
        }

        internal object GetValue(int row, int column)
        {
            foreach (ListObject lo in ListObjects)
            {
                string formula = lo.FormulaAt(row, column);
                if (formula != null)
                    return lo.Evaluate(formula, row);
            }
            object value;
            return _values.TryGetValue(Tuple.Create(row, column), out value) ? value : null;
        }

        internal void SetValue(int row, int column, object value)
        {
            var key = Tuple.Create(row, column);
            if (value == null || (value is string s && s.Length == 0))
                _values.Remove(key);
            else
                _values[key] = value;
        }

        internal string GetFormula(int row, int column)
        {
            foreach (ListObject lo in ListObjects)
            {
                string formula = lo.FormulaAt(row, column);
                if (formula != null)
                    return formula;
            }
            string f;
            return _formulas.TryGetValue(Tuple.Create(row, column), out f) ? f : null;
        }

        internal void SetFormula(int row, int column, string formula)
        {
            foreach (ListObject lo in ListObjects)
                if (lo.SetColumnFormula(row, column, formula))
                    return;
            _formulas[Tuple.Create(row, column)] = formula;
        }

        internal PivotTable PivotAt(int row, int column)
        {
            return PivotTables.FirstOrDefault(x => x.Contains(row, column));
        }
    }

    /// <summary>Worksheet.Range["A1:C2"], with or without $ signs.</summary>
    public class SheetRange
    {
        private static readonly Regex CellAddress = new Regex(@"^\$?([A-Za-z]+)\$?(\d+)$");
        private readonly Worksheet _sheet;

        internal SheetRange(Worksheet sheet)
        {
            _sheet = sheet;
        }

        /// <summary>
        /// Only plain cell addresses are read here, so whole columns or rows such as A:A, or names,
        /// throw a COMException in this stub; Excel accepts them.
        /// </summary>
        public Range this[string address]
        {
            get
            {
                string[] parts = address.Split(':');
                int r1, c1, r2, c2;
                Parse(parts[0], out r1, out c1);
                if (parts.Length == 1) { r2 = r1; c2 = c1; }
                else if (parts.Length == 2) Parse(parts[1], out r2, out c2);
                else throw new COMException("Invalid address: " + address);
                return new Range(_sheet, Math.Min(r1, r2), Math.Min(c1, c2), Math.Max(r1, r2), Math.Max(c1, c2));
            }
        }

        private static void Parse(string cell, out int row, out int column)
        {
            Match m = CellAddress.Match(cell.Trim());
            if (!m.Success)
                throw new COMException("Invalid address: " + cell);
            column = 0;
            foreach (char ch in m.Groups[1].Value.ToUpperInvariant())
                column = column * 26 + (ch - 'A' + 1);
            row = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        }
    }

    public class RangeAxis
    {
        internal RangeAxis(int count)
        {
            Count = count;
        }

        public int Count { get; private set; }
    }

    public class RangeOffset
    {
        private readonly Range _range;

        internal RangeOffset(Range range)
        {
            _range = range;
        }

        public Range this[int RowOffset, int ColumnOffset]
        {
            get { return new Range(_range.Worksheet, _range.R1 + RowOffset, _range.C1 + ColumnOffset, _range.R2 + RowOffset, _range.C2 + ColumnOffset); }
        }
    }

    public class Range
    {
        internal readonly int R1, C1, R2, C2;

        /// <summary>
        /// Only the lower bounds are checked here. Excel also refuses rows past 1048576 and columns
        /// past 16384.
        /// </summary>
        internal Range(Worksheet sheet, int r1, int c1, int r2, int c2)
        {
            if (r1 < 1 || c1 < 1)
                throw new COMException("The range is outside the sheet.");
            Worksheet = sheet;
            R1 = r1; C1 = c1; R2 = r2; C2 = c2;
        }

        public Worksheet Worksheet { get; private set; }
        public int Row { get { return R1; } }
        public int Column { get { return C1; } }
        public Range Cells { get { return this; } }
        public RangeAxis Rows { get { return new RangeAxis(R2 - R1 + 1); } }
        public RangeAxis Columns { get { return new RangeAxis(C2 - C1 + 1); } }
        public RangeOffset Offset { get { return new RangeOffset(this); } }
        /// <summary>
        /// The format is only stored. A text format does not keep written digits as text here, as
        /// it does in Excel.
        /// </summary>
        public object NumberFormat { get; set; }

        /// <summary>1-based, relative to the range's first cell.</summary>
        public Range this[int RowIndex, int ColumnIndex]
        {
            get { return new Range(Worksheet, R1 + RowIndex - 1, C1 + ColumnIndex - 1, R1 + RowIndex - 1, C1 + ColumnIndex - 1); }
        }

        /// <summary>
        /// Value is the same as Value2 here. Excel's Value gives date cells as DateTime and
        /// currency as decimal, where Value2 gives doubles.
        /// </summary>
        public dynamic Value
        {
            get { return Value2; }
            set { Value2 = value; }
        }

        /// <summary>One value for one cell, else a 1-based object[,]; an array sets the cells it covers.</summary>
        public dynamic Value2
        {
            get
            {
                if (R1 == R2 && C1 == C2)
                    return Worksheet.GetValue(R1, C1);
                Array a = Array.CreateInstance(typeof(object), new[] { R2 - R1 + 1, C2 - C1 + 1 }, new[] { 1, 1 });
                for (int r = R1; r <= R2; r++)
                    for (int c = C1; c <= C2; c++)
                        a.SetValue(Worksheet.GetValue(r, c), r - R1 + 1, c - C1 + 1);
                return a;
            }
            set
            {
                object v = value;
                for (int r = R1; r <= R2; r++)
                    for (int c = C1; c <= C2; c++)
                    {
                        PivotTable pt = Worksheet.PivotAt(r, c);
                        if (pt != null && !pt.AcceptsTyping(r, c))
                            throw new COMException("Cannot change this part of a PivotTable report.");
                    }
                // Cells beyond the array's bounds are emptied here, while Excel fills them with
                // #N/A.
                Array a = v as Array;
                for (int r = R1; r <= R2; r++)
                    for (int c = C1; c <= C2; c++)
                    {
                        object cell = a == null ? v
                            : (r - R1 < a.GetLength(0) && c - C1 < a.GetLength(1)) ? a.GetValue(a.GetLowerBound(0) + r - R1, a.GetLowerBound(1) + c - C1) : null;
                        Worksheet.SetValue(r, c, AsTyped(cell));
                    }
            }
        }

        /// <summary>
        /// This stub's formula property differs from Excel's in three ways. A cell without a
        /// formula gives null, where Excel gives its constant as text or an empty string. A
        /// multi-cell range gives only its first cell's formula, where Excel gives an array. A
        /// formula set outside a list object's body is kept apart and never computed, and the
        /// cell's value stays as it was; in Excel the formula replaces the value.
        /// </summary>
        public string FormulaR1C1
        {
            get { return Worksheet.GetFormula(R1, C1); }
            set
            {
                for (int r = R1; r <= R2; r++)
                    for (int c = C1; c <= C2; c++)
                        Worksheet.SetFormula(r, c, value);
            }
        }

        /// <summary>Throws outside a pivot table, as Excel does.</summary>
        public PivotTable PivotTable
        {
            get
            {
                PivotTable pt = Worksheet.PivotAt(R1, C1);
                if (pt == null)
                    throw new COMException("The cell is not in a PivotTable.");
                return pt;
            }
        }

        public PivotCell PivotCell
        {
            get { return PivotTable.CellAt(R1, C1); }
        }

        /// <summary>A number is stored as a double, as Excel does, and so is text that reads as a number, as when typed into a cell.</summary>
        private static object AsTyped(object value)
        {
            double d;
            if (value is int i)
                return (double)i;
            if (value is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return d;
            return value;
        }
    }

    public class ListObjects : ExcelCollection<ListObject>
    {
        private readonly Worksheet _sheet;

        internal ListObjects(Worksheet sheet) : base(x => x.Name)
        {
            _sheet = sheet;
        }

        public ListObject AddEx(XlListObjectSourceType SourceType = XlListObjectSourceType.xlSrcRange, object Source = null, object LinkSource = null,
            XlYesNoGuess XlListObjectHasHeaders = XlYesNoGuess.xlGuess, object Destination = null)
        {
            Range range = (Range)Source;
            if (XlListObjectHasHeaders != XlYesNoGuess.xlYes)
                throw new COMException("The stand-in takes a range with its header row only.");
            int n = _sheet.Parent.Sheets.Sum(x => x.ListObjects.Count) + 1;
            ListObject lo = new ListObject(_sheet, "Table" + n, range.R1, range.C1, range.C2 - range.C1 + 1, range.R2 - range.R1);
            Items.Add(lo);
            return lo;
        }
    }

    public class ListObject
    {
        private readonly string[] _formulas;
        private static readonly Regex FormulaPart = new Regex("^\\s*(?:\\[(?<col>[^\\]]+)\\]|\"(?<text>[^\"]*)\")\\s*$");

        internal ListObject(Worksheet sheet, string name, int headerRow, int firstColumn, int columnCount, int rowCount)
        {
            Parent = sheet;
            Name = name;
            HeaderRow = headerRow;
            FirstColumn = firstColumn;
            ColumnCount = columnCount;
            RowCount = rowCount;
            _formulas = new string[columnCount];
            ListRows = new ListRows(this);
            ListColumns = new RangeAxis(columnCount);
        }

        internal int HeaderRow { get; private set; }
        internal int FirstColumn { get; private set; }
        internal int ColumnCount { get; private set; }
        internal int RowCount { get; set; }

        public string Name { get; set; }
        public Worksheet Parent { get; private set; }
        public RangeAxis ListColumns { get; private set; }
        public ListRows ListRows { get; private set; }

        public Range HeaderRowRange
        {
            get { return new Range(Parent, HeaderRow, FirstColumn, HeaderRow, FirstColumn + ColumnCount - 1); }
        }

        internal string[] Headers
        {
            get { return Enumerable.Range(FirstColumn, ColumnCount).Select(c => Convert.ToString(Parent.GetValue(HeaderRow, c), CultureInfo.InvariantCulture)).ToArray(); }
        }

        internal object[] RowValues(int index)
        {
            return Enumerable.Range(FirstColumn, ColumnCount).Select(c => Parent.GetValue(HeaderRow + index, c)).ToArray();
        }

        private bool InBody(int row, int column)
        {
            return row > HeaderRow && row <= HeaderRow + RowCount && column >= FirstColumn && column < FirstColumn + ColumnCount;
        }

        internal string FormulaAt(int row, int column)
        {
            return InBody(row, column) ? _formulas[column - FirstColumn] : null;
        }

        /// <summary>A formula set on a cell of the body is the column's formula for every row.</summary>
        internal bool SetColumnFormula(int row, int column, string formula)
        {
            if (!InBody(row, column))
                return false;
            _formulas[column - FirstColumn] = formula;
            return true;
        }

        /// <summary>Joins column values of the row and quoted text: =[A] &amp; "." &amp; [B].</summary>
        internal object Evaluate(string formula, int row)
        {
            string[] headers = Headers;
            var text = new System.Text.StringBuilder();
            foreach (string part in formula.TrimStart('=').Split('&'))
            {
                Match m = FormulaPart.Match(part);
                if (!m.Success)
                    throw new COMException("The stand-in can't compute " + formula);
                if (!m.Groups["col"].Success)
                {
                    text.Append(m.Groups["text"].Value);
                    continue;
                }
                int index = Array.IndexOf(headers, m.Groups["col"].Value);
                if (index < 0)
                    throw new COMException("No column " + m.Groups["col"].Value);
                text.Append(Convert.ToString(Parent.GetValue(row, FirstColumn + index), CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }

        /// <summary>
        /// Only the table's own rows move up, and the last one is cleared. Excel also shifts the
        /// cells below the table up.
        /// </summary>
        internal void DeleteRow(int index)
        {
            int last = HeaderRow + RowCount;
            for (int r = HeaderRow + index; r < last; r++)
                for (int c = FirstColumn; c < FirstColumn + ColumnCount; c++)
                    Parent.SetValue(r, c, Parent.GetValue(r + 1, c));
            for (int c = FirstColumn; c < FirstColumn + ColumnCount; c++)
                Parent.SetValue(last, c, null);
            RowCount--;
        }
    }

    public class ListRows : IEnumerable<ListRow>
    {
        private readonly ListObject _parent;

        internal ListRows(ListObject parent)
        {
            _parent = parent;
        }

        public int Count { get { return _parent.RowCount; } }

        public ListRow this[int index]
        {
            get
            {
                if (index < 1 || index > Count)
                    throw new COMException("Invalid index.");
                return new ListRow(_parent, index);
            }
        }

        /// <summary>
        /// The sheet row just below the table joins the body with whatever it holds, and no
        /// position can be given. Excel inserts a blank row, shifting the cells below down, and its
        /// Add takes a position.
        /// </summary>
        public ListRow Add()
        {
            _parent.RowCount++;
            return new ListRow(_parent, _parent.RowCount);
        }

        public IEnumerator<ListRow> GetEnumerator()
        {
            return Enumerable.Range(1, Count).Select(i => new ListRow(_parent, i)).ToList().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ListRow
    {
        private readonly ListObject _parent;
        private readonly int _index;

        internal ListRow(ListObject parent, int index)
        {
            _parent = parent;
            _index = index;
        }

        public Range Range
        {
            get
            {
                int row = _parent.HeaderRow + _index;
                return new Range(_parent.Parent, row, _parent.FirstColumn, row, _parent.FirstColumn + _parent.ColumnCount - 1);
            }
        }

        public void Delete()
        {
            _parent.DeleteRow(_index);
        }
    }
}
