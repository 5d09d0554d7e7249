// Stand-in for the maker's CvEntitiesMsg message library, which cannot be had here:
// only the fields that the discussion back end uses.
namespace CvEntitiesMsg
{
    public class UserEntity
    {
        public int userId;
        public string userName;
        public string newName;
    }
}
