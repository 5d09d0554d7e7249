/*
 * Stores threaded discussions in a MongoDB database and reads them back as reply trees. Each
 * discussion document embeds a flat list of its comments, which are linked to their parents
 * through ReplyId, and every comment is also written to a separate Comments collection. A relation
 * collection maps an entity type and GUID to a discussion id, and the ModelIds collection holds
 * the counters that issue discussion and comment ids. Reads load only discussions with Status 1,
 * page the top-level comments by CommentId or Created, and then attach replies in memory with a
 * breadth-first walk. Writes change the stored documents with targeted push, pull, set and
 * increment updates, and deleting a discussion only sets its Status to 0.
 */
using AppMsg;
using GALLANIX.Util.Discussion.Model;
using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System.Collections.Generic;
using System.Linq;
using SortDirection = AppMsg.SortDirection;

namespace GALLANIX.Util.Discussion.DB
{
	/// <summary>
	/// Each instance opens its own MongoClient while it is being constructed, so every member below
	/// can rely on the database handle being set.
	/// </summary>
	public class DBAccess : CVWebHandlerBase
	{
		private MongoClient client;
		/// <summary>
		/// Every collection property reads through this handle to the database named by DISCUSSION.
		/// </summary>
		private IMongoDatabase database;

		/// <summary>
		/// Serves two purposes: it names the database, and it is the counter key in ModelIds from
		/// which discussion ids are drawn.
		/// </summary>
		private const string DISCUSSION = "Discussion";
		/// <summary>
		/// The counter key for comment ids. There is one counter for all discussions, so CommentId
		/// values do not repeat across discussions, and the Comments collection is filtered by
		/// CommentId alone.
		/// </summary>
		private const string COMMENT = "Comment";

		/// <summary>
		/// Construction throws MongoConnectionException when the connection string is empty or
		/// whitespace, or when the client or database handle cannot be created.
		/// </summary>
		public DBAccess()
		{
			SetupConnection();
		}

		private void SetupConnection()
		{
			string connection = GetService<ICVMongoDBContext>().GetMongoDBConnectionString();

			if (!string.IsNullOrWhiteSpace(connection))
			{
				// Use a connection string
				try
				{
					// setup the connection to the database
					client = new MongoClient(connection);
					database = client.GetDatabase(DISCUSSION);
				}
				catch (System.Exception ex)
				{
					// Any failure is rethrown as MongoConnectionException, with the original
					// exception kept as its inner exception.
					throw new MongoConnectionException(ex.Message, ex);
				}
			}
			else
			{
				// Missing values in connections string
				throw new MongoConnectionException("Connection string for mongodb is empty");
			}
		}

		/// <summary>
		/// A collection handle is fetched again on every read of these properties; they all depend
		/// on SetupConnection having set database.
		/// </summary>
		public IMongoCollection<Comment> Comments
		{
			get
			{
				return database.GetCollection<Comment>("Comments");
			}
		}

		public IMongoCollection<Model.Discussion> Discussions
		{
			get
			{
				return database.GetCollection<Model.Discussion>("Discussions");
			}
		}

		public IMongoCollection<DiscussionEntityRelation> DiscussionEntityRelations
		{
			get
			{
				return database.GetCollection<DiscussionEntityRelation>("DiscussionEntityRelation");
			}
		}

		public IMongoCollection<ModelIdentifier> ModelIds
		{
			get
			{
				return database.GetCollection<ModelIdentifier>("ModelIds");
			}
		}

		/// <summary>
		/// Resolves the entity to a discussion id through the relation collection, then builds the
		/// same paged tree as GetDiscussion. It returns null when no relation exists or when the
		/// related discussion is missing or has a Status other than 1.
		/// </summary>
		public Model.Discussion GetDiscussionByEntity(int entityType, string entityGUID, int depth = 1,
			int pageSize = 10, int startCommentId = int.MaxValue,
			int nbReplies = 5, SortDirection sortDir = SortDirection.Desc)
		{
			DiscussionEntityRelation discEntityRelation = null;

			var filter = Builders<DiscussionEntityRelation>.Filter.Where(e => e.EntityId == entityGUID && e.EntityType == entityType);

			// All matching relations are loaded, and the last one in the order the server returns
			// them is used.
			discEntityRelation = DiscussionEntityRelations.Find(filter).ToList().LastOrDefault();

			if (discEntityRelation != null)
			{
				return GetDiscussion(discEntityRelation.DiscussionId, depth, pageSize, startCommentId, nbReplies, sortDir);
			}

			return null;
		}

		// Helper function to get the next available element in a model. Example Discussion and Comment
		private int GetNextUniqueId(string modelName)
		{
			// Ids start at 1 for each model name. The $inc and the read of its result are one
			// round trip, which inserts the counter document with UniqueId 1 on the first call, so
			// concurrent callers get distinct ids.
			var filter = Builders<ModelIdentifier>.Filter.Where((d) => d.ModelName.Equals(modelName));
			var updates = Builders<ModelIdentifier>.Update;

			var updateQuery = updates.Inc((m) => m.UniqueId, 1);
			var options = new FindOneAndUpdateOptions<ModelIdentifier> { IsUpsert = true, ReturnDocument = ReturnDocument.After };
			ModelIdentifier modelId = ModelIds.FindOneAndUpdate(filter, updateQuery, options);
			// With an upsert that returns the document after the update, a counter document is
			// always present here, so the first id for a model name is 1.
			return modelId.UniqueId;
		}

		/// <summary>
		/// Returns the stored discussion with fresh ids when none is active for the entity;
		/// otherwise it appends the supplied comments to the existing discussion and returns that
		/// discussion's default page.
		/// </summary>
		public Model.Discussion CreateDiscussion(Model.Discussion discussion)
		{
			var discEntityFilter = Builders<DiscussionEntityRelation>.Filter.Where((e) => e.EntityType == discussion.EntityType && e.EntityId == discussion.EntityGUID);
			var discEntityRelation = DiscussionEntityRelations.Find(discEntityFilter).ToList().LastOrDefault();

			// A relation whose discussion is missing or has Status 0 counts as absent, so a new
			// discussion and a second relation are created for the same entity.
			if (discEntityRelation == null || (GetDiscussion(discEntityRelation.DiscussionId) == null))
			{
				int id = GetNextUniqueId(DISCUSSION);
				discussion.DiscussionId = id;
				discussion.Created = discussion.Modified = System.DateTime.UtcNow;
				discussion.Status = 1;

				DiscussionEntityRelation relation = new DiscussionEntityRelation();
				relation.DiscussionId = discussion.DiscussionId;
				relation.EntityId = discussion.EntityGUID;
				relation.EntityType = discussion.EntityType;
				DiscussionEntityRelations.InsertOne(relation);

				if (discussion.Comments != null)
				{
					// Every supplied comment is counted here, replies included, whereas AddComment
					// increments NbComments only for top-level comments.
					discussion.NbComments = discussion.Comments.Count;
					foreach (Comment comment in discussion.Comments)
					{
						comment.DiscussionId = id;
						comment.CommentId = GetNextUniqueId(COMMENT);
						comment.Created = comment.Modified = System.DateTime.UtcNow;
						Comments.InsertOne(comment);
					}
				}
				// The discussion is inserted after the loop, so the embedded copies carry the ids,
				// timestamps and DiscussionId assigned above.
				Discussions.InsertOne(discussion);
				return discussion;
			}
			else
			{
				var discId = discEntityRelation.DiscussionId;
				if (discussion.Comments != null)
				{
					foreach (Comment comment in discussion.Comments)
					{
						AddComment(discId, comment);
					}
				}

				// The result is the trimmed tree from GetDiscussion with default paging (depth 1,
				// ten top-level comments, five replies, newest first), not the full comment list.
				return GetDiscussion(discId);
			}
		}

		/// <summary>
		/// Builds one page of top-level comments, each with its replies attached. Example: with
		/// Desc and startCommentId int.MaxValue, every comment with ReplyId null or 0 qualifies,
		/// ordered by Created newest first, and the first 10 are kept.
		/// </summary>
		private List<Comment> CreateTreeOfComments(List<Comment> comments, int depth, int pageSize = 10,
			int startCommentId = int.MaxValue, int nbReplies = 5,
			SortDirection sortDir = SortDirection.Desc)
		{
			// Top-level page filter: a comment qualifies when ReplyId is null and its id lies past
			// startCommentId (below it for Desc, above it for Asc), or when ReplyId is 0, which is
			// never cursor-filtered.
			var filteredComments = (sortDir != SortDirection.Desc) ? comments.Where(c => (c.CommentId > startCommentId && c.ReplyId == null) || c.ReplyId == 0).OrderBy(c => c.Created) :
				comments.Where(c => (c.CommentId < startCommentId && c.ReplyId == null) || c.ReplyId == 0).OrderByDescending(c => c.Created);
			List<Comment> retVal = new List<Comment>();

			// Build the sub-trees
			foreach (var comment in filteredComments.Take(pageSize))
			{
				// Every subtree is resolved against the full list, so a reply can be attached even
				// if it falls outside the page.
				retVal.Add(InternalCreateTreeOfComment(comment, comments, depth, nbReplies, sortDir));
			}
			return retVal;
		}

		/// <summary>
		/// Performs a breadth-first walk from comment. A node at level L receives up to nbReplies
		/// direct replies, ordered by Created in sortDir, only when L + 1 &lt;= depth. Example:
		/// depth 1 gives the root its replies; those replies are queued at level 1, and the first
		/// of them to be dequeued stops the loop.
		/// </summary>
		private Comment InternalCreateTreeOfComment(Comment comment, List<Comment> sourceComments, int depth,
			int nbReplies, SortDirection sortDir)
		{
			int currDepth = 0;

			// in queue, hold a comment object and a index for the current depth
			var queue = new Queue<QueueElement>();
			queue.Enqueue(new QueueElement() { Node = comment, Level = currDepth });
			while (queue.Count > 0)
			{
				var dequeued = queue.Dequeue();
				currDepth = dequeued.Level + 1;
				// Breaking on the first node that is too deep is correct because the queue yields
				// levels in non-decreasing order, so every node still queued is at that level or
				// deeper. With depth 0 the root's Replies is left as it was.
				if (currDepth > depth)
				{
					break;
				}
				var repliesForComment = sortDir == SortDirection.Desc ?
					sourceComments.Where(c => (c.ReplyId == dequeued.Node.CommentId)).OrderByDescending(c => c.Created) :
					sourceComments.Where(c => (c.ReplyId == dequeued.Node.CommentId)).OrderBy(c => c.Created);

				var repliesPage = repliesForComment.Take(nbReplies).ToList();
				foreach (var reply in repliesPage)
				{
					queue.Enqueue(new QueueElement { Node = reply, Level = (dequeued.Level + 1) });
				}
				// The Comment objects from sourceComments are changed in place, and the root that
				// is returned is the same object that was passed in.
				dequeued.Node.Replies = repliesPage;
			}
			return comment;
		}

		/// <summary>
		/// Returns null when the discussion is missing or has a Status other than 1.
		/// </summary>
		public Model.Discussion GetDiscussion(int discussionId, int depth = 1,
			int pageSize = 10, int startCommentId = int.MaxValue,
			int nbReplies = 5, SortDirection sortDir = SortDirection.Desc)
		{
			Model.Discussion retVal = GetDiscussionFromDB(discussionId);

			if (retVal != null && retVal.Comments != null && retVal.Comments.Count > 0)
			{
				// After this, Comments holds only the paged top-level comments, and deeper
				// comments are reachable only through Replies.
				retVal.Comments = CreateTreeOfComments(retVal.Comments.ToList(), depth, pageSize, startCommentId, nbReplies, sortDir);
			}

			return retVal;
		}

		/// <summary>
		/// Only discussions with Status 1 are found, so soft-deleted discussions are invisible to
		/// every caller of this method.
		/// </summary>
		private Model.Discussion GetDiscussionFromDB(int discussionId)
		{
			var filter = Builders<Model.Discussion>.Filter.Where((d) => d.DiscussionId == discussionId && d.Status == 1);
			return Discussions.Find(filter).FirstOrDefault();
		}

		public Comment GetComment(int discussionId, int commentId)
		{
			Model.Discussion retVal = GetDiscussionFromDB(discussionId);
			if (retVal != null && retVal.Comments != null)
			{
				Comment comment = retVal.Comments.Where((c) => c.CommentId == commentId).FirstOrDefault();
				if (comment != null)
				{
					// Replies is reset, so the caller gets the comment without any nested replies.
					comment.Replies = new HashSet<Comment>();
				}
				return comment;
			}
			return null;
		}

		/// <summary>
		/// Pages top-level comments by CommentId and gives each of them one level of replies.
		/// Example: with newestFirst, lastCommentId 50 and limit 10, the candidates are comments
		/// with ids below 50 and ReplyId null, plus those with ReplyId 0, and the 10 newest by
		/// Created are kept.
		/// </summary>
		public List<Comment> GetComments(int discussionId, bool newestFirst, int lastCommentId, int limit = 10,
			int nbReplies = 5)
		{
			Model.Discussion retVal = GetDiscussionFromDB(discussionId);

			// A missing or inactive discussion has no comments.
			if (retVal == null)
			{
				return new List<Comment>();
			}
			var source = (newestFirst) ? retVal.Comments.Where((c) => (c.CommentId < lastCommentId && c.ReplyId == null) || c.ReplyId == 0)
				.OrderByDescending(c => c.Created).Take(limit)
				: retVal.Comments.Where((c) => (c.CommentId > lastCommentId && c.ReplyId == null) || c.ReplyId == 0)
				.OrderBy(c => c.Created).Take(limit);

			List<Comment> comments = new List<Comment>();
			SortDirection sortDir = newestFirst ? SortDirection.Desc : SortDirection.Asc;
			foreach (var comment in source)
			{
				// Depth is fixed at 1, so each comment gets up to nbReplies direct replies,
				// ordered in the same direction as the page.
				comments.Add(InternalCreateTreeOfComment(comment, retVal.Comments.ToList(), 1, nbReplies, sortDir));
			}
			return comments;
		}

		/// <summary>
		/// Pages by Created instead. Comparisons are strict, so a comment created exactly at the
		/// cursor time is skipped, and unlike the id-based overload, comments with ReplyId 0 are
		/// not included.
		/// </summary>
		public List<Comment> GetComments(int discussionId, bool newestFirst, System.DateTime lastCommetTimestamp,
			int limit = 10, int nbReplies = 5)
		{
			Model.Discussion retVal = GetDiscussionFromDB(discussionId);

			if (retVal == null)
			{
				return new List<Comment>();
			}
			var source = (newestFirst) ?
				retVal.Comments.Where((c) => c.Created < lastCommetTimestamp && c.ReplyId == null)
				.OrderByDescending(c => c.Created).Take(limit)
				: retVal.Comments.Where((c) => c.Created > lastCommetTimestamp && c.ReplyId == null)
				.OrderBy(c => c.Created).Take(limit);

			List<Comment> comments = new List<Comment>();
			SortDirection sortDir = newestFirst ? SortDirection.Desc : SortDirection.Asc;
			foreach (var comment in source)
			{
				comments.Add(InternalCreateTreeOfComment(comment, retVal.Comments.ToList(), 1, nbReplies, sortDir));
			}
			return comments;
		}

		/// <summary>
		/// Returns up to nbReplies direct replies of commentId past the lastCommentId cursor,
		/// without nesting.
		/// </summary>
		public List<Comment> GetReplies(int discussionId, int commentId, int lastCommentId, int depth = 1,
			int nbReplies = 5, SortDirection sortDir = SortDirection.Desc)
		{
			Model.Discussion retVal = GetDiscussionFromDB(discussionId);

			// Like a comment without replies, a missing or inactive discussion gives null.
			if (retVal == null)
			{
				return null;
			}
			var sourceComments = sortDir == SortDirection.Desc ? retVal.Comments.Where((c) => c.CommentId < lastCommentId && c.ReplyId != null && c.ReplyId == commentId)
				.OrderByDescending(c => c.Created) : retVal.Comments.Where((c) => c.CommentId > lastCommentId && c.ReplyId != null && c.ReplyId == commentId)
				.OrderBy(c => c.Created);

			List<Comment> replies = null;
			// An empty match gives null rather than an empty list, so callers must test for null.
			if (sourceComments != null && sourceComments.Count() > 0)
			{
				replies = sourceComments.Take(nbReplies).ToList();
			}

			return replies;
		}

		/// <summary>
		/// Takes at most depth elements off the queue, one per pass, so depth counts expanded nodes
		/// rather than levels. The result is the root's Replies, which starts empty.
		/// </summary>
		private List<Comment> CreateHierarchyTree(Comment comment, int depth = 1)
		{
			var queue = new Queue<Comment>();
			queue.Enqueue(comment);
			comment.Replies = new List<Comment>();

			for (int i = 0; queue.Count > 0 && i < depth; i++)
			{
				var elem = queue.Dequeue();
				var replies = GetReplies(elem.CommentId, 0, int.MaxValue);
				if (replies != null)
				{
					foreach (Comment commentReply in replies)
					{
						queue.Enqueue(commentReply);
					}

					elem.Replies = replies;
				}
			}
			return comment.Replies.ToList();
		}

		/// <summary>
		/// Returns a list holding zero or one tree, rooted at the requested comment, that goes
		/// depth levels deep.
		/// </summary>
		public List<Comment> GetCommentTree(int discussionId, int commentId, int depth = 1,
			int nbReplies = 5, SortDirection sortDir = SortDirection.Desc)
		{
			List<Comment> comments = new List<Comment>();
			var filter = Builders<Model.Discussion>.Filter.Where((d) => d.DiscussionId == discussionId && d.Status == 1);
			var discussion = Discussions.Find(filter).FirstOrDefault();

			if (discussion != null)
			{
				// SingleOrDefault throws when two embedded comments share the id.
				var comment = discussion.Comments.Where((c) => c.CommentId == commentId).SingleOrDefault();
				if (comment != null)
				{
					comments.Add(InternalCreateTreeOfComment(comment, discussion.Comments.ToList(), depth, nbReplies, sortDir));
				}
			}
			return comments;
		}

		/// <summary>
		/// Returns null when the discussion is missing or inactive. A comment id is still consumed
		/// in that case, because the id is drawn before the lookup.
		/// </summary>
		public Comment AddComment(int discussionId, Comment comment)
		{
			comment.Created = comment.Modified = System.DateTime.UtcNow;
			comment.DiscussionId = discussionId;
			comment.CommentId = GetNextUniqueId(COMMENT);
			comment.NbReplies = 0;
			comment.Depth = 0;
			Model.Discussion discussion = GetDiscussionFromDB(discussionId);

			if (discussion == null)
			{
				return null;
			}

			// nbComments starts at the loaded count, and the final Inc adds the difference.
			// Example: loaded 7 and a top-level comment gives 8, so the stored count is raised by
			// 1 from whatever it then is; for a reply the difference is 0.
			int nbComments = discussion.NbComments;
			var filter = Builders<Model.Discussion>.Filter.Eq(d => d.DiscussionId, discussionId);
			UpdateDefinition<Model.Discussion> updateQuery = Builders<Model.Discussion>.Update.Push(d => d.Comments, comment);
			// The new discussion
			if (discussion.Comments == null)
			{
				discussion.Comments = new List<Comment> { comment };
				// A Set is used here instead of the Push, because $push fails on a field stored as
				// null rather than as an array. nbComments is left unchanged in this branch.
				updateQuery = Builders<Model.Discussion>.Update.Set(d => d.Comments, discussion.Comments);
			}
			// Adding a reply to an existing comment
			else if (comment.ReplyId.HasValue && comment.ReplyId.Value > 0)
			{
				// Set depth to parent's depth ++
				Comment parent = discussion.Comments.Where(c => c.CommentId == comment.ReplyId).FirstOrDefault();

				if (parent != null)
				{
					comment.Depth = parent.Depth + 1;
					parent.NbReplies = parent.NbReplies + 1;
					var parentFilter = filter & Builders<Model.Discussion>.Filter.ElemMatch(d => d.Comments, c => c.CommentId == parent.CommentId);
					// FirstMatchingElement stands for the positional $ operator, which needs the
					// ElemMatch in parentFilter to choose which array element is incremented.
					Discussions.UpdateOne(parentFilter, Builders<Model.Discussion>.Update.Inc(d => d.Comments.FirstMatchingElement().NbReplies, 1));
				}
				// The reply is pushed even when its parent is not found, and in that case it keeps
				// Depth 0. The Add changes only the local copy, and the update below writes the
				// comment to the store.
				discussion.Comments.Add(comment);
			}
			else
			{
				// Comments whose ReplyId is null, 0 or negative count as top-level.
				nbComments += 1;
				discussion.Comments.Add(comment);
			}


			// Add the comment to the discussion. The comment is pushed and the counts incremented in
			// the stored document, so what concurrent writers change meanwhile is kept.
			Discussions.UpdateOne(filter, updateQuery.Inc(d => d.NbComments, nbComments - discussion.NbComments));

			// Create the comment itself
			Comments.InsertOne(comment);

			return comment;
		}

		/// <summary>
		/// AddToSet leaves the array unchanged when an identical element is already in it.
		/// NbComments and the Comments collection are not touched.
		/// </summary>
		private Comment AddCommentToDiscussion(int discussionId, Comment comment)
		{
			var filter = Builders<Model.Discussion>.Filter.Eq(d => d.DiscussionId, discussionId);
			var updateQuery = Builders<Model.Discussion>.Update.AddToSet(d => d.Comments, comment);
			Discussions.UpdateOne(filter, updateQuery);
			return comment;
		}

		/// <summary>
		/// Links the reply in memory only; nothing is written to the database.
		/// </summary>
		private void UpdateCommentRelation(Comment parentComment, Comment reply)
		{
			if (parentComment.Replies == null)
			{
				parentComment.Replies = new HashSet<Comment>();
			}
			parentComment.Replies.Add(reply);
		}

		/// <summary>
		/// Returns null when the discussion is missing, inactive or has no comments, or when the
		/// comment is not found. Otherwise both stored copies are updated and the local comment is
		/// returned.
		/// </summary>
		public Comment EditComment(int discussionId, int commentId, string content)
		{
			var discussion = GetDiscussionFromDB(discussionId);

			if (discussion == null || discussion.Comments == null || discussion.Comments.Count == 0)
			{
				return null;
			}

			// Does the comment exists
			Comment com = discussion.Comments.Where((c) => c.CommentId == commentId).FirstOrDefault();

			if (com == null)
			{
				return null;
			}

			com.Content = content;
			com.Modified = System.DateTime.UtcNow;

			var filter = Builders<Comment>.Filter.Eq(c => c.CommentId, commentId);
			// UtcNow is read a second time here, so the Modified stored in the Comments collection
			// can differ slightly from the one set on the embedded copy and on com.
			var updateQuery = Builders<Comment>.Update.Set(c => c.Content, content).Set(c => c.Modified, System.DateTime.UtcNow);
			Comments.UpdateOne(filter, updateQuery);

			// Only the edited comment's copy in the discussion is set, so other comments that
			// concurrent writers change meanwhile are kept.
			var discFilter = Builders<Model.Discussion>.Filter.Eq(d => d.DiscussionId, discussionId) & Builders<Model.Discussion>.Filter.ElemMatch(d => d.Comments, c => c.CommentId == commentId);
			var discUpdateQuery = Builders<Model.Discussion>.Update.Set(d => d.Comments.FirstMatchingElement().Content, content).Set(d => d.Comments.FirstMatchingElement().Modified, com.Modified);
			Discussions.UpdateOne(discFilter, discUpdateQuery);

			return com;
		}

		/// <summary>
		/// Marks the discussion as deleted by setting Status to 0, so GetDiscussionFromDB stops
		/// finding it. Its relation and its Comments documents are kept.
		/// </summary>
		public bool DeleteDiscussion(int discussionId)
		{
			var filter = Builders<Model.Discussion>.Filter.Eq(d => d.DiscussionId, discussionId);
			var setQuery = Builders<Model.Discussion>.Update.Set(d => d.Status, 0).Set(d => d.Modified, System.DateTime.UtcNow);
			var result = Discussions.UpdateMany(filter, setQuery);
			// Returns false when no document has the id, and also when several share it, even
			// though all of them were updated.
			return result.ModifiedCount == 1;
		}

		public bool DeleteComment(int discussionId, int commentId)
		{
			// get the discussion, remove the comment from the list and save the discussion document
			var discussion = GetDiscussionFromDB(discussionId);
			if (discussion == null)
			{
				return false;
			}

			var comment = discussion.Comments.Where(c => c.CommentId == commentId).FirstOrDefault();
			if (comment == null)
			{
				return false;
			}

			discussion.Comments.Remove(comment);
			// A ReplyId of null fails the > 0 test, so such comments take the top-level branch, as
			// in AddComment.
			int nbComments = discussion.NbComments;
			// A reply, linked through ReplyId as AddComment does, decrements its parent's NbReplies;
			// a top-level comment decrements NbComments.
			if (comment.ReplyId > 0)
			{
				Comment parent = discussion.Comments.Where(c => c.CommentId == comment.ReplyId)?.FirstOrDefault();
				if (parent != null)
				{
					parent.NbReplies = parent.NbReplies - 1;
					var parentFilter = Builders<Model.Discussion>.Filter.Eq(d => d.DiscussionId, discussionId) & Builders<Model.Discussion>.Filter.ElemMatch(d => d.Comments, c => c.CommentId == parent.CommentId);
					// Uses the same positional decrement as the increment in AddComment; the local
					// parent change above is not saved.
					Discussions.UpdateOne(parentFilter, Builders<Model.Discussion>.Update.Inc(d => d.Comments.FirstMatchingElement().NbReplies, -1));
				}
			}
			else
			{
				// Example: with NbComments 7, nbComments becomes 6 and the Inc below applies -1.
				nbComments--;
			}

			// The comment is pulled and the count decremented in the stored document, so what
			// concurrent writers change meanwhile is kept.
			var filter = Builders<Model.Discussion>.Filter.Eq(d => d.DiscussionId, discussionId);
			// PullFilter removes every embedded comment with this id. Replies of the removed
			// comment stay in both stores, with ReplyId still pointing at it.
			var setQuery = Builders<Model.Discussion>.Update.PullFilter(d => d.Comments, c => c.CommentId == commentId).Inc(d => d.NbComments, nbComments - discussion.NbComments);
			Discussions.UpdateMany(filter, setQuery);

			// Remove the comment itself
			var commentFilter = Builders<Comment>.Filter.Eq(c => c.CommentId, commentId);
			// Returns true even when the updates above matched nothing.
			Comments.DeleteMany(commentFilter);
			return true;
		}

		public int GetDiscussionId(string entityGuid, int entityType)
		{
			// Unlike the other lookups, this one queries Discussions directly with no Status
			// filter, so a soft-deleted discussion's id can be returned.
			var filter = Builders<Model.Discussion>.Filter.Where((d) => d.EntityGUID == entityGuid && d.EntityType == entityType);
			Model.Discussion discussion = Discussions.Find(filter).ToList().LastOrDefault();
			// 0, which no discussion has, when none matches. Setting Comments here changes only the
			// local object, not the stored document.
			if (discussion == null)
			{
				return 0;
			}
			if (discussion.Comments == null)
			{
				discussion.Comments = new HashSet<Comment>();
			}
			return discussion.DiscussionId;
		}

		/// <summary>
		/// Returns false when the discussion is missing or inactive, or when the comment is not
		/// found.
		/// </summary>
		public bool CanUserEditComment(int userId, int discussionId, int commentId)
		{
			Comment comment = GetComment(discussionId, commentId);
			if (comment != null)
			{
				return comment.UserId == userId;
			}
			return false;
		}
	} // Class DBAccess
} // Namespace GALLANIX.Util.Discussion.DB
