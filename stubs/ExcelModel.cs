// Stand-in for Excel (Microsoft.Office.Interop.Excel): the workbook's data model and OLAP pivot tables.
// Connections.Add2 adds a list object to the model: a model table (its rows read from the list object) and,
// in the workbook's AMO database, a dimension, its cube dimension and a measure group. Measures are
// MdxScript commands; a measure's value is the SUM('T'[C]) its command gives over the model table's rows.
// The pivot lays out its cells from the model and computes them again on Update.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;
using AS = Microsoft.AnalysisServices;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlPivotCellType
    {
        xlPivotCellValue = 0,
        xlPivotCellPivotItem = 1,
        xlPivotCellSubtotal = 2,
        xlPivotCellGrandTotal = 3,
        xlPivotCellDataField = 4,
        xlPivotCellPivotField = 5
    }

    public class WorkbookConnection
    {
        internal WorkbookConnection(string name, bool inModel)
        {
            Name = name;
            InModel = inModel;
        }

        public string Name { get; private set; }
        public bool InModel { get; private set; }
    }

    public class Connections
    {
        private readonly Workbook _workbook;

        internal Connections(Workbook workbook)
        {
            _workbook = workbook;
        }

        /// <summary>CommandText "Book!Table" names a list object of this workbook, added to the model.</summary>
        public WorkbookConnection Add2(string Name, string Description, object ConnectionString, object CommandText, object lCmdtype,
            object CreateModelConnection, object ImportRelationships)
        {
            // Only the part of CommandText after the last '!' is used, to find a list object by
            // its exact name. ConnectionString, Description, lCmdtype and ImportRelationships are
            // ignored, and the returned connection joins no collection, where Excel adds it to
            // Workbook.Connections.
            string table = Convert.ToString(CommandText).Split('!').Last();
            ListObject lo = _workbook.Sheets.SelectMany(x => x.ListObjects).FirstOrDefault(x => x.Name == table);
            if (lo == null)
                throw new COMException("No table " + table);
            if (Convert.ToBoolean(CreateModelConnection))
                _workbook.Model.AddTable(lo);
            return new WorkbookConnection(Name, Convert.ToBoolean(CreateModelConnection));
        }
    }

    public class ModelTable
    {
        private readonly ListObject _source;

        internal ModelTable(ListObject source)
        {
            _source = source;
            Name = source.Name;
            Refresh();
        }

        public string Name { get; private set; }
        public int RecordCount { get { return Rows.Count; } }
        internal string[] Headers { get; private set; }
        internal List<object[]> Rows { get; private set; }

        public void Refresh()
        {
            Headers = _source.Headers;
            Rows = Enumerable.Range(1, _source.RowCount).Select(i => _source.RowValues(i)).ToList();
        }

        internal object Value(object[] row, string column)
        {
            int i = Array.IndexOf(Headers, column);
            if (i < 0)
                throw new COMException("No column " + column + " in " + Name);
            return row[i];
        }
    }

    public class ModelTables : ExcelCollection<ModelTable>
    {
        internal ModelTables() : base(x => x.Name)
        {
        }
    }

    public class Model
    {
        private static readonly Regex SumMeasure = new Regex(@"CREATE MEASURE '[^']*'\[[^\]]*\]=\s*SUM\(\s*'(?<t>[^']*)'\[(?<c>[^\]]*)\]\s*\)\s*;", RegexOptions.IgnoreCase);
        private static readonly Regex MeasureName = new Regex(@"^\s*\[Measures\]\.\[(?<m>[^\]]*)\]\s*$", RegexOptions.IgnoreCase);
        private readonly Workbook _workbook;

        internal Model(Workbook workbook)
        {
            _workbook = workbook;
            ModelTables = new ModelTables();
        }

        public ModelTables ModelTables { get; private set; }

        /// <summary>The workbook's AMO database; null until a table is added to the model.</summary>
        internal AS.Database Database { get; private set; }

        /// <summary>Stand-in only: the AMO sessions open on this model.</summary>
        public ICollection<string> Sessions { get; } = new HashSet<string>();

        internal void AddTable(ListObject lo)
        {
            if (Database == null)
            {
                Database = new AS.Database(_workbook.Name, "Model");
                AS.Cube cube = new AS.Cube("Model", "Model");
                cube.MdxScripts.Add(new AS.MdxScript("MdxScript", "MdxScript"));
                Database.Cubes.Add(cube);
            }
            ModelTable table = new ModelTable(lo);
            ModelTables.Items.Add(table);

            AS.Dimension dim = new AS.Dimension($"{table.Name}_{Guid.NewGuid()}", table.Name);
            AS.DimensionAttribute rowNumber = dim.Attributes.Add("__XL_RowNumber");
            rowNumber.KeyColumns.Add(new AS.DataItem { DataType = System.Data.OleDb.OleDbType.Integer });
            for (int i = 0; i < table.Headers.Length; i++)
            {
                AS.DimensionAttribute att = dim.Attributes.Add(table.Headers[i]);
                att.KeyColumns.Add(new AS.DataItem { DataType = KeyType(table.Rows.Select(x => x[i])) });
                rowNumber.AttributeRelationships.Add(att.ID);
            }
            Database.Dimensions.Add(dim);
            Database.Cubes[0].Dimensions.Add(new AS.CubeDimension(dim));
            Database.Cubes[0].MeasureGroups.Add(new AS.MeasureGroup(dim.ID, dim.Name));
        }

        /// <summary>Whole numbers are BigInt, other numbers Double, text WChar.</summary>
        private static System.Data.OleDb.OleDbType KeyType(IEnumerable<object> values)
        {
            var present = values.Where(x => x != null).ToList();
            if (present.Count > 0 && present.All(x => x is double))
                return present.All(x => Math.Floor((double)x) == (double)x) ? System.Data.OleDb.OleDbType.BigInt : System.Data.OleDb.OleDbType.Double;
            return System.Data.OleDb.OleDbType.WChar;
        }

        /// <summary>Stand-in only: a measure, as a command of the MdxScript annotated with its name and table.</summary>
        public void AddMeasure(string table, string name, string commandText)
        {
            AS.Command cmd = new AS.Command { Text = commandText };
            XmlDocument doc = new XmlDocument();
            // Each annotation's value is an element holding the text, as AMO reads it from the model.
            XmlNode Value(string text) { XmlElement e = doc.CreateElement("Value"); e.InnerText = text; return e; }
            cmd.Annotations.Add(new AS.Annotation("FullName", Value(name)));
            cmd.Annotations.Add(new AS.Annotation("Table", Value(table)));
            Database.Cubes[0].MdxScripts["MdxScript"].Commands.Add(cmd);
        }

        /// <summary>Stand-in only: relates a column of one table (many) to the key column of another (one).</summary>
        public void AddRelationship(string fromTable, string fromColumn, string toTable, string toColumn)
        {
            AS.Dimension from = Database.Dimensions.FindByName(fromTable);
            AS.Relationship r = from.Relationships.Add(Guid.NewGuid().ToString());
            r.FromRelationshipEnd.DimensionID = from.ID;
            r.FromRelationshipEnd.Attributes.Add(fromColumn);
            r.FromRelationshipEnd.Multiplicity = AS.Multiplicity.Many;
            r.ToRelationshipEnd.DimensionID = Database.Dimensions.FindByName(toTable).ID;
            r.ToRelationshipEnd.Attributes.Add(toColumn);
            r.ToRelationshipEnd.Multiplicity = AS.Multiplicity.One;
        }

        internal static string Key(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal IEnumerable<object[]> RowsOf(ModelTable table, IEnumerable<Tuple<string, string, string>> filters)
        {
            var own = filters.Where(x => x.Item1 == table.Name).ToList();
            return table.Rows.Where(row => own.All(f => Key(table.Value(row, f.Item2)) == f.Item3));
        }

        /// <summary>
        /// NULL, or a measure [Measures].[M] whose command is SUM('T'[C]), over the rows of T that the
        /// (table, column, key) filters on T keep. No value is DBNull.
        /// </summary>
        internal object Evaluate(string expression, IEnumerable<Tuple<string, string, string>> filters)
        {
            if (expression.Trim().Equals("NULL", StringComparison.OrdinalIgnoreCase))
                return DBNull.Value;
            Match m = MeasureName.Match(expression);
            AS.Command cmd = m.Success && Database != null
                ? Database.Cubes[0].MdxScripts["MdxScript"].Commands.FirstOrDefault(x => x.Annotations.Contains("FullName") && x.Annotations["FullName"].Value.InnerText == m.Groups["m"].Value)
                : null;
            Match sum = cmd == null ? Match.Empty : SumMeasure.Match(cmd.Text);
            // Any measure whose command is not a plain SUM of one column throws here, as does any
            // other expression, where Excel's data model evaluates any DAX measure.
            if (!sum.Success)
                throw new COMException("The stand-in can't compute " + expression);
            ModelTable table = ModelTables[sum.Groups["t"].Value];
            var values = RowsOf(table, filters).Select(x => table.Value(x, sum.Groups["c"].Value)).Where(x => x != null).ToList();
            if (values.Count == 0)
                return DBNull.Value;
            return values.Sum(x => Convert.ToDouble(x, CultureInfo.InvariantCulture));
        }
    }

    public class PivotField
    {
        internal PivotField(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; private set; }
    }

    public class PivotCell
    {
        internal PivotCell(XlPivotCellType type, PivotField dataField, string mdx)
        {
            PivotCellType = type;
            DataField = dataField;
            MDX = mdx;
        }

        public XlPivotCellType PivotCellType { get; private set; }
        public PivotField DataField { get; private set; }
        public string MDX { get; private set; }
    }

    public class PivotCache
    {
        private readonly Workbook _workbook;

        internal PivotCache(Workbook workbook)
        {
            _workbook = workbook;
            WorkbookConnection = new WorkbookConnection("ThisWorkbookDataModel", true);
        }

        public bool OLAP { get { return true; } }
        public bool EnableRefresh { get; set; } = true;
        public WorkbookConnection WorkbookConnection { get; private set; }
        public ADODB.Connection ADOConnection { get { return new ADODB.Connection(_workbook); } }
    }

    public class PivotTable
    {
        private readonly Dictionary<Tuple<int, int>, PivotCell> _cells = new Dictionary<Tuple<int, int>, PivotCell>();
        private readonly PivotCache _cache;
        private readonly int _row, _column, _lastRow, _lastColumn;

        /// <summary>
        /// Stand-in only: an OLAP pivot on the workbook's model with the measures in the values, a column
        /// each, and the hierarchies ([Table].[Column]) on rows, in tabular form with subtotals and a grand total.
        /// </summary>
        public PivotTable(Range topLeft, string[] measures, params string[] rowHierarchies)
        {
            Parent = topLeft.Worksheet;
            Model model = Parent.Parent.Model;
            _cache = new PivotCache(Parent.Parent);
            _row = topLeft.Row;
            _column = topLeft.Column;
            PivotField[] dataFields = measures.Select(x => new PivotField(x)).ToArray();
            var levels = rowHierarchies.Select(h => h.Trim('[', ']').Split(new[] { "].[" }, StringSplitOptions.None)).ToList();
            for (int i = 0; i < levels.Count; i++)
                Put(_row, _column + i, XlPivotCellType.xlPivotCellPivotField, levels[i][1], null, null);
            for (int i = 0; i < measures.Length; i++)
                Put(_row, _column + levels.Count + i, XlPivotCellType.xlPivotCellDataField, measures[i].Split('[').Last().TrimEnd(']'), null, null);

            int row = _row + 1;
            Action<int, string[]> layout = null;
            layout = (level, keys) =>
            {
                var filters = Enumerable.Range(0, level).Select(i => Tuple.Create(levels[i][0], levels[i][1], keys[i]));
                ModelTable table = model.ModelTables[levels[level][0]];
                var members = model.RowsOf(table, filters).Select(x => Model.Key(table.Value(x, levels[level][1]))).Distinct().OrderBy(x => x, StringComparer.Ordinal);
                foreach (string member in members)
                {
                    string[] path = keys.Concat(new[] { member }).ToArray();
                    if (level + 1 < levels.Count)
                        layout(level + 1, path);
                    else
                        ValueRow(row++, levels, path, dataFields, XlPivotCellType.xlPivotCellPivotItem, null);
                    if (level + 1 < levels.Count)
                        ValueRow(row++, levels, path, dataFields, XlPivotCellType.xlPivotCellSubtotal, member + " Total");
                }
            };
            layout(0, new string[0]);
            ValueRow(row, levels, new string[0], dataFields, XlPivotCellType.xlPivotCellGrandTotal, "Grand Total");
            _lastRow = row;
            _lastColumn = _column + levels.Count + measures.Length - 1;
            MDX = "SELECT NON EMPTY Hierarchize({" + string.Join(" * ", rowHierarchies.Select(h => $"{h}.{h.Split('.').Last()}.AllMembers"))
                + "}) DIMENSION PROPERTIES PARENT_UNIQUE_NAME,HIERARCHY_UNIQUE_NAME ON COLUMNS"
                + (measures.Length == 1 ? "  FROM [Model] WHERE (" + measures[0] + ")" : $", {{{string.Join(",", measures)}}} ON ROWS  FROM [Model]")
                + " CELL PROPERTIES VALUE, FORMAT_STRING, LANGUAGE, BACK_COLOR, FORE_COLOR, FONT_FLAGS";
            Parent.PivotTables.Add(this);
            Update();
        }

        public Worksheet Parent { get; private set; }
        public string Tag { get; set; }
        public string MDX { get; private set; }
        public bool EnableDataValueEditing { get; set; }

        public PivotCache PivotCache()
        {
            return _cache;
        }

        /// <summary>Computes the value cells from the model again, then raises the pivot update event.</summary>
        public void Update()
        {
            Model model = Parent.Parent.Model;
            // Only the value cells are computed again. The row members and the pivot's size stay
            // as the constructor laid them out, so a member added to or removed from the table
            // does not show, whereas Excel lays members out again when the pivot is refreshed.
            foreach (var cell in _cells.Where(x => x.Value.PivotCellType == XlPivotCellType.xlPivotCellValue))
            {
                var filters = cell.Value.MDX.Trim('(', ')').Split(',').Select(x => Regex.Match(x, @"^\[(.*)\]\.\[(.*)\]\.&\[(.*)\]$"))
                    .Where(x => x.Success).Select(x => Tuple.Create(x.Groups[1].Value, x.Groups[2].Value, x.Groups[3].Value));
                object value = model.Evaluate(cell.Value.DataField.SourceName, filters);
                Parent.SetValue(cell.Key.Item1, cell.Key.Item2, value is DBNull ? null : value);
            }
            Parent.Parent.Application.OnPivotTableUpdate(this);
        }

        internal bool Contains(int row, int column)
        {
            return row >= _row && row <= _lastRow && column >= _column && column <= _lastColumn;
        }

        internal bool AcceptsTyping(int row, int column)
        {
            PivotCell cell = CellAt(row, column);
            return EnableDataValueEditing && cell.PivotCellType == XlPivotCellType.xlPivotCellValue;
        }

        internal PivotCell CellAt(int row, int column)
        {
            PivotCell cell;
            if (_cells.TryGetValue(Tuple.Create(row, column), out cell))
                return cell;
            // A position with no recorded cell gives a pivot-item cell here, even outside the
            // pivot. Excel's Range.PivotCell raises an error for a cell outside any pivot.
            return new PivotCell(XlPivotCellType.xlPivotCellPivotItem, null, null);
        }

        private void ValueRow(int row, List<string[]> levels, string[] keys, PivotField[] dataFields, XlPivotCellType labelType, string label)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                string caption = label != null ? (i == keys.Length - 1 || (keys.Length == 0 && i == 0) ? label : null) : keys[i];
                Put(row, _column + i, labelType, caption, null, null);
            }
            string members = string.Join(",", levels.Select((x, i) => i < keys.Length ? $"[{x[0]}].[{x[1]}].&[{keys[i]}]" : $"[{x[0]}].[{x[1]}].[All]"));
            for (int i = 0; i < dataFields.Length; i++)
                Put(row, _column + levels.Count + i, XlPivotCellType.xlPivotCellValue, null, dataFields[i], $"({dataFields[i].SourceName},{members})");
        }

        private void Put(int row, int column, XlPivotCellType type, string caption, PivotField dataField, string mdx)
        {
            _cells[Tuple.Create(row, column)] = new PivotCell(type, dataField, mdx);
            Parent.SetValue(row, column, caption);
        }
    }
}
