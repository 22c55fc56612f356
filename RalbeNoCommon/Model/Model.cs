/*
 * Holds a named model with its tables and a separate list of command columns. Lookups scan the
 * lists in insertion order and return the first match or null; duplicate IDs or names are
 * accepted, so later duplicates are never found.
 */
using System.Collections.Generic;
using System.Linq;

namespace RalbeNoCommon.Model
{
    public class Model
    {
        public string Name { get; private set; }
        public string Description { get; private set; }
        private List<Table> _tableColl = new List<Table>();
        /// <summary>
        /// Holds Column objects added through AddCommand; it is separate from the tables' columns.
        /// </summary>
        private List<Column> _commands = new List<Column>();

        public Model(string name)
        {            
            Name= name;
        }
        public IEnumerable<Table> Tables
        {
            get { return _tableColl; }
        }

        public IEnumerable<Column> Commands
        {
            get { return _commands; }
        }

        public void AddCommand(Column command)
        {
            System.Diagnostics.Debug.Assert(command != null);
            _commands.Add(command);
        }
        public void AddTable(Table table)
        {
            System.Diagnostics.Debug.Assert(table != null);
            _tableColl.Add(table);
        }

        /// <summary>
        /// Return the table with the specified ID, or null if not exists.
        /// 
        /// </summary>
        /// <param name="ID">table ID</param>
        /// <returns>Table</returns>
        public Table GetTableByID(string ID)
        {
            System.Diagnostics.Debug.Assert(_tableColl != null);
            return _tableColl.FirstOrDefault(x => x.ID == ID);
        }
        public Table GetTableByName(string tableName)
        {
            System.Diagnostics.Debug.Assert(_tableColl != null);
            return _tableColl.FirstOrDefault(x => x.Name == tableName);
        }
        /// <summary>
        /// Searches every table in insertion order for a column with this name, whatever its column
        /// type, so the first table holding that name wins.
        /// </summary>
        public Column GetMeasureByName(string measureName)
        {
            foreach (Table table in this._tableColl)
            {
                Column column = table.GetColumnByName(measureName);
                if (column != null) return column;
            }
            return null;
        }
        public override string ToString()
        {
            return Name;
        }
    }


}
