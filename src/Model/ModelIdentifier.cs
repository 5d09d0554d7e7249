/*
 * MongoDB document keyed by an ObjectId that stores an integer UniqueId against a ModelName.
 */
#region Includes
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
#endregion

namespace GALLANIX.Util.Discussion.Model
{
    public class ModelIdentifier
    {
        [BsonId]
        public ObjectId _id { get; set; }
        public int UniqueId { get; set; }
        public string ModelName { get; set; }
    }
}
