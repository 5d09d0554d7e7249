// Stand-in for the maker's AppMsg message library, which cannot be had here:
// only the members that the discussion back end uses.
namespace AppMsg
{
    public enum SortDirection
    {
        Asc,
        Desc,
        Ascending = Asc,
        SORT_DIR_DESC = Desc
    }

    // A discussion's Status: 1 live, 0 deleted.
    public enum DiscussionStatus
    {
    }
}
