/*
 * Describes one column of a Table, with its type, data type, precision and optional expression,
 * all fixed at construction. The full name is built once as 'Table'[Column], and the static
 * helpers parse that same form back into table and column names. Other helpers build Excel
 * list-object and hash-key formula text from column names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalbeNoCommon.Model
{
    public enum ColumnDataType
    {
        INTEGER,
        DOUBLE,
        TEXT,
        SYS,
        UNDEF
    }

    public enum ColumnType
    {
        DEFAULT,
        COMPUTED,
        MEASURE
    }

    public class Column
    {
        // owning table
        private Table _parent;
        // column ID
        private string _Id;

        // column name
        private string _name;
        /// <summary>
        /// Built once in the constructor from the parent table's Name, in the same 'Table'[Column]
        /// form that ParseFullName reads back.
        /// </summary>
        private string _fullName;

        // precision down to one digit (1.2) or more digits(1.23)
        private int _precision = -1;
        // column type
        private ColumnType _colType;
        // Expression to build column (e.g. measure)
        private string _expression;
        // Visible flag
        private bool _isVisible;
        // datatype
        private ColumnDataType _dataType;


        public Column(Table parent, string Id, string name, bool isVisible, ColumnDataType dataType,
            int precision, ColumnType colType = ColumnType.DEFAULT, string expression = null)
        {
            System.Diagnostics.Debug.Assert(parent != null);
            System.Diagnostics.Debug.Assert(!string.IsNullOrEmpty(name));

            _parent = parent;
            _Id = Id;
            _name = name;
            // For parent "Sales" and name "Amount" this gives "'Sales'[Amount]".
            _fullName = string.Format("'{0}'[{1}]", _parent.Name, _name);
            _isVisible = isVisible;
            _dataType = dataType;
            _precision = precision;
            _colType = colType;
            _expression = expression;
        }

        public Table Parent
        {
            get { return _parent; }
        }

        /// <summary>
        /// Record set are refered by the ID
        /// </summary>
        public string ID
        {
            get { return _Id; }
        }


        public string Name
        {
            get { return _name; }            
        }
        public string FullName
        {
            get { return _fullName; }
        }
        public bool IsVisible
        {
            get { return _isVisible; }
        }

        public ColumnDataType DataType
        {
            get { return _dataType; }
        }
        public ColumnType ColumnType
        {
            get { return _colType; }
        }
        public string Expression
        {
            get { return _expression; }
        }
        public int Precision
        {
            get { return _precision; }
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// True only for MEASURE columns whose Expression contains the PowerPivot main header that
        /// Measure.GetPowerPivotExpression writes.
        /// </summary>
        public bool IsPowerPivotMeasure()
        {
            if (ColumnType != ColumnType.MEASURE) return false;
            return Measure.IsPowerPivotMeasure(this.Expression);

        }
        /// <summary>
        /// Splits "'Sales'[Amount]" into table "Sales" and column "Amount", returning false with
        /// both outputs null when the text has no '['.
        /// </summary>
        public static bool ParseFullName(string fullname, out string tableName, out string columnName)
        {
            tableName = null;
            columnName = null;
            int start =  fullname.IndexOf('[');
            if (start < 0) return false;
            // The column name lies between the first '[' and the last ']': for "'Sales'[Amount]"
            // start is 7 and the last ']' is 14, so 6 characters give "Amount".
            columnName = fullname.Substring(start +1, fullname.LastIndexOf(']') - 1 - start);
            // The substring stops one character before '[', dropping the closing quote; Trim then
            // removes the opening quote, so "'Sales" becomes "Sales".
            tableName = fullname.Substring(0, start - 1);
            tableName = tableName.Trim('\'');
            
            return true;
        }
        /// <summary>
        /// Returns null when the full name has no '[', because ParseFullName leaves the output null
        /// in that case.
        /// </summary>
        public static string ParseTable(string fullname)
        {
            string tableName, columnName;
            ParseFullName(fullname, out tableName, out columnName);
            return tableName;

        }
        public static string ParseName(string fullname)
        {
            string tableName, columnName;
            ParseFullName(fullname, out tableName, out columnName);
            return columnName;

        }
        /// <summary>
        /// Prefixes a single quote to the full name, so "'Sales'[Amount]" becomes
        /// "''Sales'[Amount]".
        /// </summary>
        public static string GetListObjectColumn(string fullname)
        {
            return string.Format("'{0}", fullname);
        }
        /// <summary>
        /// Joins the bracketed names with a "." separator: ["Year", "Region"] gives [Year] &amp;
        /// "." &amp; [Region]; an empty list gives an empty string.
        /// </summary>
        public static string GetFormulaR1C1ForHashKey(List<string> simplenames)
        {
            return string.Join(" & \".\" & ", simplenames.Select(x => string.Format("[{0}]", x))); 
        }
    }
}
