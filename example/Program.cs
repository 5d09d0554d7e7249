// Does the web server's part: registers the services that the discussion back end asks for,
// creates DiscussionImpl, stores a discussion with a reply and prints its comment tree.
using System;
using System.Collections.Generic;
using System.Linq;
using CvEntitiesMsg;
using GALLANIX.Util.Discussion;
using GALLANIX.Util.Discussion.Model;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            // Both services are registered before DiscussionImpl is built, because its constructor
            // already reads the connection; an unusable connection string makes that constructor
            // throw.
            CVWebHandlerBase.RegisterService<ICVMongoDBContext>(new CVMongoDBContext());
            CVWebHandlerBase.RegisterService<IWebSessionInfoService>(new WebSessionInfoService
            {
                LoggedInUser = new UserEntity { userId = 1, userName = "jdoe", newName = "John Doe" }
            });

            IDiscussionImpl discussions = new DiscussionImpl();
            Discussion discussion = discussions.CreateDiscussion(new Discussion
            {
                EntityGUID = Guid.NewGuid().ToString(),
                EntityType = 1,
                Comments = new List<Comment>
                {
                    new Comment { Content = "First comment", UserId = 1 },
                    new Comment { Content = "Second comment", UserId = 1 }
                }
            });
            // The comment ids come from the discussion that CreateDiscussion returns, not from the
            // one passed in.
            int firstId = discussion.Comments.First().CommentId;
            discussions.AddComment(discussion.DiscussionId, new Comment { Content = "A reply to the first", ReplyId = firstId, UserId = 1 });

            // Reads the discussion again so that the printed tree holds the reply added after
            // creation.
            discussion = discussions.GetDiscussion(discussion.DiscussionId);
            // NbComments counts only top-level comments, so this prints 2 even though three
            // comments are stored.
            Console.WriteLine("Discussion " + discussion.DiscussionId + " (" + discussion.NbComments + " comments)");
            Print(discussion.Comments, 1);
        }

        /// <summary>
        /// Each level indents two more spaces: top-level comments (depth 0) at two spaces, and the
        /// reply (depth 1) at four. Recursion ends at comments whose Replies are empty.
        /// </summary>
        private static void Print(ICollection<Comment> comments, int indent)
        {
            foreach (Comment comment in comments)
            {
                Console.WriteLine(new string(' ', 2 * indent) + "#" + comment.CommentId + " depth " + comment.Depth + ": " + comment.Content);
                Print(comment.Replies, indent + 1);
            }
        }
    }
}
