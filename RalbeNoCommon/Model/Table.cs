using System.Collections.Generic;
using System.Linq;

namespace RalbeNoCommon.Model
{
    public class Table
    {
        /// <summary>
        /// The owning model; the constructor does not add the table to it, so the caller must call
        /// AddTable.
        /// </summary>
        private Model _parent;
        private bool _isVisible;

        // Table ID - refers to the record set 
        private string _Id;
        
        // table name
        private string _name;

        // Column collection
        private List<Column> _columnColl = new List<Column>();        
        private List<Relationships> _relColl = new List<Relationships>();

        /// <summary>
        /// Construct the DP table object
        /// </summary>
        /// <param name="parent">owning model</param>
        /// <param name="Id">table ID</param>
        /// <param name="name">name of the table</param>
        /// <param name="isVisible">visible flag</param>
        public Table(Model parent, string Id, string name, bool isVisible)
        {
            // Column names are formed from the table name, so the name should be set before any
            // column is created.
            _parent = parent;
            _name = name;
            _Id = Id; 
            _isVisible = isVisible;
        }

        public string ID
        {
            get { return _Id; }
        }
        public string Name
        {
            get { return _name; }
        }
        public Model Parent { 
            get 
            { 
                return _parent;  
            } 
        }
        public IEnumerable<Column> Columns
        {
            get { return _columnColl; }
        }
        public IEnumerable<Relationships> Relations
        {
            get { return _relColl; }
        }

        public bool IsVisible { get { return _isVisible; } }

        /// <summary>
        /// Duplicates are not checked; the lookups return the first match.
        /// </summary>
        public void AddColumn(Column col)
        {
            System.Diagnostics.Debug.Assert(col != null);
            _columnColl.Add(col);
        }
        /// <summary>
        /// The relationship is stored as given; its From and To columns are not checked against
        /// this table.
        /// </summary>
        public void AddRelation(Relationships rel)
        {
            System.Diagnostics.Debug.Assert(rel != null);
            _relColl.Add(rel);
        }

        /// <summary>
        /// Return the column with the specified ID, or null if not exists.
        /// 
        /// </summary>
        /// <param name="ID">column ID</param>
        /// <returns>Column</returns>
        public Column GetColumnByID(string ID)
        {            
            System.Diagnostics.Debug.Assert(_columnColl != null);
            return _columnColl.FirstOrDefault(x => x.ID == ID);
        }
        /// <summary>
        /// Comparison is ordinal and case-sensitive; null when not found.
        /// </summary>
        public Column GetColumnByName(string columnName)
        {
            System.Diagnostics.Debug.Assert(_columnColl != null);
            return _columnColl.FirstOrDefault(x => x.Name == columnName);
        }
        public override string ToString()
        {
            return Name;
        }
    }
}
