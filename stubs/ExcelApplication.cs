// Stand-in for Excel (Microsoft.Office.Interop.Excel): the application, its workbooks and sheets, in memory.
// Only the members that the add-in and the example host call. Excel's events are raised by the host,
// through the methods below that do what the user does, and not while EnableEvents is off.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookDeactivateEventHandler(Workbook Wb);
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetPivotTableUpdateEventHandler(object Sh, PivotTable Target);
    public delegate void AppEvents_WorkbookModelChangeEventHandler(Workbook Wb, ModelChanges Changes);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);

    public enum XlSheetVisibility { xlSheetVisible = -1, xlSheetHidden = 0, xlSheetVeryHidden = 2 }
    public enum XlCmdType { xlCmdExcel = 7 }
    public enum XlListObjectSourceType { xlSrcRange = 1 }
    public enum XlYesNoGuess { xlGuess = 0, xlYes = 1, xlNo = 2 }

    public class ModelChanges
    {
    }

    public class Application
    {
        private Range _activeCell;

        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_WorkbookDeactivateEventHandler WorkbookDeactivate;
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_SheetChangeEventHandler SheetChange;
        public event AppEvents_SheetPivotTableUpdateEventHandler SheetPivotTableUpdate;
        public event AppEvents_WorkbookModelChangeEventHandler WorkbookModelChange;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;

        public bool EnableEvents { get; set; } = true;
        /// <summary>
        /// Only stored, because nothing is drawn, unlike Excel, which stops redrawing the screen
        /// while this is false.
        /// </summary>
        public bool ScreenUpdating { get; set; } = true;

        public Range ActiveCell
        {
            get
            {
                if (_activeCell == null)
                    throw new COMException("No cell is selected.");
                return _activeCell;
            }
        }

        // What the host does for the user.
        public Workbook Open(Workbook wb)
        {
            if (!Workbook.Opened.Contains(wb)) Workbook.Opened.Add(wb);
            if (EnableEvents) WorkbookOpen?.Invoke(wb);
            return wb;
        }

        public void Activate(Workbook wb)
        {
            if (EnableEvents) WorkbookActivate?.Invoke(wb);
        }

        public void Deactivate(Workbook wb)
        {
            if (EnableEvents) WorkbookDeactivate?.Invoke(wb);
        }

        public void Select(Range target)
        {
            _activeCell = target.Cells[1, 1];
            if (EnableEvents) SheetSelectionChange?.Invoke(target.Worksheet, target);
        }

        /// <summary>Types a value into the cells, as the user does; a pivot refuses it unless it allows editing.</summary>
        public void Type(Range target, object value)
        {
            target.Value2 = value;
            if (EnableEvents) SheetChange?.Invoke(target.Worksheet, target);
        }

        public void ChangeModel(Workbook wb)
        {
            if (EnableEvents) WorkbookModelChange?.Invoke(wb, new ModelChanges());
        }

        public bool Close(Workbook wb)
        {
            bool cancel = false;
            if (EnableEvents) WorkbookBeforeClose?.Invoke(wb, ref cancel);
            if (!cancel)
            {
                Workbook.Opened.Remove(wb);
                if (_activeCell != null && _activeCell.Worksheet.Parent == wb) _activeCell = null;
            }
            return !cancel;
        }

        internal void OnPivotTableUpdate(PivotTable pivotTable)
        {
            if (EnableEvents) SheetPivotTableUpdate?.Invoke(pivotTable.Parent, pivotTable);
        }
    }

    public class Workbook
    {
        /// <summary>The workbooks open in this process, which the data-model engine finds by FullName.</summary>
        internal static readonly List<Workbook> Opened = new List<Workbook>();

        public Workbook(Application application, string fullName)
        {
            Parent = application;
            FullName = fullName;
            Name = System.IO.Path.GetFileName(fullName);
            Sheets = new Sheets(this);
            Connections = new Connections(this);
            Model = new Model(this);
            Opened.Add(this);
        }

        public object Parent { get; private set; }
        public string Name { get; private set; }
        public string FullName { get; private set; }
        public Sheets Sheets { get; private set; }
        public Sheets Worksheets { get { return Sheets; } }
        public Connections Connections { get; private set; }
        public Model Model { get; private set; }

        internal Application Application { get { return (Application)Parent; } }
    }

    /// <summary>Items by 1-based index or by name; a missing one throws, as Excel does.</summary>
    public class ExcelCollection<T> : IEnumerable<T> where T : class
    {
        internal readonly List<T> Items = new List<T>();
        private readonly Func<T, string> _name;

        internal ExcelCollection(Func<T, string> name)
        {
            _name = name;
        }

        public int Count { get { return Items.Count; } }

        public T this[object index]
        {
            get
            {
                T item = index is string name
                    ? Items.FirstOrDefault(x => string.Equals(_name(x), name, StringComparison.OrdinalIgnoreCase))
                    : Items.ElementAtOrDefault(Convert.ToInt32(index) - 1);
                if (item == null)
                    throw new COMException("Invalid index: " + index);
                return item;
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.ToList().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Sheets : ExcelCollection<Worksheet>
    {
        private readonly Workbook _parent;

        internal Sheets(Workbook parent) : base(x => x.Name)
        {
            _parent = parent;
        }

        /// <summary>
        /// The new sheet always goes last here, while Excel puts it before the active sheet. Its
        /// name is the first free Sheet&lt;n&gt;, counting up from Count + 1, so with Sheet1 and
        /// Sheet2 present it is Sheet3.
        /// </summary>
        public Worksheet Add()
        {
            int n = Items.Count + 1;
            while (Items.Any(x => x.Name == "Sheet" + n)) n++;
            Worksheet ws = new Worksheet(_parent, "Sheet" + n);
            Items.Add(ws);
            return ws;
        }
    }

    public class CustomProperty
    {
        private readonly List<CustomProperty> _owner;

        internal CustomProperty(List<CustomProperty> owner, string name, string value)
        {
            _owner = owner;
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; set; }

        public void Delete()
        {
            _owner.Remove(this);
        }
    }

    public class CustomProperties : ExcelCollection<CustomProperty>
    {
        internal CustomProperties() : base(x => x.Name)
        {
        }

        public CustomProperty Add(string Name, string Value)
        {
            CustomProperty p = new CustomProperty(Items, Name, Value);
            Items.Add(p);
            return p;
        }
    }
}
