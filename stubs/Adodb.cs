// Stand-in for ADODB over the Excel stand-in's data model: a pivot cache's connection answers the add-in's
// allocation query (MASTER_QUERY and MASTER_QUERY_ALL in Master.cs) from the model tables' rows. The rows
// are the key combinations of the [T].[C].[C].members sets found in the data, kept by every [T].[C].&[key]
// member of the exists tuple and the FROM clause; the fields are the keys, __Target_Measure and
// __Weight_Measures. Any other query shape throws.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Excel = Microsoft.Office.Interop.Excel;

namespace ADODB
{
    public enum CommandTypeEnum { adCmdText = 1 }

    public class Connection
    {
        /// <summary>
        /// State always reads 1 (open), with no Open or Close, unlike ADODB, where a new Connection
        /// is closed (0) until Open.
        /// </summary>
        internal Connection(Excel.Workbook workbook)
        {
            Workbook = workbook;
        }

        internal Excel.Workbook Workbook { get; private set; }

        /// <summary>1: open.</summary>
        public int State { get { return 1; } }
    }

    public class Parameters
    {
        public int Count { get { return 0; } }
    }

    public interface Command
    {
        Connection ActiveConnection { get; set; }
        CommandTypeEnum CommandType { get; set; }
        int CommandTimeout { get; set; }
        string CommandText { get; set; }
        Parameters Parameters { get; }
        Recordset Execute(out object RecordsAffected, object Parameters, int Options);
    }

    public class CommandClass : Command
    {
        private static readonly Regex Query = new Regex(
            @"^\s*with\s+member\s+__Target_Measure\s+as\s+(?<target>.+?)\s+member\s+__Weight_Measures\s+as\s+(?<weight>.+?)\s+"
            + @"select\s+\{\s*\[Measures\]\.\[__Target_Measure\]\s*,\s*\[Measures\]\.\[__Weight_Measures\]\s*\}\s+on\s+0\s*,\s*"
            + @"(?<rows>.+?)\s+dimension\s+properties\s+(?<keys>.+?)\s+on\s+1\s+from\s+(?<from>.+?)\s+cell\s+properties\s+value\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Members = new Regex(@"\[(?<t>[^\]]+)\]\.\[(?<c>[^\]]+)\]\.\[\k<c>\]\.members", RegexOptions.IgnoreCase);
        private static readonly Regex KeyMember = new Regex(@"\[(?<t>[^\]]+)\]\.\[(?<c>[^\]]+)\]\.&\[(?<k>[^\]]*)\]");

        public Connection ActiveConnection { get; set; }
        public CommandTypeEnum CommandType { get; set; }
        /// <summary>
        /// Stored but never applied, unlike ADODB, where it limits how long Execute waits.
        /// </summary>
        public int CommandTimeout { get; set; }
        public string CommandText { get; set; }
        public Parameters Parameters { get; } = new Parameters();

        /// <summary>
        /// The Parameters and Options arguments are ignored here.
        /// </summary>
        public Recordset Execute(out object RecordsAffected, object Parameters, int Options)
        {
            RecordsAffected = 0;
            Match q = Query.Match(CommandText ?? "");
            if (!q.Success)
                throw new COMException("The stand-in answers only the allocation query.");
            Excel.Model model = ActiveConnection.Workbook.Model;
            var columns = Members.Matches(q.Groups["rows"].Value).Cast<Match>().Select(x => Tuple.Create(x.Groups["t"].Value, x.Groups["c"].Value)).ToList();
            var filters = KeyMember.Matches(q.Groups["rows"].Value + " " + q.Groups["from"].Value).Cast<Match>()
                .Select(x => Tuple.Create(x.Groups["t"].Value, x.Groups["c"].Value, x.Groups["k"].Value)).ToList();

            // The key combinations found in each table's rows, crossed over the tables.
            IEnumerable<object[]> combinations = new[] { new object[columns.Count] };
            foreach (var table in columns.Select((x, i) => new { x.Item1, x.Item2, i }).GroupBy(x => x.Item1))
            {
                Excel.ModelTable mt = model.ModelTables[table.Key];
                var found = model.RowsOf(mt, filters).Select(row => table.Select(x => mt.Value(row, x.Item2)).ToArray())
                    .GroupBy(x => string.Join("\u0001", x.Select(Excel.Model.Key))).Select(x => x.First()).ToList();
                combinations = combinations.SelectMany(c => found.Select(f =>
                {
                    object[] next = (object[])c.Clone();
                    foreach (var x in table.Select((col, j) => new { col.i, j })) next[x.i] = f[x.j];
                    return next;
                })).ToList();
            }

            var records = new List<object[]>();
            foreach (object[] keys in combinations)
            {
                if (keys.Any(x => x == null))
                    continue;
                var kept = filters.Concat(columns.Select((c, i) => Tuple.Create(c.Item1, c.Item2, Excel.Model.Key(keys[i])))).ToList();
                records.Add(keys.Concat(new[] { model.Evaluate(q.Groups["target"].Value, kept), model.Evaluate(q.Groups["weight"].Value, kept) }).ToArray());
            }
            var names = columns.Select(c => $"[{c.Item1}].[{c.Item2}].[{c.Item2}].[MEMBER_CAPTION]")
                .Concat(new[] { "[Measures].[__Target_Measure]", "[Measures].[__Weight_Measures]" }).ToArray();
            RecordsAffected = records.Count;
            return new Recordset(names, records);
        }
    }

    public class Field
    {
        private readonly Recordset _rs;
        private readonly int _index;

        internal Field(Recordset rs, int index, string name)
        {
            _rs = rs;
            _index = index;
            Name = name;
        }

        public string Name { get; private set; }
        public object Value { get { return _rs.Current[_index]; } }
    }

    public class Fields
    {
        private readonly List<Field> _fields;

        internal Fields(List<Field> fields)
        {
            _fields = fields;
        }

        public int Count { get { return _fields.Count; } }

        public Field this[object index]
        {
            get { return index is string name ? _fields.First(x => x.Name == name) : _fields[Convert.ToInt32(index)]; }
        }
    }

    public class Recordset
    {
        private readonly List<object[]> _records;
        private int _position;

        internal Recordset(string[] names, List<object[]> records)
        {
            _records = records;
            Fields = new Fields(names.Select((x, i) => new Field(this, i, x)).ToList());
            State = 1;
        }

        public Fields Fields { get; private set; }
        public int State { get; private set; }
        public bool EOF { get { return _position >= _records.Count; } }

        internal object[] Current
        {
            get
            {
                if (EOF)
                    throw new COMException("Either BOF or EOF is True.");
                return _records[_position];
            }
        }

        public void MoveFirst()
        {
            _position = 0;
        }

        public void MoveNext()
        {
            // Moving on past the end raises no error, unlike ADODB, which raises one when MoveNext
            // is called while EOF is already true.
            _position++;
        }

        public void Close()
        {
            // Only State changes and Fields can still be read, unlike ADODB, which refuses field
            // access on a closed recordset.
            State = 0;
        }
    }
}
