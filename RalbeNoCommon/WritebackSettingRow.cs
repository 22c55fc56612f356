/*
 * Holds one column's writeback settings: its writeback type, allocation mode, source column,
 * WeigthExpression, measure and scale. Every property can be set freely, and no values are
 * checked.
 */
namespace RalbeNoCommon
{
    public class WritebackSettingRow
    {
        public string Column
        {
            get;
            set;
        }
        public ColumnWritebackType WritebackType
        {
            get;
            set;
        }
        public RalbeNoCommon.Model.AllocationMode Allocation
        {
            get;
            set;
        }
        public string SourceColumn
        {
            get;
            set;
        }
        public string WeigthExpression
        {
            get;
            set;
        }
        public string Measure
        {
            get;
            set;
        }
        public int Scale
        {
            get;
            set;
        }
    }
    public enum ColumnWritebackType
    {
        None,
        /// <summary>
        /// Editable marks columns that are not granularity columns.
        /// </summary>
        Editable,   // Non Granularity columns
        Granularity
    }
}
