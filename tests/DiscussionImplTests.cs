/*
 * Exercises DiscussionImpl, and DBAccess where stored documents are checked, through the same host
 * service registry the example uses, against the in-memory MongoServer. Host starts one server for
 * the whole run, registers its connection and a logged-in user before each DiscussionImpl is
 * built, and offers helpers to seed comments and to run calls on several threads at once. DBAccess
 * is built the same way, so it reads whichever server is registered at that moment. Because the
 * server and the registry are shared, most tests work on a discussion for a fresh GUID and compare
 * ids relative to the comments they added. Only the first test starts a server of its own, so that
 * it can check the counters from their first values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AppMsg;
using CvEntitiesMsg;
using CVWebLibStandard;
using GALLANIX.Util.Discussion;
using GALLANIX.Util.Discussion.DB;
using GALLANIX.Util.Discussion.Model;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services;
using MongoDB.Driver;
using MongoStandIn;
using Xunit;
using MongoConnectionException = GALLANIX.Util.Discussion.DB.MongoConnectionException;
using SortDirection = AppMsg.SortDirection;

// The tests share the host's service registry and the logged-in user, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiscussionTests
{
    // Does the host's part, as the example does, against a MongoDB stand-in on a free loopback port.
    public static class Host
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free loopback port, which is read back through
        /// Port. The static initializer runs once, so every test that calls Start talks to this one
        /// server, and its data piles up across tests.
        /// </summary>
        private static readonly MongoServer server = new MongoServer(0);

        /// <summary>
        /// Each call replaces the registered connection and user for the whole process, because the
        /// registry is static. The default user id 7 is also the UserId that NewDiscussion and Add
        /// write, so the tests' own user owns those comments and may edit and delete them.
        /// </summary>
        public static DiscussionImpl Start(int userId = 7)
        {
            CVWebHandlerBase.RegisterService<ICVMongoDBContext>(new CVMongoDBContext("mongodb://localhost:" + server.Port));
            CVWebHandlerBase.RegisterService<IWebSessionInfoService>(new WebSessionInfoService
            {
                LoggedInUser = new UserEntity { userId = userId, userName = "user" + userId }
            });
            return new DiscussionImpl();
        }

        /// <summary>
        /// Builds an unsaved discussion of entity type 1 with one comment per content, in the given
        /// order. None of the comments has a ReplyId, so all of them are top-level.
        /// </summary>
        public static Discussion NewDiscussion(string entityGuid, params string[] contents)
        {
            return new Discussion
            {
                EntityGUID = entityGuid,
                EntityType = 1,
                Comments = contents.Select(c => new Comment { Content = c, UserId = 7 }).ToList()
            };
        }

        /// <summary>
        /// A new GUID keeps this discussion apart from whatever earlier tests left on the shared
        /// server.
        /// </summary>
        public static Discussion CreateEmpty(DiscussionImpl impl)
        {
            return impl.CreateDiscussion(NewDiscussion(Guid.NewGuid().ToString()));
        }

        // Comments a few milliseconds apart, so that their stored times order them.
        public static List<Comment> Add(DiscussionImpl impl, int discussionId, int count, int? replyId = null)
        {
            var added = new List<Comment>();
            for (int i = 0; i < count; i++)
            {
                Thread.Sleep(3);
                // A null replyId makes every comment top-level; otherwise all of them reply to
                // that comment. The returned comments carry their assigned ids and come back in
                // the order they were added.
                added.Add(impl.AddComment(discussionId, new Comment { Content = "comment " + i, ReplyId = replyId, UserId = 7 }));
            }
            return added;
        }

        // Runs work(call number) on several threads at once, each round started together.
        public static void Concurrently(int threadCount, int rounds, Action<int> work)
        {
            // Before each round, every thread waits until all threadCount threads reach the
            // barrier, so the calls of a round overlap. The call numbers t * rounds + i cover 0 to
            // threadCount * rounds - 1 exactly once; for example, 8 threads by 4 rounds give
            // 0..31.
            var barrier = new Barrier(threadCount);
            List<Thread> threads = Enumerable.Range(0, threadCount).Select(t => new Thread(() =>
            {
                for (int i = 0; i < rounds; i++)
                {
                    barrier.SignalAndWait();
                    work(t * rounds + i);
                }
            })).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
        }

        public static int[] Ids(IEnumerable<Comment> comments)
        {
            return comments.Select(c => c.CommentId).ToArray();
        }

        public static int[] Ids(params Comment[] comments)
        {
            return Ids((IEnumerable<Comment>)comments);
        }
    }

    public class CreateAndDeleteTests
    {
        [Fact]
        public void CreateDiscussion_NewEntity_TakesIdsFromTheCountersAndStoresRelationAndComments()
        {
            // A server of its own holds no earlier data, so the counters start here: discussions 1
            // and 2, and comments 1 to 3 across both. Start runs first for its user registration,
            // and its shared connection is then replaced before DiscussionImpl is built.
            using (var ownServer = new MongoServer(0))
            {
                Host.Start();
                CVWebHandlerBase.RegisterService<ICVMongoDBContext>(new CVMongoDBContext("mongodb://localhost:" + ownServer.Port));
                var impl = new DiscussionImpl();

                Discussion first = impl.CreateDiscussion(Host.NewDiscussion("entity-a", "a", "b"));
                Discussion second = impl.CreateDiscussion(Host.NewDiscussion("entity-b", "c"));

                Assert.Equal(new[] { 1, 2 }, new[] { first.DiscussionId, second.DiscussionId });
                Assert.Equal(new[] { 1, 2, 3 }, Host.Ids(first.Comments.Concat(second.Comments)));
                Assert.Equal(1, first.Status);
                Assert.Equal(2, first.NbComments);
                // The test does not check the order in which comments are read back, so the ids
                // are sorted first.
                Assert.Equal(new[] { 1, 2 }, Host.Ids(impl.GetDiscussionByEntity(1, "entity-a").Comments).OrderBy(i => i));
                // This DBAccess reads the connection registered at this point, which is the own
                // server, so the total is 2 + 1 = 3 comments.
                Assert.Equal(3, new DBAccess().Comments.CountDocuments(FilterDefinition<Comment>.Empty));
            }
        }

        [Fact]
        public void CreateDiscussion_EntityWithLiveDiscussion_AppendsAndReturnsItsComments()
        {
            DiscussionImpl impl = Host.Start();
            string entity = Guid.NewGuid().ToString();
            Discussion created = impl.CreateDiscussion(Host.NewDiscussion(entity, "a"));

            // The entity already has a live discussion, so this call keeps that discussion's id
            // and adds b and c to it: 1 + 2 = 3 comments.
            Discussion again = impl.CreateDiscussion(Host.NewDiscussion(entity, "b", "c"));

            Assert.Equal(created.DiscussionId, again.DiscussionId);
            Assert.Equal(3, again.NbComments);
            Assert.Equal(new[] { "a", "b", "c" }, again.Comments.Select(c => c.Content).OrderBy(c => c));
        }

        [Fact]
        public void DeleteDiscussion_HidesItFromReadsAndTheEntityStartsANewOne()
        {
            DiscussionImpl impl = Host.Start();
            string entity = Guid.NewGuid().ToString();
            Discussion created = impl.CreateDiscussion(Host.NewDiscussion(entity, "a"));
            int commentId = created.Comments.Single().CommentId;

            Assert.True(impl.DeleteDiscussion(created.DiscussionId));

            // After the delete, every read by id, by entity or of a comment answers null. A new
            // create for the same entity then makes a discussion with a new id that holds only the
            // new comment.
            Assert.Null(impl.GetDiscussion(created.DiscussionId));
            Assert.Null(impl.GetDiscussionByEntity(1, entity));
            Assert.Null(impl.GetComment(created.DiscussionId, commentId));
            Discussion renewed = impl.CreateDiscussion(Host.NewDiscussion(entity, "b"));
            Assert.NotEqual(created.DiscussionId, renewed.DiscussionId);
            Assert.Equal("b", impl.GetDiscussion(entity, 1).Comments.Single().Content);
        }

        [Fact]
        public void NewDiscussionImpl_EmptyConnectionString_RaisesMongoConnectionException()
        {
            Host.Start();
            CVWebHandlerBase.RegisterService<ICVMongoDBContext>(new CVMongoDBContext(""));

            // MongoConnectionException here is the discussion back end's type, which the alias at
            // the top puts ahead of the driver's type of the same name. The empty string makes the
            // constructor itself throw.
            Assert.Throws<MongoConnectionException>(() => new DiscussionImpl());
        }
    }

    public class ReadTests
    {
        [Fact]
        public void GetDiscussion_BuildsTheTreeToDepthWithCappedRepliesPastTheCursor()
        {
            DiscussionImpl impl = Host.Start();
            int id = Host.CreateEmpty(impl).DiscussionId;
            List<Comment> top = Host.Add(impl, id, 2);
            // The tree is built as follows: top[0] has replies[0..2], and replies[0] has the
            // nested comment.
            List<Comment> replies = Host.Add(impl, id, 3, top[0].CommentId);
            Comment nested = Host.Add(impl, id, 1, replies[0].CommentId)[0];

            // This read lists top-level comments newest first. full[1] is top[0], whose replies
            // are also newest first, so the oldest reply, replies[0], comes last and holds nested.
            List<Comment> full = impl.GetDiscussion(id).Comments.ToList();
            // This read returns oldest first, stops at two replies per comment and goes one level
            // deep, so those replies carry none of their own.
            List<Comment> capped = impl.GetDiscussion(id, 1, int.MaxValue, 0, 2, SortDirection.Ascending).Comments.ToList();
            // Starting after the cursor top[1] and taking one comment leaves only top[0].
            List<Comment> paged = impl.GetDiscussion(id, 1, 1, top[1].CommentId).Comments.ToList();

            Assert.Equal(Host.Ids(top[1], top[0]), Host.Ids(full));
            Assert.Equal(Host.Ids(replies[2], replies[1], replies[0]), Host.Ids(full[1].Replies));
            Assert.Equal(nested.CommentId, full[1].Replies.Last().Replies.Single().CommentId);
            Assert.Equal(Host.Ids(top), Host.Ids(capped));
            Assert.Equal(Host.Ids(replies[0], replies[1]), Host.Ids(capped[0].Replies));
            Assert.Empty(capped[0].Replies.First().Replies);
            Assert.Equal(Host.Ids(top[0]), Host.Ids(paged));
        }

        [Fact]
        public void GetDiscussionByEntity_ThroughTheInterfaceDefaults_ReturnsEveryTopLevelCommentNewestFirst()
        {
            DiscussionImpl impl = Host.Start();
            Discussion created = Host.CreateEmpty(impl);
            List<Comment> top = Host.Add(impl, created.DiscussionId, 2);
            IDiscussionImpl api = impl;

            // With the interface's default arguments, every entry point returns all top-level
            // comments newest first, top[1] then top[0]. An unknown entity answers null.
            Assert.Equal(Host.Ids(top[1], top[0]), Host.Ids(api.GetDiscussionByEntity(1, created.EntityGUID).Comments));
            Assert.Equal(Host.Ids(top[1], top[0]), Host.Ids(api.GetDiscussion(created.DiscussionId).Comments));
            Assert.Equal(Host.Ids(top[1], top[0]), Host.Ids(api.GetDiscussion(created.EntityGUID, 1).Comments));
            Assert.Equal(Host.Ids(top[1], top[0]), Host.Ids(new DBAccess().GetDiscussionByEntity(1, created.EntityGUID).Comments));
            Assert.Null(api.GetDiscussion("unknown", 1));
        }

        [Fact]
        public void GetComment_ReturnsTheCommentAndNullWhenUnknown()
        {
            DiscussionImpl impl = Host.Start();
            int id = Host.CreateEmpty(impl).DiscussionId;
            Comment top = Host.Add(impl, id, 1)[0];

            Comment read = impl.GetComment(id, top.CommentId);

            Assert.Equal(top.Content, read.Content);
            // A wrong comment id and a wrong discussion id both give null rather than an
            // exception.
            Assert.Null(impl.GetComment(id, -1));
            Assert.Null(impl.GetComment(-1, top.CommentId));
        }

        [Fact]
        public void GetComments_PagesTopLevelCommentsByIdCursorWithTheirReplies()
        {
            DiscussionImpl impl = Host.Start();
            Discussion created = Host.CreateEmpty(impl);
            int id = created.DiscussionId;
            List<Comment> top = Host.Add(impl, id, 3);
            Comment reply = Host.Add(impl, id, 1, top[0].CommentId)[0];

            // With true, paging goes toward older comments. From int.MaxValue the two newest come
            // back, top[2] then top[1]. From the cursor top[1] only top[0] is left, with its reply
            // attached.
            Assert.Equal(Host.Ids(top[2], top[1]), Host.Ids(impl.GetComments(id, true, int.MaxValue, 2)));
            List<Comment> next = impl.GetComments(id, true, top[1].CommentId, 2);
            Assert.Equal(Host.Ids(top[0]), Host.Ids(next));
            Assert.Equal(Host.Ids(reply), Host.Ids(next[0].Replies));
            // With false, paging goes toward newer comments, oldest first. From top[0] with room
            // for 5, only top[1] and top[2] remain, because in each case the cursor comment itself
            // is left out.
            Assert.Equal(Host.Ids(top[1], top[2]), Host.Ids(impl.GetComments(id, false, top[0].CommentId, 5)));
            // By entity, with false and a cursor of 0, all three comments come back oldest first.
            // An unknown discussion gives an empty list, not null.
            Assert.Equal(Host.Ids(top), Host.Ids(impl.GetComments(created.EntityGUID, 1, false, 0)));
            Assert.Empty(impl.GetComments(-1, true, int.MaxValue));
            Assert.Empty(impl.GetComments("unknown", 1, true, int.MaxValue));
        }

        [Fact]
        public void GetComments_PagesTopLevelCommentsByTime()
        {
            DiscussionImpl impl = Host.Start();
            Discussion created = Host.CreateEmpty(impl);
            int id = created.DiscussionId;
            List<Comment> top = Host.Add(impl, id, 3);
            DateTime middle = impl.GetComment(id, top[1].CommentId).Created.Value;

            // The middle comment's stored time serves as the cursor. With true it returns the
            // older top[0], and with false the newer top[2]; neither result includes the middle
            // comment. A cursor a minute ahead with two taken gives the two newest.
            Assert.Equal(Host.Ids(top[0]), Host.Ids(impl.GetComments(id, true, middle)));
            Assert.Equal(Host.Ids(top[2]), Host.Ids(impl.GetComments(id, false, middle)));
            Assert.Equal(Host.Ids(top[2], top[1]), Host.Ids(impl.GetComments(created.EntityGUID, 1, true, DateTime.UtcNow.AddMinutes(1), 2)));
            Assert.Empty(impl.GetComments(-1, true, DateTime.UtcNow));
        }

        [Fact]
        public void GetReplies_PagesTheRepliesToAComment()
        {
            DiscussionImpl impl = Host.Start();
            int id = Host.CreateEmpty(impl).DiscussionId;
            Comment top = Host.Add(impl, id, 1)[0];
            List<Comment> replies = Host.Add(impl, id, 3, top.CommentId);
            IDiscussionImpl api = impl;

            // Replies come newest first from int.MaxValue. From the cursor replies[2], with these
            // arguments, only replies[1] comes back. The interface defaults from replies[0] give
            // the two newer replies, oldest first.
            Assert.Equal(Host.Ids(replies[2], replies[1], replies[0]), Host.Ids(impl.GetReplies(id, top.CommentId, int.MaxValue)));
            Assert.Equal(Host.Ids(replies[1]), Host.Ids(impl.GetReplies(id, top.CommentId, replies[2].CommentId, 10, 1)));
            Assert.Equal(Host.Ids(replies[1], replies[2]), Host.Ids(api.GetReplies(id, top.CommentId, replies[0].CommentId)));
            // A comment without replies and an unknown discussion both give null here, unlike
            // GetComments, which gives an empty list.
            Assert.Null(impl.GetReplies(id, replies[0].CommentId, int.MaxValue));
            Assert.Null(impl.GetReplies(-1, top.CommentId, int.MaxValue));
        }

        [Fact]
        public void GetCommentTree_ReturnsTheCommentWithItsRepliesToDepth()
        {
            DiscussionImpl impl = Host.Start();
            int id = Host.CreateEmpty(impl).DiscussionId;
            Comment top = Host.Add(impl, id, 1)[0];
            Comment reply = Host.Add(impl, id, 1, top.CommentId)[0];
            Comment nested = Host.Add(impl, id, 1, reply.CommentId)[0];

            // The result is a list that holds just the requested comment. Without a depth, it
            // reaches the nested reply; with depth 1, the reply comes without its own replies. An
            // unknown comment gives an empty list.
            Comment tree = impl.GetCommentTree(id, top.CommentId).Single();
            Comment shallow = impl.GetCommentTree(id, top.CommentId, 1).Single();

            Assert.Equal(Host.Ids(nested), Host.Ids(tree.Replies.Single().Replies));
            Assert.Empty(shallow.Replies.Single().Replies);
            Assert.Empty(impl.GetCommentTree(id, -1));
        }
    }

    public class WriteTests
    {
        [Fact]
        public void AddComment_CountsTopLevelCommentsAndGivesRepliesTheirParentsDepth()
        {
            DiscussionImpl impl = Host.Start();
            Discussion created = Host.CreateEmpty(impl);
            int id = created.DiscussionId;

            // Adds the comment by entity GUID and type rather than by discussion id. Depth is the
            // parent's depth plus one, giving 0, 1 and 2.
            Comment top = impl.AddComment(created.EntityGUID, 1, new Comment { Content = "top" });
            Comment reply = impl.AddComment(id, new Comment { ReplyId = top.CommentId });
            Comment nested = impl.AddComment(id, new Comment { ReplyId = reply.CommentId });

            Assert.Equal(new[] { 0, 1, 2 }, new[] { top.Depth, reply.Depth, nested.Depth });
            // NbComments counts only top-level comments, and NbReplies counts only direct replies:
            // top shows 1 even though two comments lie under it.
            Assert.Equal(1, impl.GetDiscussion(id).NbComments);
            Assert.Equal(1, impl.GetComment(id, top.CommentId).NbReplies);
            Assert.Equal(1, impl.GetComment(id, reply.CommentId).NbReplies);
            Assert.NotNull(impl.GetComment(id, nested.CommentId).Created);
            // An unknown discussion makes AddComment return null.
            Assert.Null(impl.AddComment(-1, new Comment()));

            var added = new ConcurrentBag<Comment>();
            // 8 threads by 4 rounds make 32 calls, n = 0..31. The 16 even calls add top-level
            // comments, and the 16 odd calls reply to top. 32 distinct ids show that no id was
            // handed out twice, and 1 + 16 = 17 on both counts shows that no increment was lost.
            Host.Concurrently(8, 4, n => added.Add(impl.AddComment(id, new Comment { ReplyId = n % 2 == 0 ? null : top.CommentId })));
            Assert.Equal(32, Host.Ids(added).Distinct().Count());
            Assert.Equal(17, impl.GetDiscussion(id).NbComments);
            Assert.Equal(17, impl.GetComment(id, top.CommentId).NbReplies);
            Assert.All(added, c => Assert.NotNull(impl.GetComment(id, c.CommentId)));
        }

        [Fact]
        public void EditComment_ChangesOnesOwnCommentAndRefusesAnotherUsers()
        {
            DiscussionImpl impl = Host.Start();
            int id = Host.CreateEmpty(impl).DiscussionId;
            Comment comment = Host.Add(impl, id, 1)[0];

            impl.EditComment(id, comment.CommentId, "edited");

            Assert.Equal("edited", impl.GetComment(id, comment.CommentId).Content);
            Assert.Equal("edited", new DBAccess().Comments.Find(c => c.CommentId == comment.CommentId).Single().Content);
            DiscussionImpl other = Host.Start(8);
            // User 8 does not own the comment, so the edit throws, and the stored content stays as
            // user 7 left it.
            Assert.Throws<UnauthorizedAccessException>(() => other.EditComment(id, comment.CommentId, "not mine"));
            Assert.Equal("edited", impl.GetComment(id, comment.CommentId).Content);

            var added = new ConcurrentBag<Comment>();
            // Runs 4 by 5 = 20 calls at once on the same discussion, with even calls editing and
            // odd calls adding. Every added comment must still be readable afterwards.
            Host.Concurrently(4, 5, n =>
            {
                if (n % 2 == 0)
                {
                    impl.EditComment(id, comment.CommentId, "edited " + n);
                }
                else
                {
                    added.Add(impl.AddComment(id, new Comment { UserId = 7 }));
                }
            });
            Assert.All(added, c => Assert.NotNull(impl.GetComment(id, c.CommentId)));
        }

        [Fact]
        public void DeleteComment_RemovesItAndUpdatesTheCountOfItsParentOrDiscussion()
        {
            DiscussionImpl impl = Host.Start();
            int id = Host.CreateEmpty(impl).DiscussionId;
            List<Comment> top = Host.Add(impl, id, 2);
            Comment reply = Host.Add(impl, id, 1, top[0].CommentId)[0];

            // Deleting the reply lowers top[0]'s NbReplies to 0 and leaves the discussion's count
            // of 2 unchanged. Deleting top[1] then lowers the count to 1 and removes its document
            // from the store.
            Assert.True(impl.DeleteComment(id, reply.CommentId));
            Assert.Equal(2, impl.GetDiscussion(id).NbComments);
            Assert.Equal(0, impl.GetComment(id, top[0].CommentId).NbReplies);

            Assert.True(impl.DeleteComment(id, top[1].CommentId));
            Assert.Equal(1, impl.GetDiscussion(id).NbComments);
            Assert.Null(impl.GetComment(id, top[1].CommentId));
            Assert.Equal(0, new DBAccess().Comments.CountDocuments(c => c.CommentId == top[1].CommentId));
            // A second delete of the same comment returns false, and so does a delete in an
            // unknown discussion. A delete by another user throws and leaves the comment in place.
            Assert.False(impl.DeleteComment(id, top[1].CommentId));
            Assert.False(impl.DeleteComment(-1, top[0].CommentId));
            Assert.Throws<UnauthorizedAccessException>(() => Host.Start(8).DeleteComment(id, top[0].CommentId));
            Assert.NotNull(impl.GetComment(id, top[0].CommentId));

            // 20 more top-level comments raise the count to 21. The concurrent calls n = 0..19
            // delete each of them once, so the count falls back to 1.
            List<Comment> more = Host.Add(impl, id, 20);
            Host.Concurrently(4, 5, n => impl.DeleteComment(id, more[n].CommentId));
            Assert.All(more, c => Assert.Null(impl.GetComment(id, c.CommentId)));
            Assert.Equal(1, impl.GetDiscussion(id).NbComments);
        }
    }

    public class ConversionTests
    {
        [Fact]
        public void ApiMessages_ConvertToTheModelAndBack_WithTheLoggedInUserAsMissingOwner()
        {
            DiscussionImpl impl = Host.Start();
            var loggedIn = new UserInfo { userEntity = new UserEntity { userId = 7, userName = "user7" }, fullName = "User Seven" };
            // The first comment has no owner and so takes the logged-in user. The second keeps bob
            // as its owner. The third names parent 5 only through parentComment.
            var message = new ApiMsg.Discussion
            {
                entityGUID = Guid.NewGuid().ToString(),
                entityType = 1,
                created = 1700000000,
                modified = 1700000000,
                status = (DiscussionStatus)1,
                comments = new List<ApiMsg.Comment>
                {
                    new ApiMsg.Comment { content = "mine", created = 1700000000, modified = 1700000060 },
                    new ApiMsg.Comment { content = "bob's", owner = new UserEntity { userId = 9, userName = "bob", newName = "Bob" } },
                    new ApiMsg.Comment { content = "reply", parentComment = new ApiMsg.Comment { commentId = 5 } }
                }
            };

            var discussion = new Discussion(message, loggedIn);
            List<Comment> comments = discussion.Comments.ToList();
            ApiMsg.Comment mine = comments[0].ToCommentMsg();

            // The discussion owner and the ownerless comment both take user 7, and the comment's
            // name comes from the UserInfo's fullName while its login comes from userName.
            Assert.Equal(7, discussion.Owner.id);
            Assert.Equal(new int?[] { 7, 9 }, new[] { comments[0].UserId, comments[1].UserId });
            Assert.Equal(new[] { "User Seven", "user7", "Bob" }, new[] { comments[0].User.name, comments[0].User.login, comments[1].User.name });
            // 1700000000 seconds after the Unix epoch is the UTC time asserted here. ToCommentMsg
            // turns both stored times back into the same seconds.
            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), comments[0].Created);
            Assert.Equal(new UInt64[] { 1700000000, 1700000060 }, new[] { mine.created, mine.modified });
            Assert.Equal(5, comments[2].ReplyId);
            Assert.Equal(5, comments[2].ToCommentMsg().parentComment.commentId);

            // Stores the converted discussion, reads it back and converts it to the message type.
            // The stored owner's newName comes from the logged-in user's fullName, and bob's
            // comment keeps its own owner.
            ApiMsg.Discussion stored = impl.GetDiscussion(impl.CreateDiscussion(discussion).DiscussionId).ToDiscussionMsg();

            Assert.Equal(message.entityGUID, stored.entityGUID);
            Assert.Equal((DiscussionStatus)1, stored.status);
            Assert.Equal(3, stored.nbComments);
            Assert.Equal("User Seven", stored.owner.newName);
            Assert.Equal(new[] { "bob's", "mine" }, stored.comments.Select(c => c.content).OrderBy(c => c));
            Assert.Equal("bob", stored.comments.Single(c => c.content == "bob's").owner.userName);
        }
    }
}
