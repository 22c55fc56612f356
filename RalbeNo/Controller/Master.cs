/*
 * Runs spreadsheet writeback for one Excel workbook whose data model holds the data. Writeback
 * settings are kept as XML in a workbook custom property and edited in a task pane grid. Commit
 * turns each model table's settings into a very hidden sheet with a list object that is linked
 * into the model by a hash-key relationship. Once Enabled is set, the controller follows the OLAP
 * pivot table under the selection through PivotController and spreads each edited cell over leaf
 * rows with MDX queries and an allocation mode. LinkedTableCache writes those rows into the list
 * objects, and Process refreshes the model tables. Enabled must run PrepareWritebackSession, which
 * loads the caches, before any rows are calculated.
 */
namespace RalbeNo.Controller
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;
    using System.Xml;
    using System.Xml.Serialization;
    using RalbeNoCommon;
    using RalbeNo.View;
    using RalbeNo.Utility;
    using RalbeNoCommon.Model;
    using Microsoft.Office.Interop.Excel;
    using Microsoft.Office.Tools;
    using Application = Microsoft.Office.Interop.Excel.Application;
    
    internal partial class Master
    {
        private Ribbon1 _parent = null;
        private Workbook _workbook = null;
        private Application _application = null;
        private bool _isPreparedWorkbook = false;
        private bool _initialized = false;
        private IAnalysisServices _srv = null;
        private RalbeNoCommon.Model.Model _model = null;
        /// <summary>
        /// Starts true so that the first EnsureModel call loads the model; ModelChange sets it
        /// again after any model change.
        /// </summary>
        private bool _isDirty = true;
        /// <summary>
        /// Set by ModelChange and CancelSettings so the next time the settings pane opens it
        /// rebuilds its grid instead of showing stale rows.
        /// </summary>
        private bool _refreshGrid = true;
        private CustomTaskPane _ucsettingTaskPane = null;
        private UCWritebackSettings _ucControl = null;
        /// <summary>
        /// Combo box sources for the settings grid; RefreshGrid always puts a blank entry first so
        /// a row can show no choice.
        /// </summary>
        private List<RefColumn> _srcCols = new List<RefColumn>();
        private List<RefColumn> _measCols = new List<RefColumn>();
        private List<Allocation> _allocColl = new List<Allocation>();
        private List<WritebackType> _wbkTypeColl = new List<WritebackType>();
        /// <summary>
        /// Keyed by the full model column name, the same value as WritebackSettingRow.Column; the
        /// constructor fills it from the workbook's saved XML.
        /// </summary>
        private Dictionary<string, WritebackSettingRow> _writebackSettings = new Dictionary<string, WritebackSettingRow>();
        /// <summary>
        /// Keyed by the GUID that CurrentChange writes into PivotTable.Tag, so a controller
        /// survives while its pivot is out of focus.
        /// </summary>
        private Dictionary<string, PivotController> _pivotControllers = new Dictionary<string, PivotController>();
        private UISuspensionScope _uiSuspensionScope = null;
        private bool _manuallyCalculateChanges;

        private const string MASTER_QUERY = @"
                                    with
                                    member __Target_Measure as {0}
                                    member __Weight_Measures as {1}
                                    select {{[Measures].[__Target_Measure], [Measures].[__Weight_Measures]}} on 0,
                                    exists( {2}, {3} ) dimension properties {4} on 1 
                                    from {5} cell properties value
                                    ";

        /// <summary>
        /// Same query as MASTER_QUERY with no exists filter; Calculate uses it when the changed
        /// cell has no hierarchy with exactly one member.
        /// </summary>
        private const string MASTER_QUERY_ALL = @"
                                    with
                                    member __Target_Measure as {0}
                                    member __Weight_Measures as {1}
                                    select {{[Measures].[__Target_Measure], [Measures].[__Weight_Measures]}} on 0,
                                    {2} dimension properties {3} on 1 
                                    from {4} cell properties value
                                    ";

        /// <summary>
        /// The spaces around the keyword stop it matching inside names such as [FROMDATE].
        /// </summary>
        private const string _FROM_ = " FROM ";
        /// <summary>
        /// Both patterns are built in the constructor: one splits a query at its outer ON ROWS
        /// FROM, the other spots a clause of the form [Model] WHERE.
        /// </summary>
        private Regex fromRegex = null;
        private Regex whereRegex = null;

        private bool _enabled = false;
        private bool _WbkSheetsVisible = false;
        private bool _active = false;

        private PivotController _current = null;

        /// <summary>
        /// Holds one writeback row as a 1 x n array, the shape Range.Value2 takes for a single row,
        /// so the row can be written to the sheet in one assignment.
        /// </summary>
        private class LinkedTableRow
        {
            private int _count = 0;
            private object[,] _columns = null;

            internal LinkedTableRow(int nCol)
            {
              _columns = new object[1, nCol];
              Count = nCol;
            }

            internal LinkedTableRow(object[,] columns)
            {
              Debug.Assert(columns != null);
              _columns = columns;
              // For a [1, n] array Length is n, so Count matches the other constructor.
              Count = _columns.Length;
            }

            internal object[,] Columns
            {
              get { return _columns; }
            }

            internal int Count
            {
              get { return _count; }
              private set { _count = value; }
            }
        }

        /// <summary>
        /// Mirrors one writeback list object in memory. Row i of the cache matches list row i + 1,
        /// and the hash key in the table's last column maps to the row index so that Update can
        /// find an existing row without reading the sheet.
        /// </summary>
        private class LinkedTableCache
        {
            private string _wbkTable;

            /// <summary>
            /// Because this is true, Update adds incoming values to the stored ones through
            /// BMath.Add instead of replacing them.
            /// </summary>
            private bool DELTA_ON = true;
            private List<LinkedTableRow> _rows = new List<LinkedTableRow>();
            /// <summary>
            /// Maps hash key text to the row's index in _rows; Add throws on a duplicate key, so
            /// each key may appear only once in the table.
            /// </summary>
            private SortedDictionary<string, int> _hkeyIndex = new SortedDictionary<string, int>();
            private ListObject _wbkListObject = null;
            private Master _parent = null;
            private Worksheet _wbkSheet = null;

            private string _paramOfRow = null;
            private string _addressOfRow = null;

            /// <summary>
            /// The list object's Parent is its worksheet, which is kept so Update can address rows
            /// by sheet coordinates.
            /// </summary>
            internal LinkedTableCache(Master parent, string wbkTable, ListObject lo)
            {
                _wbkTable = wbkTable;
                _wbkListObject = lo;
                _parent = parent;
                _wbkSheet = _wbkListObject.Parent as Worksheet;
            }

            /// <summary>
            /// Rebuilds the cache from the sheet. It always returns true and reads the list object
            /// one row at a time.
            /// </summary>
            internal bool Load()
            {
                Clear();

                // calculate range accordingly to the number of columns
                int firstCol = _wbkListObject.HeaderRowRange.Column;
                // The range stops one column short of the table's last column, the hash key. With
                // the header at column 1 and four list columns it spans columns 1 to 3, so the
                // template is A<R>:C<R>.
                int lastCol = firstCol + _wbkListObject.ListColumns.Count - 2;
                _addressOfRow = Master.GetExcelAddressOf(firstCol, lastCol, out _paramOfRow);

                // An empty table still gets its address template, so Update can append rows to it.
                if (_wbkListObject.ListRows.Count == 0) 
                  return true;
                
                // Value2 of a one-row range comes back as a 1-based two-dimensional array; its
                // bounds are read once from the first row and reused for every row.
                Array firstListRow = _wbkListObject.ListRows[1].Range.Value2 as Array;
                int _1stRow = firstListRow.GetLowerBound(0);
                int _lastRow = firstListRow.GetUpperBound(0);
                Debug.Assert(_1stRow == _lastRow);
                // The loop below copies every column except the last one, which is the hash key.
                int _1stColIDX = firstListRow.GetLowerBound(1);
                int _lastColIDX = firstListRow.GetUpperBound(1);

                int _numCol = _wbkListObject.ListColumns.Count;
                Debug.Assert(_numCol == _lastColIDX - _1stColIDX + 1);
                foreach(ListRow lr in _wbkListObject.ListRows)
                {
                    Array tuple = lr.Range.Value2 as Array;
                    // Each cached row holds every column except the hash key, so it lines up with
                    // the writeback output arrays: key columns first, then value columns.
                    object[,] row = new object[1, _numCol - 1];
                    for (int i = _1stColIDX; i < _lastColIDX; i++)
                        row[0, i - _1stColIDX] = tuple.GetValue(_1stRow, i);
                    // The hash key cell is read from the last column of the row.
                    string hkey = Convert.ToString(tuple.GetValue(_1stRow, _lastColIDX));
                    LinkedTableRow tlr = new LinkedTableRow(row);
                    _rows.Add(tlr);
                    _hkeyIndex.Add(hkey, _rows.Count - 1);
                }

                return true;
            }

            internal void Clear()
            {
                _rows.Clear();
                _hkeyIndex.Clear();
            }

            /// <summary>
            /// Applies one table-level WritebackOutput to the sheet. An existing key changes only
            /// the columns listed in ChangePositions, each one added to its stored value. An
            /// unknown key gets the whole output array as a new list row. The resulting row array
            /// is then written back over the row's non-key range in one assignment.
            /// </summary>
            internal void Update(WritebackOutput newRecs)
            {
                foreach (KeyValuePair<string, object[]> kvp in newRecs.Outputs)
                {
                    object[,] targetArray = null;
                    ListRow lr = null;

                    if (_hkeyIndex.ContainsKey(kvp.Key))
                    {
                        // Columns returns the cached array itself, so updating it here also
                        // updates the cache.
                        targetArray = _rows[_hkeyIndex[kvp.Key]].Columns;
                        foreach (int i in newRecs.ChangePositions)
                        {
                            if (DELTA_ON)
                              targetArray[0, i] = BMath.Add(targetArray[0, i], kvp.Value[i]);
                            else
                              targetArray[0, i] = kvp.Value[i];
                        }

                        // ListRows is 1-based while the index is 0-based; the cache was loaded in
                        // list order, so cache index 0 is list row 1.
                        lr = _wbkListObject.ListRows[_hkeyIndex[kvp.Key] + 1];
                    }
                    else
                    {
                        // A new row copies every output value; positions that no merged measure
                        // set stay null in the array.
                        targetArray = new object[1, kvp.Value.Length];
                        for (int i = 0; i < kvp.Value.Length; i++)
                        {
                            targetArray[0, i] = kvp.Value[i];
                        }

                        LinkedTableRow tlr = new LinkedTableRow(targetArray);
                        _rows.Add(tlr);
                        _hkeyIndex.Add(kvp.Key, _rows.Count - 1);

                        // The row is appended to the list object before the write below so that
                        // its sheet row number is known.
                        lr = _wbkListObject.ListRows.Add();
                    }

                    int _row = lr.Range.Row;
                    // Fills the row placeholder: with template A<R>:C<R> and sheet row 7 the range
                    // becomes A7:C7.
                    string fullAddress = _addressOfRow.Replace(_paramOfRow, _row.ToString());

                    Range fullRow = _wbkSheet.Range[fullAddress];
                    fullRow.Value2 = targetArray;
                }
            }

            internal List<LinkedTableRow> Rows
            {
                get { return _rows; }
            }

            /// <summary>
            /// Deletes every list row except the first one, which AddWritebackTable created as the
            /// template row, and then reloads the cache from what is left.
            /// </summary>
            internal bool Discard()
            {
                Debug.Assert(_wbkListObject != null);

                while (_wbkListObject.ListRows.Count > 1)
                    _wbkListObject.ListRows[2].Delete();

                return Load();
            }
        }

        /// <summary>
        /// One cache per writeback table, keyed by the name that GetWbkTableName builds;
        /// PrepareWritebackSession fills it.
        /// </summary>
        private Dictionary<string, LinkedTableCache> _cache = new Dictionary<string, LinkedTableCache>();

        /// <summary>
        /// Per-measure data that PrepareWritebackSession derives from one editable
        /// WritebackSettingRow, so Calculate does not rebuild the MDX pieces for every change.
        /// </summary>
        internal class WritebackSettingExt
        {
            internal WritebackSettingRow Parent = null;
            internal string Table = null;
            internal string ComputedColumn = null;
            internal int Scale;
            internal string WbkTable = null;
            internal List<string> AttributeMembers = null;
            internal string CrossMembers = null;
            internal string SetOfKeys = null;
            /// <summary>
            /// Index of this measure's value in a writeback row; key columns come first, so with
            /// two keys the first editable column is 2.
            /// </summary>
            internal int DataFieldPosition = -1;
            internal ListObject wbkListObject = null;
        }

        /// <summary>
        /// Keyed by the measure in the form [Measures].[name], the key also used in
        /// PivotController's data changes.
        /// </summary>
        private Dictionary<string, WritebackSettingExt> _writebackSettingExts = new Dictionary<string, WritebackSettingExt>();

        /// <summary>
        /// Holds computed writeback rows keyed by their joined key text. A measure-level instance
        /// (table null) is filled by AddRow with key values plus one value. A table-level instance
        /// (measure null) gathers measure-level outputs through Merge into rows as wide as the
        /// writeback table.
        /// </summary>
        internal class WritebackOutput
        {
            private Master _parent;
            private int _pos;
            private string _measure;
            private int _numKeys;
            private int _numValues;
            private string _wbkTable;
            /// <summary>
            /// Sorted by key text, so rows are written in the same order every time for the same
            /// input.
            /// </summary>
            private SortedDictionary<string, object[]> _outputs = new SortedDictionary<string, object[]>();
            /// <summary>
            /// Value positions touched by merged measures; LinkedTableCache.Update changes only
            /// these columns on existing rows.
            /// </summary>
            private HashSet<int> _changePosition = new HashSet<int>();

            internal HashSet<int> ChangePositions
            {
                get { return _changePosition; }
                private set { _changePosition = value; }
            }

            /// <summary>
            /// Exactly one of wbkTable and measure is meant to be non-null; Init sets up nothing
            /// when both are set or both are null.
            /// </summary>
            internal WritebackOutput(Master parent, string wbkTable, string measure)
            {
                _parent = parent;
                _measure = measure;
                Init(wbkTable, measure);
            }

            private void Init(string wbkTable, string measure)
            {
                // Measure mode: takes the value position and key count from the measure's
                // WritebackSettingExt.
                if (wbkTable == null && measure != null)
                {
                    _measure = measure;
                    Debug.Assert(_parent._writebackSettingExts.ContainsKey(measure));
                    _pos = _parent._writebackSettingExts[measure].DataFieldPosition;
                    _numKeys = _parent._writebackSettingExts[measure].AttributeMembers.Count;
                }
                else if (wbkTable != null && measure == null)
                {
                    // Table mode: any measure of this writeback table gives the key count, since
                    // all of them share the same granularity columns.
                    _wbkTable = wbkTable;
                    WritebackSettingExt we = _parent._writebackSettingExts.Where(x => x.Value.WbkTable == wbkTable).First().Value;
                    _numKeys = we.AttributeMembers.Count;
                    string table = we.Table;
                    // Counts every stored setting of the model table, granularity and editable
                    // together, since UpdateSettings keeps no other kind. Two granularity plus
                    // three editable settings give cnt 5 and _numValues 3.
                    int cnt = _parent._writebackSettings.Where(x => Column.ParseTable(x.Key) == table).Count();
                    _numValues = cnt - _numKeys;
                }
            }

            internal int KeyCount
            {
                get { return _numKeys; }
            }

            internal int ValueCount
            {
                get { return _numValues; }
            }

            /// <summary>
            /// Copies a measure-level output into this table-level one. Outputs for another
            /// writeback table are ignored. Each incoming row's value, its last element, lands at
            /// the measure's Pos, and rows with new keys start from a copy of the key values.
            /// </summary>
            internal void Merge(WritebackOutput output)
            {
                Debug.Assert(_measure == null);
                Debug.Assert(output != null);
                Debug.Assert(_parent._writebackSettingExts.ContainsKey(output.Measure));
              
                // The same output dictionary holds every affected table, so a measure from another
                // table returns here without changes.
                if (_parent._writebackSettingExts[output.Measure].WbkTable != _wbkTable)
                    return;

                // The position is recorded even if the output has no rows.
                _changePosition.Add(output.Pos);
                string _k = null;

                foreach (KeyValuePair<string, object[]> kvp in output.Outputs)
                {
                    _k = kvp.Key;
                    if (Outputs.ContainsKey(_k))
                    {
                        object[] _v = Outputs[_k];
                        _v[output.Pos] = kvp.Value[kvp.Value.Length - 1];
                    }
                    else
                    {
                        // With 2 keys and 3 values, an incoming row [k1, k2, v] for Pos 3 becomes
                        // [k1, k2, null, v, null].
                        object[] _v = new object[_numKeys + _numValues];
                        for (int i = 0; i < _numKeys; i++)
                            _v[i] = kvp.Value[i];
                        _v[output.Pos] = kvp.Value[kvp.Value.Length - 1];
                        Outputs.Add(_k, _v);
                    }
                }
            }

            /// <summary>
            /// Adds one leaf row of key values and its allocated value. Returns false when the key
            /// is already present, which Calculate reports as an overlap between changed cells.
            /// </summary>
            internal bool AddRow(object[] keys, double value)
            { 
              Debug.Assert(_wbkTable == null);
              Debug.Assert(keys != null);
              Debug.Assert(keys.Length == _numKeys);
              Debug.Assert(!double.IsNaN(value));
              // The key text joins the values with dots, so keys 5 and "East" give "5.East"; the
              // same text is used when tables are merged.
              string k = string.Join(".", keys.Select(x => x.ToString()));
              if (Outputs.ContainsKey(k))
              {
                return false;
              }
              else
              {
                object[] v = new object[_numKeys + 1];
                for (int i = 0; i < _numKeys; i++) v[i] = keys[i];
                v[_numKeys] = value;
                Outputs.Add(k, v);
                return true;
              }
            }

            internal SortedDictionary<string, object[]> Outputs
            {
                get { return _outputs; }
            }

            internal string Measure
            {
                get { return _measure; }
            }

            internal int Pos
            {
                get { return _pos; }
            }
        }

        /// <summary>
        /// Declared as a field but read or written by nothing here; calculated outputs are passed
        /// through parameters.
        /// </summary>
        private Dictionary<string, WritebackOutput> _outputs = null;
        /// <summary>
        /// Set after the first successful PrepareWritebackSession, so later enables reuse the same
        /// settings data and caches.
        /// </summary>
        private bool _preparedWritebackSession = false;

        /// <summary>
        /// Collects edited cells for one measure as (tuple text, new value) pairs in edit order,
        /// together with the pivot's MDX, whose FROM clause Calculate reuses.
        /// </summary>
        internal class DataChanges
        {
            private List<KeyValuePair<string, double>> _changes = new List<KeyValuePair<string, double>>();
            private string _pivotMDX;

            internal DataChanges()
            {
            }

            internal List<KeyValuePair<string, double>> Changes
            {
                get { return _changes; }
            }

            internal string PivotMDX { get => _pivotMDX; set => _pivotMDX = value; }

            /// <summary>
            /// Always returns true; repeated tuples are kept as separate entries.
            /// </summary>
            internal bool Add(string tuple, double value)
            {
                _changes.Add(new KeyValuePair<string, double>(tuple, value));
                return true;
            }

            internal void Merge(DataChanges dc)
            {
                _changes.AddRange(dc.Changes);
            }
        }

        /// <summary>
        /// Each controller gets a new Id, which is also stored in the workbook's ID custom
        /// property.
        /// </summary>
        internal Master(Ribbon1 parent, Workbook Wb)
        {
            _parent = parent;
            _workbook = Wb;
            _application = _workbook.Parent as Application;
            this.Id = Guid.NewGuid();

            // rootsheet
            CustomPropertiesManager.GetProperty(_workbook, CustomPropertiesManager.ROOTSHEET, true);
            CustomPropertiesManager.SetProperty(Wb, CustomPropertiesManager.ID, Id.ToString());

            // The first entry of each list is the blank choice shown in the grid combo boxes; the
            // display texts are what the user sees.
            _wbkTypeColl.Add(new WritebackType() { WriteBackType = ColumnWritebackType.None, DisplayType = "" });
            _wbkTypeColl.Add(new WritebackType() { WriteBackType = ColumnWritebackType.Editable, DisplayType = "Editable" });
            _wbkTypeColl.Add(new WritebackType() { WriteBackType = ColumnWritebackType.Granularity, DisplayType = "Granularity" });

            _allocColl.Add(new Allocation() { Mode = AllocationMode.UNDEF, DisplayMode = "" });
            _allocColl.Add(new Allocation() { Mode = AllocationMode.EQUAL_ALLOCATION, DisplayMode = "Equal Allocation" });
            _allocColl.Add(new Allocation() { Mode = AllocationMode.EQUAL_INCREMENT, DisplayMode = "Equal Increment" });
            _allocColl.Add(new Allocation() { Mode = AllocationMode.WEIGHTED_ALLOCATION, DisplayMode = "Weighted Allocation" });
            _allocColl.Add(new Allocation() { Mode = AllocationMode.WEIGHTED_INCREMENT, DisplayMode = "Weighted Increment" });
            _allocColl.Add(new Allocation() { Mode = AllocationMode.REPLICATE, DisplayMode = "Replicate" });

            // Settings saved by UpdateSettings are read back here; two rows with the same column
            // would make Dictionary.Add throw.
            CustomProperty settings = CustomPropertiesManager.GetProperty(_workbook, CustomPropertiesManager.SETTINGS, false);
            if (settings != null)
                foreach (WritebackSettingRow wbsr in (List<WritebackSettingRow>)GetObject(settings.Value, typeof(List<WritebackSettingRow>)))
                    _writebackSettings.Add(wbsr.Column, wbsr);

            // Read once here and set again by Commit; it decides whether Enabled can be turned on.
            _isPreparedWorkbook = CheckIsPreparedWorkbook();
            this.ManuallyCalculateChanges = false;

            Current = null;

            // fromRegex splits at ON ROWS FROM followed by whitespace; whereRegex matches a clause
            // that starts with [Model] and then WHERE.
            fromRegex = new Regex(@"ON\s*ROWS\s*FROM\s");
            whereRegex = new Regex(@"^\s*\[Model\]\s*WHERE");
        }

        private Application Application
        {
            get { return _application; }
        }

        /// <summary>
        /// Creates and initializes the analysis service once. A failure leaves _initialized false,
        /// so every later call tries again.
        /// </summary>
        private bool Initialize()
        {
            if (_initialized)
                return true;
            try
            {
                _srv = Factory.CreateInstance();
                _srv.Initialize(_workbook);
                _initialized = true;
            }
            catch (Exception)
            {
                // No model in the workbook (or no engine): EnsureModel reports it.
                _srv = null;
            }
            return _initialized;
        }

        /// <summary>
        /// Loads the model only when it is dirty or force is set; a null model keeps it dirty so
        /// the next call tries again. Returns false with a message box when the service is missing.
        /// </summary>
        private bool EnsureModel(bool force = false)
        {
            if (!Initialize())
            {
                MessageBox.Show("PowerPivot not running!");
                return false;
            }

            if (!_isDirty && !force)
                return true;

            _model = _srv.GetModel();
            _isDirty = _model == null;

            return _model != null;
        }

        internal Guid Id { get; private set; }

        /// <summary>
        /// Turning writeback on is ignored for workbooks that were never committed, and also when
        /// the model cannot be loaded. Enabling prepares the session, and either direction then
        /// attaches to or detaches from the pivot under the active cell through CurrentChange.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                if (!IsPrepared)
                    return;

                if (_enabled == value)
                    return;
                
                if (value)
                {
                    if (!EnsureModel())
                        return;

                    PrepareWritebackSession();
                }

                _enabled = value;
                CurrentChange(_enabled);
            }
        }

        /// <summary>
        /// Switches every sheet tagged with SHEET_WBKTABLE between visible and very hidden; a very
        /// hidden sheet cannot be unhidden from the Excel sheet menu.
        /// </summary>
        public bool WbkSheetsVisible
        {
            get
            {
                return _WbkSheetsVisible;
            }
            set
            {
                if (_WbkSheetsVisible == value)
                    return;

                _WbkSheetsVisible = value;

                // show wbk sheets
                foreach(Worksheet wks in _workbook.Worksheets)
                {
                    CustomProperty p = CustomPropertiesManager.GetProperty(wks, CustomPropertiesManager.SHEET_WBKTABLE, false);
                    if (p != null)
                    {
                        wks.Visible = _WbkSheetsVisible ? XlSheetVisibility.xlSheetVisible : XlSheetVisibility.xlSheetVeryHidden;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps AutomaticallyCalculateChanges the inverse of this flag; the constructor sets it
        /// false, so changes start out automatic.
        /// </summary>
        internal bool ManuallyCalculateChanges
        {
            get
            {
                return _manuallyCalculateChanges;
            }

            set
            {
                _manuallyCalculateChanges = value;
                this.AutomaticallyCalculateChanges = !_manuallyCalculateChanges;
            }
        }

        internal bool AutomaticallyCalculateChanges { get; private set; }

        internal bool IsPrepared
        {
            get
            {
                return _isPreparedWorkbook;
            }
        }

        /// <summary>
        /// Turning the controller off also hides the settings pane; the ribbon is redrawn either
        /// way so its buttons follow the active workbook.
        /// </summary>
        public bool Active
        {
            get
            {
                return _active;
            }
            set
            {
                if (_active == value)
                    return;

                if (!value)
                {
                    if (SettingsPaneVisible)
                    {
                        SettingsPaneVisible = false;
                    }
                }

                _active = value;
                _parent.InvalidateRibbon();
            }
        }

        /// <summary>
        /// The pane is created the first time it is shown. If the model cannot be loaded it is not
        /// shown, and the grid is rebuilt only when _refreshGrid asks for it.
        /// </summary>
        internal bool SettingsPaneVisible
        {
            get
            {
                if (_ucsettingTaskPane != null)
                    return _ucsettingTaskPane.Visible;
                return false;
            }

            set
            {
                if (value == true)
                {
                    if (_ucsettingTaskPane == null)
                    {
                        _ucControl = new UCWritebackSettings();
                        Debug.Assert(_ucControl != null);
                        _ucControl.Controller = this;
                        // On a committed workbook the settings can still be viewed but not
                        // submitted again.
                        if (IsPrepared) _ucControl.DisableSubmitButtons();

                        _ucsettingTaskPane = Globals.ThisAddIn.CustomTaskPanes.Add(_ucControl, "Writeback settings");
                        _ucsettingTaskPane.Width = 600;
                    }

                    if (!EnsureModel())
                        return;

                    if (_refreshGrid)
                    {
                        RefreshGrid();
                        _refreshGrid = false;
                    }

                    if (!_ucsettingTaskPane.Visible)
                        _ucsettingTaskPane.Visible = true;
                }
                else
                {
                    if (_ucsettingTaskPane != null)
                        _ucsettingTaskPane.Visible = false;
                }
            }
        }

        /// <summary>
        /// Builds the writeback sheet, table, connection and model objects for each model table
        /// that has settings, then marks the workbook as committed. It uses _ucControl, so the
        /// settings pane must have been opened first. The model is reloaded afterwards because the
        /// deployment changed it.
        /// </summary>
        internal void Commit()
        {
            if (!EnsureModel())
                return;

            // Settings are grouped by model table, and each group becomes one writeback table.
            foreach (IGrouping<string, WritebackSettingRow> g in _writebackSettings.Values.GroupBy(x => Column.ParseTable(x.Column)))
                AttachWritebackTable(g);

            CustomPropertiesManager.SetProperty(_workbook, CustomPropertiesManager.RUNNING, true.ToString());
            _isPreparedWorkbook = true;
            _ucControl.DisableSubmitButtons();
            EnsureModel(true);
            InvalidateRibbon();
        }

        /// <summary>
        /// The service is disconnected only when it was created, and the task pane is removed from
        /// the add-in's collection.
        /// </summary>
        internal void Close()
        {
            if (_initialized)
                _srv.Disconnect();
            if (_ucsettingTaskPane != null)
                Globals.ThisAddIn.CustomTaskPanes.Remove(_ucsettingTaskPane);
        }

        /// <summary>
        /// The change details are not examined; any model change makes both the model and the grid
        /// stale.
        /// </summary>
        internal void ModelChange(ModelChanges Changes)
        {
            this._isDirty = true;
            this._refreshGrid = true;
        }

        /// <summary>
        /// Rebuilds the settings grid with one row per plain column of every model table. It
        /// refills the source and measure combo lists, then applies the saved settings. With
        /// settingsOnly, rows that have no setting are hidden.
        /// </summary>
        private void RefreshGrid(bool settingsOnly = false)
        {
            _ucControl.Grid.Rows.Clear();

            _srcCols.Clear();
            _srcCols.Add(new RefColumn() { Column = "", DisplayColumn = "" });

            _measCols.Clear();
            _measCols.Add(new RefColumn() { Column = "", DisplayColumn = "" });

            int index;
            foreach (Table t in _model.Tables)
            {
                foreach (Column c in t.Columns)
                {
                    // Only INTEGER and TEXT attributes are offered as granularity sources.
                    if (c.ColumnType == ColumnType.DEFAULT)
                        if(c.DataType == ColumnDataType.INTEGER || c.DataType == ColumnDataType.TEXT)
                            _srcCols.Add(new RefColumn() { Column = c.FullName, DisplayColumn = c.FullName });
                    if (c.ColumnType == ColumnType.MEASURE)
                        if (c.IsPowerPivotMeasure())
                            _measCols.Add(new RefColumn() { Column = c.ID, DisplayColumn = c.ID });
                    
                    if (c.ColumnType == ColumnType.DEFAULT)
                    {
                        index = _ucControl.Grid.Rows.Add();
                        _ucControl.Grid.Rows[index].Cells[_ucControl.ColumnIndex].Value = c.FullName;
                    }
                }
            }

            (_ucControl.Grid.Columns[_ucControl.SourceIndex] as DataGridViewComboBoxColumn).DataSource = _srcCols;
            (_ucControl.Grid.Columns[_ucControl.MeasureIndex] as DataGridViewComboBoxColumn).DataSource = _measCols;
            (_ucControl.Grid.Columns[_ucControl.AllocationIndex] as DataGridViewComboBoxColumn).DataSource = _allocColl;
            (_ucControl.Grid.Columns[_ucControl.TypeIndex] as DataGridViewComboBoxColumn).DataSource = _wbkTypeColl;

            // With no saved settings every row stays visible, even when settingsOnly is set.
            if (_writebackSettings.Count == 0)
              return;

            
            foreach (DataGridViewRow dgvr in _ucControl.Grid.Rows)
            {
                string column = (string)dgvr.Cells[_ucControl.ColumnIndex].Value;
                
                if (!_writebackSettings.ContainsKey(column))
                {
                    dgvr.Visible = !settingsOnly;
                }
                else
                {
                    WritebackSettingRow wbsr = _writebackSettings[column];
                    if (wbsr.WritebackType == ColumnWritebackType.Editable)
                    {
                        dgvr.Cells[_ucControl.TypeIndex].Value = ColumnWritebackType.Editable;
                        dgvr.Cells[_ucControl.AllocationIndex].Value = wbsr.Allocation;
                        dgvr.Cells[_ucControl.WeightedIndex].Value = wbsr.WeigthExpression;
                        dgvr.Cells[_ucControl.MeasureIndex].Value = wbsr.Measure;
                    }
                    else if (wbsr.WritebackType == ColumnWritebackType.Granularity)
                    {
                        string t, a;
                        // A granularity setting is shown only while its source column still exists
                        // in the model; otherwise the row stays blank.
                        if (Column.ParseFullName(wbsr.SourceColumn, out t, out a))
                        {
                            Table sourceTable = _model.GetTableByName(t);
                            if(sourceTable != null)
                            {
                                Column sourceColumn = sourceTable.GetColumnByName(a);
                                if(sourceColumn != null)
                                {
                                    dgvr.Cells[_ucControl.TypeIndex].Value = ColumnWritebackType.Granularity;
                                    dgvr.Cells[_ucControl.SourceIndex].Value = wbsr.SourceColumn;
                                }
                            }
                        }
                    }
                }
            }
        }

        internal void ShowSettings(bool settingsOnly)
        {
            RefreshGrid(settingsOnly);
        }
        /// <summary>
        /// Replaces all settings with what the grid holds and saves them as XML in the SETTINGS
        /// property. Rows with no type are skipped, as are granularity rows with no source and
        /// editable rows missing an allocation or measure. Rows of any other type are skipped too.
        /// </summary>
        internal void UpdateSettings()
        {
            Cursor current = Cursor.Current;

            try
            {
                Cursor.Current = Cursors.WaitCursor;
                
                // Cleared first, so a row removed from the grid drops its setting.
                _writebackSettings.Clear();

                foreach (DataGridViewRow dgvr in this._ucControl.Grid.Rows)
                {
                    string source = string.Empty;
                    string weightfield = null;
                    AllocationMode allocation = AllocationMode.UNDEF;
                    string measure = string.Empty;
                    int scale = -1;
                    
                    object o = dgvr.Cells[_ucControl.TypeIndex].Value;
                    if (o == null)
                        continue;

                    switch ((ColumnWritebackType)o)
                    {
                        case ColumnWritebackType.Granularity:
                            source = (string)dgvr.Cells[_ucControl.SourceIndex].Value;
                            if (string.IsNullOrEmpty(source))
                                continue;
                            break;

                        case ColumnWritebackType.Editable:
                            object alloc = dgvr.Cells[_ucControl.AllocationIndex].Value;
                            if (alloc == null)
                                continue;
                            
                            o = dgvr.Cells[_ucControl.MeasureIndex].Value;
                            if (o == null)
                                continue;
                            measure = (string)o;

                            allocation = (AllocationMode)alloc;
                            // A weight expression is kept only for the two weighted modes, and
                            // blank text becomes null, which Calculate sends as NULL in the query.
                            if (allocation == AllocationMode.WEIGHTED_ALLOCATION || allocation == AllocationMode.WEIGHTED_INCREMENT)
                            {
                                weightfield = (string)dgvr.Cells[_ucControl.WeightedIndex].Value;
                                if (string.IsNullOrWhiteSpace(weightfield))
                                    weightfield = null;
                            }

                            string column = (string)dgvr.Cells[_ucControl.ColumnIndex].Value;
                            string table = Column.ParseTable(column);
                            // The column's precision becomes the scale; AddWritebackTable formats
                            // the template cell as "0" when it is 0 and "0.000" otherwise.
                            scale = _model.GetTableByName(table).GetColumnByName(Column.ParseName(column)).Precision;
                            break;

                        default:
                            continue;
                    }
                    
                    _writebackSettings.Add((string)dgvr.Cells[_ucControl.ColumnIndex].Value,
                        new WritebackSettingRow()
                        {
                            Column = (string)dgvr.Cells[_ucControl.ColumnIndex].Value,
                            SourceColumn = source,
                            Allocation = allocation,
                            WritebackType = (ColumnWritebackType)dgvr.Cells[_ucControl.TypeIndex].Value,
                            WeigthExpression = weightfield,
                            Measure = measure,
                            Scale = scale
                        });
                }

                // The dictionary is copied to a list because the saved XML and the constructor
                // both use List<WritebackSettingRow>.
                List<WritebackSettingRow> list = new List<WritebackSettingRow>();
                list.AddRange(_writebackSettings.Select(x => x.Value));

                string xml = GetXML(list);

                CustomPropertiesManager.SetProperty(this._workbook, CustomPropertiesManager.SETTINGS, xml);
                MessageBox.Show("Settings saved!");
            }
            finally
            {
              Cursor.Current = current;
            }
        }

        /// <summary>
        /// Hides the pane and asks for a rebuild, so unsaved grid edits are replaced by the saved
        /// settings the next time the pane opens.
        /// </summary>
        internal void CancelSettings()
        {
            _refreshGrid = true;
            _ucsettingTaskPane.Visible = false;
        }

        private bool CheckIsPreparedWorkbook()
        {
            CustomProperty p = CustomPropertiesManager.GetProperty(_workbook, CustomPropertiesManager.RUNNING, false);
            if (p == null)
                return false;

            // The RUNNING property holds bool.ToString() text; Convert.ToBoolean throws
            // FormatException on any text other than true or false.
            return Convert.ToBoolean(p.Value);
        }

        public static object GetObject(string source, Type type)
        {
            return Deserialize(source, type);
        }

        public static string GetXML(Object source)
        {
            return Serialize(source);
        }

        /// <summary>
        /// Writes XML with no declaration and no indentation, so the text is compact enough to
        /// store in a custom property.
        /// </summary>
        private static string Serialize(object source)
        {
            string xml = null;
            Debug.Assert(source != null);
            XmlWriterSettings xws = new XmlWriterSettings();
            xws.OmitXmlDeclaration = true;
            xws.Indent = false;

            using (StringWriter sw = new StringWriter())
            {
                using (XmlWriter xw = XmlWriter.Create(sw, xws))
                {
                    XmlSerializer xs = new XmlSerializer(source.GetType());
                    xs.Serialize(xw, source);
                    xml = sw.ToString();
                }
            }

            Debug.Assert(xml.Length > 0);
            return xml;
        }

        /// <summary>
        /// Reads XML produced by Serialize back into the given type, skipping whitespace.
        /// </summary>
        private static object Deserialize(string source, Type type)
        {
            object obj = null;

            Debug.Assert(source.Length > 0);

            XmlReaderSettings xrs = new XmlReaderSettings();
            xrs.IgnoreWhitespace = true;

            using (StringReader sr = new StringReader(source))
            {
                using (XmlReader xr = XmlReader.Create(sr, xrs))
                {
                    XmlSerializer xs = new XmlSerializer(type);
                    Debug.Assert(xs != null);

                    obj = xs.Deserialize(xr);
                }
            }

            Debug.Assert(obj != null);
            return obj;
        }

        internal PivotController Current
        {
            get { return _current; }

            private set { _current = value; }
        }

        /// <summary>
        /// Selection events are ignored while writeback is off.
        /// </summary>
        internal void SelectionChange(PivotTable pivotTable, Range Target)
        {
          if (!Enabled)
            return;

          CurrentChange(pivotTable, Target);
        }

        /// <summary>
        /// Off detaches the current pivot controller; on looks for a pivot under the active cell.
        /// </summary>
        internal void CurrentChange(bool enableWritebackSession)
        {
            if (!enableWritebackSession)
            {
                if (Current != null)
                {
                    Current.Active = false;
                    Current = null;
                }
            }
            else
                CurrentChange(null, null);
        }

        /// <summary>
        /// Makes the pivot under Target the current one. Only OLAP pivots whose connection is in
        /// the data model qualify. Controllers are found by the GUID the pivot carries in its Tag,
        /// and an untagged pivot gets a new tag and controller. Every switch turns the old
        /// controller off, turns the new one on and redraws the ribbon.
        /// </summary>
        internal void CurrentChange(PivotTable pivotTable = null, Range Target = null)
        {
            if (pivotTable == null && Target == null)
            {
                try
                {
                    // Reading PivotTable from a cell outside any pivot raises a COMException,
                    // which here means there is no pivot to attach to.
                    Target = ((dynamic)_workbook.Parent).ActiveCell;
                    pivotTable = Target.PivotTable;
                }
                catch (COMException)
                {
                    return;
                }
            }

            if (pivotTable != null)
            {
                PivotCache pc = pivotTable.PivotCache();
                // Non-OLAP pivots, and OLAP pivots fed by a connection outside the data model, are
                // treated as having no pivot.
                if (!pc.OLAP)
                    pivotTable = null;
                else
                {
                    WorkbookConnection wbc = pivotTable.PivotCache().WorkbookConnection;
                    if (!wbc.InModel)
                        pivotTable = null;
                }
            }

            // Leaving every qualifying pivot drops the current controller; if none was set there
            // is nothing to do.
            if (pivotTable == null)
            {
                if (Current == null)
                    return;

                Current.Active = false;
                Current = null;

                InvalidateRibbon();
            }
            else
            {
                if (Current == null)
                {
                    // The tag doubles as the controller key and as PivotController.Id, which the
                    // branches below compare against.
                    if (string.IsNullOrEmpty(pivotTable.Tag))
                    {
                        pivotTable.Tag = Guid.NewGuid().ToString();
                        PivotController pc = new PivotController(this, pivotTable);
                        _pivotControllers.Add(pivotTable.Tag, pc);
                        Current = pc;
                        Current.Active = true;
                        InvalidateRibbon();
                    }
                    else
                    {
                        string tag = pivotTable.Tag;
                        // A tagged pivot may have no controller yet, for example a tag left from
                        // an earlier session, so one is made on demand.
                        if (!_pivotControllers.ContainsKey(tag))
                        {
                            PivotController pc = new PivotController(this, pivotTable);
                            _pivotControllers.Add(tag, pc);
                        }

                        Current = _pivotControllers[tag];
                        Current.Active = true;
                        InvalidateRibbon();
                    }
                }
                else if (string.IsNullOrEmpty(pivotTable.Tag))
                {
                    pivotTable.Tag = Guid.NewGuid().ToString();
                    PivotController pc = new PivotController(this, pivotTable);
                    _pivotControllers.Add(pivotTable.Tag, pc);

                    Current.Active = false;
                    Current = pc;
                    Current.Active = true;
                    InvalidateRibbon();
                }
                else
                {
                    string tag = pivotTable.Tag;
                    // Selecting another cell in the same pivot keeps the current controller and
                    // skips the ribbon redraw.
                    if (Current.Id != tag)
                    {
                        if (!_pivotControllers.ContainsKey(tag))
                        {
                            PivotController pc = new PivotController(this, pivotTable);
                            _pivotControllers.Add(tag, pc);
                        }

                        Current.Active = false;
                        Current = _pivotControllers[tag];
                        Current.Active = true;
                        InvalidateRibbon();
                    }
                }

                // Every branch reaching this point has set Current, and the controller then
                // decides whether the target cell may be edited.
                Debug.Assert(pivotTable != null && Current != null);
                Current.EnableDataValueEditing(Target);
            }
        }

        /// <summary>
        /// Pivot updates are passed on only while writeback is on and a pivot is current; Refresh
        /// and Discard clear Current to silence this while tables refresh.
        /// </summary>
        internal void OnPivotTableUpdate(PivotTable Target)
        {
            if (!Enabled || Current == null)
                return;

            Current.OnUpdate();
        }

        internal void OnSheetChange(Range Target)
        {
            if (!Enabled || Current == null)
                return;

            Current.OnSheetChange(Target);

            InvalidateRibbon();
        }

        private void InvalidateRibbon()
        {
            _parent.InvalidateRibbon();
        }

        public UISuspensionScope UISuspensionCurrent
        {
          get { return _uiSuspensionScope; }
          private set { _uiSuspensionScope = value; }
        }

        /// <summary>
        /// Forces a model reload so the list reflects measure edits made through UpdateFormula.
        /// </summary>
        public List<Column> GetMeasures()
        {
            List<Column> measures = new List<Column>();

            if (!EnsureModel(true))
                return measures;

            foreach (Table table in _model.Tables)
            {
                foreach (Column c in table.Columns)
                {
                    if (c.ColumnType == ColumnType.MEASURE)
                        measures.Add(c);
                }
            }

            return measures;
        }

        internal void ShowMeasures()
        {
            new FormMeasures() { Controller = this }.ShowDialog();
        }

        internal void UpdateFormula(Column measure, string formulaText)
        {
            _srv.UpdateFormula(measure, formulaText);
        }

        /// <summary>
        /// Stops at the first cache that fails to load; LinkedTableCache.Load itself always reports
        /// success.
        /// </summary>
        private bool LoadCache()
        {
            foreach (KeyValuePair<string, LinkedTableCache> kvp in _cache)
            {
                if (!kvp.Value.Load())
                    return false;
            }
            return true;
        }

        private void ClearCache()
        {
            foreach (KeyValuePair<string, LinkedTableCache> kvp in _cache)
            {
                kvp.Value.Clear();
            }
        }

        /// <summary>
        /// True when any writeback table has rows beyond the template row that Discard keeps.
        /// </summary>
        public bool DiscardChangesEnabled
        {
            get
            {
                return _cache.Where(x => x.Value.Rows.Count > 1).Count() > 0;
            }
        }

        /// <summary>
        /// Refreshes every writeback model table and reloads the caches from the sheets. Current is
        /// cleared during the refresh so pivot and sheet events return early. It is restored in
        /// finally even when the refresh throws, and then the pivot controller updates.
        /// </summary>
        internal bool Refresh()
        {
            PivotController Current_ = Current;
            Current = null;
            try
            {
                Process(_cache.Select(x => x.Key));

                LoadCache();
            }
            finally
            {
                Current = Current_;
            }
            
            if (Current != null)
                Current.Update();

            return true;
        }

        /// <summary>
        /// Deletes every writeback row except the template and refreshes the model tables. If a
        /// cache fails, it returns false without the refresh, and Current is still restored by the
        /// finally block.
        /// </summary>
        internal bool Discard()
        {
            PivotController Current_ = Current;
            Current = null;
            try
            {
                foreach (KeyValuePair<string, LinkedTableCache> kvp in _cache)
                {
                    if (!kvp.Value.Discard())
                        return false;
                }

                Process(_cache.Select(x => x.Key));
            }
            finally
            {
                Current = Current_;
            }

            if (Current != null)
                Current.Update();

            return true;
        }

        /// <summary>
        /// The order matters: the sheet and list object must exist before the connection adds them
        /// to the model. The service reconnects so that it sees the new table before asking for its
        /// ID. Relationships, the hash key column and the value columns are then deployed on the
        /// source table against the new table.
        /// </summary>
        private void AttachWritebackTable(IGrouping<string, WritebackSettingRow> g)
        {
            Worksheet wbkSheet;
            string listObjectName, hkFormulaR1C1;
            AddWritebackSheet(g, out wbkSheet);
            AddWritebackTable(g, wbkSheet, out listObjectName, out hkFormulaR1C1);
            AddListObjectToModel(listObjectName);

            // The session sees the new model table once it is connected again.
            _srv.Reconnect();
            string wbkTableID = _srv.GetDimensionIDByName(listObjectName);
            string tableID = _model.GetTableByName(g.Key).ID;

            _srv.DeployCloneRelationships(tableID, wbkTableID);
            // The source table's _HKEY_ column uses the same R1C1 formula as the writeback table's
            // last column, so matching rows give equal keys for the relationship.
            _srv.DeployAddHashKeyColumn(tableID, "_HKEY_", hkFormulaR1C1);
            _srv.DeployAddHashKeysRelationship(tableID, "_HKEY_", wbkTableID);
            foreach (WritebackSettingRow wbsr in g.Where(x => x.WritebackType == ColumnWritebackType.Editable))
                _srv.DeployAddValueColumns(tableID, wbkTableID, Column.ParseName(wbsr.Column));
        }

        /// <summary>
        /// Adds a worksheet connection to the list object; the two trailing true arguments ask
        /// Excel to create a model connection and import relationships, which puts the table into
        /// the data model.
        /// </summary>
        private void AddListObjectToModel(string listObjectName)
        {
            Connections connections = _workbook.Connections;
            string modelname = string.Format("AW4PConnection {0}", listObjectName);
            string description = string.Format("AW4PConnection {0}", listObjectName);
            string connectionstring = string.Format("WORKSHEET;{0}", _workbook.FullName);
            connections.Add2(modelname, description, connectionstring, 
                string.Format("{0}!{1}", _workbook.Name, listObjectName), XlCmdType.xlCmdExcel, true, true);
        }

        /// <summary>
        /// Writes the table on the sheet: row 1 holds headers and row 2 is the template row.
        /// Granularity columns come first with ".", then editable columns with "0" or "0.000", and
        /// _HKEY_ comes last with the hash formula. Both follow settings order, matching
        /// GetDataFieldPosition. With keys Year, Region and an editable Amount, the table spans
        /// $A$1:$D$2.
        /// </summary>
        private void AddWritebackTable(IGrouping<string, WritebackSettingRow> g, Worksheet wbkSheet, out string listObjectName, out string hkFormulaR1C1)
        {
            Range cell = wbkSheet.Cells[1, 1];

            List<string> allList = new List<string>();
            List<string> measList = new List<string>();

            foreach (WritebackSettingRow wbsr in g)
            {
                if (wbsr.WritebackType == ColumnWritebackType.Granularity)
                {
                    string column = Column.ParseName(wbsr.Column);

                    cell.Value = column;

                    // Each column steps down to row 2 for the template value and then back up and
                    // one column right for the next header.
                    cell = cell.Offset[1, 0];
                    cell.Value = ".";

                    cell = cell.Offset[-1, 1];

                    allList.Add(column);
                }
            }

            foreach (WritebackSettingRow wbsr in g)
            {
                if (wbsr.WritebackType == ColumnWritebackType.Editable)
                {
                    string column = Column.ParseName(wbsr.Column);

                    cell.Value = column;
                    measList.Add(GetExcelColumnName(cell.Column));

                    cell = cell.Offset[1, 0];
                    if (wbsr.Scale == 0)
                        cell.Value = "0";
                    else
                        cell.Value = "0.000";

                    cell = cell.Offset[-1, 1];
                }
            }

            // After both loops the cell points at the first free header cell, which becomes the
            // hash key column.
            cell.Value = "_HKEY_";

            string _end = GetExcelColumnName(cell.Column);
            // Column letters from GetExcelColumnName make the fixed two-row address; with four
            // columns it is $A$1:$D$2.
            string _address = $"$A$1:${_end}$2";

            Range tableRange = wbkSheet.Range[_address];

            // ListObjects
            string _table = g.Key;
            ListObject wbkListObject = wbkSheet.ListObjects.AddEx(XlListObjectSourceType.xlSrcRange, tableRange,
                XlListObjectHasHeaders: XlYesNoGuess.xlYes);
            listObjectName = GetWbkTableName(_table);
            wbkListObject.Name = listObjectName;

            // The hash formula is built from the granularity column names only, so it keys rows by
            // their attribute values.
            hkFormulaR1C1 = Column.GetFormulaR1C1ForHashKey(allList);
            Range hkeyCell = wbkSheet.Range[$"${_end}$2"];
            hkeyCell.FormulaR1C1 = $"={hkFormulaR1C1}";

            // configure value columns
            foreach (string column in measList)
            {
                // Editable columns get the "0.00" number format over their header and template
                // cells, whatever value was written above.
                string _rng1 = $"{column}1:{column}2";
                Range valueColumnRange = wbkSheet.Range[_rng1];
                valueColumnRange.NumberFormat = "0.00";
            }
        }

        /// <summary>
        /// Picks a free sheet name, adds a very hidden sheet and tags it with the model table name,
        /// which GetWbkListObjects and WbkSheetsVisible look for later. Looking up a missing sheet
        /// throws a COMException, so the catch ends the name search.
        /// </summary>
        private void AddWritebackSheet(IGrouping<string, WritebackSettingRow> g, out Worksheet wbkSheet)
        {
            string _table = g.Key;
            string name = $"{_table} wbk";
            try
            {
                int counter = 0;
                // Names are tried in the order "T wbk", "T wbk 0", "T wbk 1", and so on, until a
                // lookup fails.
                while ((wbkSheet = _workbook.Sheets[name]) != null)
                {
                    name = $"{_table} wbk {counter}";
                    counter++;
                }
            }
            catch
            {
                // ignored 
            }

            wbkSheet = _workbook.Sheets.Add();
            wbkSheet.Name = name;
            wbkSheet.Visible = XlSheetVisibility.xlSheetVeryHidden;

            CustomPropertiesManager.SetProperty(wbkSheet, CustomPropertiesManager.SHEET_WBKTABLE, _table);
        }

        /// <summary>
        /// Spaces become underscores, so the table "Sales Data" gives "Sales_Data_wbk"; the result
        /// names both the list object and the cache entry.
        /// </summary>
        private string GetWbkTableName(string tableName)
        {
            string workBookTable = $"{tableName}_wbk";
            workBookTable = workBookTable.Replace(" ", "_");

            return workBookTable;
        }
        /// <summary>
        /// Maps each model table name to the first list object on its tagged writeback sheet;
        /// tagged sheets without a list object are skipped.
        /// </summary>
        private Dictionary<string, ListObject> GetWbkListObjects()
        {
            Dictionary<string, ListObject> result = new Dictionary<string, ListObject>();

            foreach (Worksheet wks in _workbook.Worksheets)
            {
                CustomProperty p = CustomPropertiesManager.GetProperty(wks, CustomPropertiesManager.SHEET_WBKTABLE, false);
                if (p != null)
                {
                    if (wks.ListObjects.Count > 0)
                    {
                        string table = p.Value;
                        Debug.Assert(!result.ContainsKey(table));
                        result.Add(table, wks.ListObjects[1]);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds one MDX member set per granularity column of the table, using the column's source
        /// column as hierarchy and level, in settings order.
        /// </summary>
        private List<string> GetAttributeMembers(string table)
        {
            var attribs = _writebackSettings.Select(x => x.Value).Where(x => Column.ParseTable(x.Column) == table)
                .Where(x => x.WritebackType == ColumnWritebackType.Granularity);
            return attribs.Select(x => $"[{Column.ParseTable(x.SourceColumn)}].[{Column.ParseName(x.SourceColumn)}].[{Column.ParseName(x.SourceColumn)}].members").ToList();
        }

        /// <summary>
        /// Maps each editable column of the table to its position in a writeback row, counting on
        /// from the number of keys. Two keys with editable Amount and Qty give Amount 2 and Qty 3.
        /// </summary>
        private Dictionary<string, int> GetDataFieldPosition(string table)
        {
            var attribs = _writebackSettings.Select(x => x.Value).Where(x => Column.ParseTable(x.Column) == table)
                .Where(x => x.WritebackType == ColumnWritebackType.Editable);

            Dictionary<string, int> result = new Dictionary<string, int>();

            int counter = GetAttributeMembers(table).Count;
            foreach (WritebackSettingRow wbsr in attribs)
            {
                var column = Column.ParseName(wbsr.Column);
                result.Add(column, counter);
                counter++;
            }

            return result;
        }

        /// <summary>
        /// Same numbering as the overload above for a single column; returns -1 when the column is
        /// not editable in that table.
        /// </summary>
        private int GetDataFieldPosition(string table, string dataColumn)
        {
            var attribs = _writebackSettings.Select(x => x.Value).Where(x => Column.ParseTable(x.Column) == table).Where(x => x.WritebackType == ColumnWritebackType.Editable);

            int result = GetAttributeMembers(table).Count;

            foreach (WritebackSettingRow wbsr in attribs)
            {
                var column = Column.ParseName(wbsr.Column);
                if (dataColumn == column)
                    return result;
                result++;
            }

            return -1;
        }


        /// <summary>
        /// get base-1 column name
        /// </summary>
        public static string GetExcelColumnName(int columnNumber)
        {
            // Works in bijective base 26. For 28, modulo is 1, giving "B", and the dividend
            // becomes 1; then modulo is 0, giving "A", so the result is "AB". Zero or negative
            // input gives an empty string.
            int dividend = columnNumber;
            string columnName = String.Empty;
            int modulo;

            while (dividend > 0)
            {
                modulo = (dividend - 1) % 26;
                columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
                dividend = (dividend - modulo) / 26;
            }

            return columnName;
        }

        /// <summary>
        /// Gives a one-row address, so row 3 with columns 1 to 4 is "A3:D3".
        /// </summary>
        public static string GetExcelAddressOf(int row, int colBegin, int colEnd)
        {
            return 
              GetExcelColumnName(colBegin) + row + 
              ":" + 
              GetExcelColumnName(colEnd) + row;
        }

        /// <summary>
        /// Gives a row template with the placeholder &lt;R&gt; in place of the row number;
        /// LinkedTableCache.Update swaps in the real row.
        /// </summary>
        public static string GetExcelAddressOf(int colBegin, int colEnd, out string param)
        {
          param = "<R>";
          return 
            GetExcelColumnName(colBegin) + param + 
            ":" + 
            GetExcelColumnName(colEnd) + param;
        }

        internal Dictionary<string, WritebackSettingExt> WritebackSettingsExt
        {
            get { return _writebackSettingExts; }
        }

        /// <summary>
        /// Runs once per controller. For each editable setting it precomputes the MDX pieces and
        /// the value position, keyed by the measure, and makes one cache per writeback table. All
        /// caches are then loaded. Each setting's model table needs a tagged writeback sheet, or
        /// the dictionary lookup throws.
        /// </summary>
        internal void PrepareWritebackSession()
        {
            if (_preparedWritebackSession)
                return;

            Dictionary<string, ListObject> _wbkTables = GetWbkListObjects();
            var set = _writebackSettings.Where(x => x.Value.WritebackType == ColumnWritebackType.Editable);
            foreach (KeyValuePair<string, WritebackSettingRow> kvp in set)
            {
                string table = Column.ParseTable(kvp.Key);
                string column = kvp.Value.Column;
                string measure = $"[Measures].[{kvp.Value.Measure}]";
                Debug.Assert(measure != null);
                int scale = kvp.Value.Scale;

                // Throws KeyNotFoundException when the table was never committed to a writeback
                // sheet.
                ListObject _wbkListObject = _wbkTables[table];

                List<string> attr = GetAttributeMembers(table);
                // The member sets are crossjoined with " * " for the row axis, and the same sets
                // with .members changed to .key name the key properties read back as columns.
                string attribsAsRows = string.Join(" * ", attr);
                string attribs = string.Join(", ", attr.Select(x => x.Replace(".members", ".key")));

                int pos = GetDataFieldPosition(table, Column.ParseName(column));

                string wbkTable = GetWbkTableName(table);
                // When two settings point to the same measure, only the first one is kept.
                if (!_writebackSettingExts.ContainsKey(measure))
                {
                    WritebackSettingExt wbse = new WritebackSettingExt()
                    {
                        Parent = kvp.Value,
                        Table = table,
                        ComputedColumn = column,
                        Scale = scale,
                        WbkTable = wbkTable,
                        AttributeMembers = attr,
                        CrossMembers = attribsAsRows,
                        SetOfKeys = attribs,
                        DataFieldPosition = pos,
                        wbkListObject = _wbkListObject
                    };

                    _writebackSettingExts.Add(measure, wbse);

                    if (!_cache.ContainsKey(wbkTable))
                    {
                        _cache.Add(wbkTable, new LinkedTableCache(this, wbkTable, _wbkListObject));
                    }
                }
            }

            // Loads every cache from its sheet, including ones added on earlier calls.
            LoadCache();

            _preparedWritebackSession = true;
        }

        /// <summary>
        /// Each output key is a writeback table name, which must already have a cache from
        /// PrepareWritebackSession.
        /// </summary>
        internal void Update(Dictionary<string, WritebackOutput> outputs)
        {
            foreach (KeyValuePair<string, WritebackOutput> kvp in outputs)
            {
                Debug.Assert(_cache.ContainsKey(kvp.Key));
                _cache[kvp.Key].Update(kvp.Value);
            }
        }

        /// <summary>
        /// Refreshes the named model tables so the pivots pick up rows written to the writeback
        /// sheets.
        /// </summary>
        internal void Process(IEnumerable<string> wbkTables)
        {
            foreach (string wbkTable in wbkTables)
            {
                _workbook.Model.ModelTables[wbkTable].Refresh();
            }
        }

        /// <summary>
        /// Turns the current pivot's pending changes into one table-level output per affected
        /// writeback table. Each measure's changes are allocated by Calculate and merged into its
        /// table's output. A single ADO executor on the pivot's connection runs every query.
        /// </summary>
        internal void CalculateWbkTableRows(out Dictionary<string, WritebackOutput> outputs)
        {
            Debug.Assert(Current != null);
            var dataChanges = Current._dataChanges;

            // The change dictionary is keyed by measure, and every key must exist in
            // _writebackSettingExts.
            var affectedTables = dataChanges.Select(x => _writebackSettingExts[x.Key].WbkTable).Distinct();

            outputs = new Dictionary<string, WritebackOutput>();
            foreach (string wbkTable in affectedTables)
            {
                outputs.Add(wbkTable, new WritebackOutput(this, wbkTable, null));
            }

            MDXAdodbExecutor mdxExecutor = new MDXAdodbExecutor(Current.PivotTable.PivotCache().ADOConnection);

            foreach (KeyValuePair<string, DataChanges> kvp in dataChanges)
            {
                string wbkTable = _writebackSettingExts[kvp.Key].WbkTable;
                WritebackOutput wbo = Calculate(wbkTable, kvp.Key, kvp.Value, mdxExecutor);

                outputs[wbkTable].Merge(wbo);
            }
        }
        
        /// <summary>
        /// For each changed cell, queries the leaf rows under the cell's coordinates along with
        /// their current and weight values. It spreads the new value over those rows with the
        /// configured allocation mode and adds each non-NaN result as a row keyed by its attribute
        /// values.
        /// </summary>
        private WritebackOutput Calculate(string wbkTable, string measure, DataChanges dataChanges, MDXAdodbExecutor executor)
        {
            WritebackSettingExt wss = _writebackSettingExts[measure];
            WritebackSettingRow wsr = wss.Parent;

            // The pivot's own FROM clause, with any WHERE turned into a subselect, keeps the query
            // inside the pivot's filter context.
            string origin = ExtractFromClause(dataChanges.PivotMDX);

            List<string> attr = wss.AttributeMembers;

            string attribsAsRows = wss.CrossMembers;
            string attribs = wss.SetOfKeys;
            int numKeys = attr.Count;

            string aQuery = string.Format(MASTER_QUERY, measure, (wsr.WeigthExpression == null) ? "NULL" : wsr.WeigthExpression, 
                attribsAsRows, "@TUPLE", attribs, origin);

            string aQueryAll = string.Format(MASTER_QUERY_ALL, measure, (wsr.WeigthExpression == null) ? "NULL" : wsr.WeigthExpression, 
                attribsAsRows, attribs, origin);

            WritebackOutput outputs = new WritebackOutput(this, null, measure);
            foreach (KeyValuePair<string, double> change in dataChanges.Changes)
            {
                // The measures hierarchy is spelled out as [Measures].[Measures] so that the
                // member parser sees the same hierarchy form as other members; measure members are
                // then dropped.
                string tuple = change.Key.Trim().Replace("[Measures]", "[Measures].[Measures]");

                IEnumerable<string> members = tuple.MDXMembersOf().Where(x => !x.StartsWith("[Measures].["));

                string _query = aQueryAll;
                // Only hierarchies with exactly one member in the tuple become the exists filter;
                // if there are none, the unfiltered query covers all rows.
                IEnumerable<IGrouping<string, string>> singleMemberHierarchies = members.GroupBy(x => x.MDXHierarchyOf()).Where(z => z.Count() == 1);
                if (singleMemberHierarchies.Count() > 0)
                {
                    string clause = $"({string.Join(", ", singleMemberHierarchies.Select(x => x.First()))})";
                    _query = aQuery.Replace("@TUPLE", clause);
                }

                IDataReader dr = null;
                executor.ExecuteReader(_query, out dr);

                List<object[]> keys = new List<object[]>();

                List<double> values = new List<double>();
                // Weights are read only when a weight expression exists, one per kept row, so they
                // stay aligned with the values.
                List<double> weights = (wss.Parent.WeigthExpression == null) ? null : new List<double>();

                using (dr)
                {
                    while (dr.Read())
                    {
                        // The reader is read as the key columns first, then the target measure at
                        // index numKeys, then the weight right after it when a weight
                        // expression is set.
                        object[] key = new object[numKeys];
                        // Rows with any null key are dropped, so they get no value and no weight.
                        bool hasNull = false;

                        for (int i = 0; i < numKeys; i++)
                        {
                            object value = dr.GetValue(i);
                            if (value == null || value == DBNull.Value)
                            {
                                hasNull = true;
                                break;
                            }
                            key[i] = value;
                        }

                        if (hasNull)
                            continue;

                        keys.Add(key);

                        object o = dr.GetValue(numKeys);
                        if (BMath.IsNull(o))
                            values.Add(double.NaN);
                        else
                            values.Add(Convert.ToDouble(o));

                        if (wss.Parent.WeigthExpression != null)
                        {
                            o = dr.GetValue(numKeys + 1);
                            if (BMath.IsNull(o))
                                weights.Add(double.NaN);
                            else
                                weights.Add(Convert.ToDouble(o));
                        }
                    }
                }

                // The allocator is given the current values and the scale; for UNDEF or any other
                // mode the switch changes nothing, and the values stay as read.
                double[] targetValues = values.ToArray();
                switch(wss.Parent.Allocation)
                {
                    case AllocationMode.EQUAL_ALLOCATION:
                        EqualAllocation.Allocate(targetValues, change.Value, wss.Scale);
                        break;
                    case AllocationMode.EQUAL_INCREMENT:
                        EqualIncrement.Allocate(targetValues, change.Value, wss.Scale);
                        break;
                    case AllocationMode.REPLICATE:
                        ReplicateAllocation.Allocate(targetValues, change.Value, wss.Scale);
                        break;
                    case AllocationMode.WEIGHTED_ALLOCATION:
                        WeightedAllocation.Allocate(targetValues, (wss.Parent.WeigthExpression != null) ? weights.ToArray() : null, change.Value, wss.Scale);
                        break;
                    case AllocationMode.WEIGHTED_INCREMENT:
                        WeightedIncrement.Allocate(targetValues, (wss.Parent.WeigthExpression != null) ? weights.ToArray() : null, change.Value, wss.Scale);
                        break;
                }

                // A NaN result means nothing to write for that row. A key written twice, from two
                // changed cells that cover the same leaf row, makes AddRow fail and raises
                // "Overlap".
                for (int i = 0; i < keys.Count; i++)
                {
                    double v = targetValues[i];
                    if (double.IsNaN(v))
                        continue;

                    if (!outputs.AddRow(keys[i], v))
                        throw new ApplicationException("Overlap");
                }
            }

            return outputs;
        }

        /// <summary>
        /// Returns the text after the query's outer FROM, cut after its last ] or ). A trailing
        /// [Model] WHERE clause is rewritten as a subselect, and a query without " FROM " gives an
        /// empty string.
        /// </summary>
        internal string ExtractFromClause(string mdxSelect)
        {
            string clause = string.Empty;

            int i = mdxSelect.IndexOf(_FROM_, StringComparison.InvariantCultureIgnoreCase);

            if (i == -1)
                return clause;

            int tail = _FROM_.Length;
            // The search restarts at the space after the first FROM, so a second " FROM " means
            // the query holds a subselect.
            int next = mdxSelect.IndexOf(_FROM_, i + tail - 1, StringComparison.InvariantCultureIgnoreCase);

            if (next == -1)
            {
                // With one FROM, the clause starts at the space after the keyword, for example "
                // [Model] WHERE ([T].[C].&[1])".
                clause = mdxSelect.Substring(i + tail - 1);
            }
            else
            {
                // With several FROMs the split must happen at the row axis's FROM, and anything
                // other than exactly two parts is rejected.
                string[] split = fromRegex.Split(mdxSelect);
                if (split.Length != 2)
                    throw new InvalidExpressionException("unsupported mdx");
                clause = split[1];
            }

            // Cuts trailing text such as CELL PROPERTIES after the last bracket or parenthesis; if
            // neither is found the clause becomes empty.
            int j = clause.LastIndexOfAny(new char[] { ']', ')' });
            clause = clause.Substring(0, j + 1);

            string[] split2 = whereRegex.Split(clause);
            if (split2.Length == 2)
            {
                string where = split2[1];
                // " [Model] WHERE ([T].[C].&[1])" becomes "( select { ([T].[C].&[1])} on 0 from
                // [Model]  )", which can stand where a cube name is expected.
                clause = $"( select {{{where}}} on 0 from [Model]  )";
            }

            return clause;
        }
    }
}
