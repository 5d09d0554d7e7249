/*
 * Records which entity, given by an id string and a type number, a discussion belongs to, keyed by
 * discussion id as the MongoDB _id.
 */
#region Includes
using MongoDB.Bson.Serialization.Attributes;
using ApiMsg;
using CvEntitiesMsg;
using CVWebLibStandard;
using AppMsg;
#endregion

namespace GALLANIX.Util.Discussion.Model
{
    public class DiscussionEntityRelation
    {
        [BsonId]
        public int DiscussionId { get; set; }
        public string EntityId { get; set; }
        public int EntityType { get; set; }
    }
}
