/*
 * Declares an empty Connection type with no members.
 */
namespace RalbeNoCommon.Model
{
    public class Connection
    {
    }
}
