/*
 * Pairs a Comment with an integer Level; nothing else is stored.
 */
using GALLANIX.Util.Discussion.Model;

namespace GALLANIX.Util.Discussion.DB
{
    class QueueElement
    {
        public Comment Node { get; set; }
        public int Level  { get; set; }
    }
}
