using RalbeNoCommon;
using RalbeNoCommon.Model;

namespace RalbeNo.View
{
    /// <summary>
    /// Items of the settings grid's combo boxes: each is valued by its first member and shown by its
    /// display text.
    /// </summary>
    public class RefColumn
    {
        public string Column { get; set; }
        public string DisplayColumn { get; set; }
    }

    public class Allocation
    {
        public AllocationMode Mode { get; set; }
        public string DisplayMode { get; set; }
    }

    public class WritebackType
    {
        public ColumnWritebackType WriteBackType { get; set; }
        public string DisplayType { get; set; }
    }
}
