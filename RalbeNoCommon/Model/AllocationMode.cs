/*
 * Lists the allocation modes a writeback setting row can carry.
 */
namespace RalbeNoCommon.Model
{
    public enum AllocationMode
    {
        EQUAL_ALLOCATION,
        EQUAL_INCREMENT,
        WEIGHTED_ALLOCATION,
        WEIGHTED_INCREMENT,
        REPLICATE,
        UNDEF
    }
}
