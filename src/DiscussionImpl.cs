/*
 * Exposes discussion and comment operations to the web layer by passing each call to one DBAccess
 * instance created in the constructor. Every data call is wrapped so that a SocketException is
 * rethrown as MongoConnectionException, with the original kept as the inner exception. Other
 * exceptions pass through unchanged. Overloads keyed by entity GUID and type first look up a
 * discussion id through DBAccess.GetDiscussionId, then call the id-based overload. Editing and
 * deleting a comment read the logged-in user from the session service and ask DBAccess whether
 * that user may change the comment before acting.
 */
#region Includes
using System;
using System.Collections.Generic;
using ApiMsg;
using AppMsg;
using CvEntitiesMsg;
using GALLANIX.WebServer.Services;
using CVWebLibStandard;
using GALLANIX.Util.Discussion.Model;
using GALLANIX.Util.Discussion.DB;
using System.Net.Sockets;
using GALLANIX.WebServer.Handlers;
#endregion

namespace GALLANIX.Util.Discussion
{
    public class DiscussionImpl : CVWebHandlerBase, IDiscussionImpl
    {
        /// <summary>
        /// Created once per handler instance and shared by every method; all persistence goes
        /// through it, so each method's result is whatever DBAccess returns.
        /// </summary>
        private DBAccess dataAccessLayer;
        /// <summary>
        /// Assigned only in the constructor through GetService. EditComment and DeleteComment use
        /// it to find the current user.
        /// </summary>
        public IWebSessionInfoService WebSessionInfo { get; }

        public DiscussionImpl()
        {
            dataAccessLayer = new DBAccess();
            this.WebSessionInfo = this.GetService<IWebSessionInfoService>();
        }
        
        public Model.Discussion CreateDiscussion(Model.Discussion discussion)
        {
            try
            {
                return dataAccessLayer.CreateDiscussion(discussion);

            }
            catch (SocketException ex)
            {
                // Only SocketException is translated here. Keeping it as the inner exception
                // preserves the original socket error for callers that inspect it.
                throw new MongoConnectionException(ex.Message, ex);
            }
        }

        // get the discussion semantically (ie using the id)
        public Model.Discussion GetDiscussion(int discussionId, int depth = Int32.MaxValue, int pageSize = Int32.MaxValue, int lastCommentId = Int32.MaxValue, int nbReplies = Int32.MaxValue, SortDirection sortDir = SortDirection.SORT_DIR_DESC)
        {
            try
            {
                // The Int32.MaxValue defaults and the descending sort are forwarded unchanged.
                // DBAccess decides how they bound depth, page size, the paging cursor and replies.
                return dataAccessLayer.GetDiscussion(discussionId, depth, pageSize, lastCommentId, nbReplies, sortDir);
            }
            catch (SocketException ex)
            {
                throw new MongoConnectionException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Unlike the id-based GetDiscussion, depth defaults to 1 here rather than Int32.MaxValue,
        /// so the two lookups give different trees when callers rely on defaults.
        /// </summary>
        public Model.Discussion GetDiscussionByEntity(int entityType, string entityGUID, int depth = 1, int pageSize = Int32.MaxValue, int lastCommentId = Int32.MaxValue, int nbReplies = Int32.MaxValue, SortDirection sortDir = SortDirection.SORT_DIR_DESC)
        {
            try
            {
                return dataAccessLayer.GetDiscussionByEntity(entityType, entityGUID, depth, pageSize, lastCommentId, nbReplies, sortDir);
            }
            catch (SocketException ex)
            {
                throw new MongoConnectionException(ex.Message, ex);
            }
        }

        public Model.Comment GetComment(int discussionId, int commentId)
        {
            try
            {
                return dataAccessLayer.GetComment(discussionId, commentId);
            }
            catch (SocketException ex)
            {
                throw new MongoConnectionException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Pages by the id of the last comment already seen, with limit 10 and nbReplies 5 unless
        /// given. The overload below pages by timestamp instead.
        /// </summary>
        public List<Model.Comment> GetComments(int discussionId, bool newestFirst, int lastCommentId, int limit = 10, int nbReplies = 5)
        {
            try
            {
                return dataAccessLayer.GetComments(discussionId, newestFirst, lastCommentId, limit, nbReplies);
            }
            catch (SocketException ex)
            {
                throw new MongoConnectionException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Same forwarding as above but with a DateTime cursor; which overload runs is chosen by
        /// the argument type at compile time.
        /// </summary>
        public List<Model.Comment> GetComments(int discussionId, bool newestFirst, DateTime lastCommetTimestamp, int limit = 10, int nbReplies = 5)
        {
            try
            {
                return dataAccessLayer.GetComments(discussionId, newestFirst, lastCommetTimestamp, limit, nbReplies);
            }
            catch (SocketException ex)
            {
                throw new MongoConnectionException(ex.Message, ex);
            }
        }

        public Model.Comment AddComment(int discussionId, Model.Comment comment)
        {
            try
            {
                return dataAccessLayer.AddComment(discussionId, comment);
            }
            catch (SocketException ex)
            {
                throw new MongoConnectionException(ex.Message, ex);
            }
        }

        /// <summary>
        /// The session lookup runs before the try block, so a SocketException raised there is not
        /// converted.
        /// </summary>
        public Model.Comment EditComment(int discussionId, int commentId, string content)
        {
            UserEntity loggedInUser = null;
            this.WebSessionInfo.GetLoggedInUserInfo(ref loggedInUser);
            // The user id is the identity that CanUserEditComment checks against the comment.
            var userId = loggedInUser.userId;
            try
            {
                // The permission check and the update are separate DBAccess calls, so the check
                // has to come first. The UnauthorizedAccessException thrown on refusal is not a
                // SocketException, so it is not caught below and reaches the caller.
                if (dataAccessLayer.CanUserEditComment(userId, discussionId, commentId))
                {
                    return dataAccessLayer.EditComment(discussionId, commentId, content);
                }
                else
                {
                    throw new UnauthorizedAccessException("User does not have right to edit this comment");
                }
            }
            catch (SocketException ex)
            {
                throw new MongoConnectionException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Calls the id-based GetDiscussion with only the id, so all of its Int32.MaxValue defaults
        /// and descending sort apply.
        /// </summary>
        public Model.Discussion GetDiscussion(String entityGuid, int entityType)
        {
            try
            {
                var discussionId = dataAccessLayer.GetDiscussionId(entityGuid, entityType);
                return GetDiscussion(discussionId);
            }
            catch (SocketException ex)
            {
                throw new MongoConnectionException(ex.Message, ex);
            }
        }
        
        public List<Model.Comment> GetComments(String entityGuid, int entityType, bool newestFirst, int lastCommentId, int limit = 10, int nbReplies = 5)
        {
            try
            {
                // The inner GetComments already converts its own socket errors, so this handler
                // only sees those raised by GetDiscussionId.
                var discussionId = dataAccessLayer.GetDiscussionId(entityGuid, entityType);
                return GetComments(discussionId, newestFirst, lastCommentId, limit, nbReplies);
            }
            catch (SocketException ex)
            {
                throw new MongoConnectionException(ex.Message, ex);
            }
        }

        public List<Model.Comment> GetComments(String entityGuid, int entityType, bool newestFirst, DateTime lastCommetTimestamp, int limit = 10, int nbReplies = 5)
        {
            try
            {
                var discussionId = dataAccessLayer.GetDiscussionId(entityGuid, entityType);
                // As above, only a SocketException from the id lookup reaches this catch; the
                // inner call reports its own as MongoConnectionException.
                return GetComments(discussionId, newestFirst, lastCommetTimestamp, limit, nbReplies);
            }
            catch (SocketException ex)
            {
                throw new MongoConnectionException(ex.Message, ex);
            }
        }

        public Model.Comment AddComment(String entityGuid, int entityType, Model.Comment comment)
        {
            try
            {
                // The comment is added to whatever id the lookup returns; this method does no
                // separate existence check.
                var discussionId = dataAccessLayer.GetDiscussionId(entityGuid, entityType);
                return AddComment(discussionId, comment);
            }
            catch (SocketException ex)
            {
                throw new MongoConnectionException(ex.Message, ex);
            }
        }

        public List<Model.Comment> GetReplies(int discussionId, int commentId, int lastCommentId, int pageSize = 10, int nbReplies = 5, SortDirection sortDir = SortDirection.SORT_DIR_DESC)
        {
            try
            {
                // Forwards the cursor, page size, nbReplies and sort for the replies of one
                // comment straight to DBAccess.
                return dataAccessLayer.GetReplies(discussionId, commentId, lastCommentId, pageSize, nbReplies, sortDir);
            }
            catch (SocketException ex)
            {
                throw new MongoConnectionException(ex.Message, ex);
            }
        }

        public List<Model.Comment> GetCommentTree(int discussionId, int commentId, int depth = 10, int nbReplies = 5, SortDirection sortDirection = SortDirection.SORT_DIR_DESC)
        {
            try
            {
                // Forwards depth, nbReplies and sort to DBAccess; depth defaults to 10 here.
                return dataAccessLayer.GetCommentTree(discussionId, commentId, depth, nbReplies, sortDirection);
            }
            catch (SocketException ex)
            {
                throw new MongoConnectionException(ex.Message, ex);
            }
        }

        public bool DeleteDiscussion(int discussionId)
        {
            try
            {
                // The boolean result comes straight from DBAccess.
                return dataAccessLayer.DeleteDiscussion(discussionId);

            }
            catch (SocketException ex)
            {
                throw new MongoConnectionException(ex.Message, ex);
            }
        }

        public bool DeleteComment(int discussionId, int commentId)
        {
            // User info is fetched before the try block, so socket errors during that lookup are
            // not converted.
            UserEntity loggedInUser = null;
            this.WebSessionInfo.GetLoggedInUserInfo(ref loggedInUser);
            try
            {
                // As for an edit, another user's comment is refused; an unknown one gives false.
                if (dataAccessLayer.GetComment(discussionId, commentId) != null && !dataAccessLayer.CanUserEditComment(loggedInUser.userId, discussionId, commentId))
                {
                    throw new UnauthorizedAccessException("User does not have right to delete this comment");
                }
                // Reached when the comment does not exist or the user passed the check. The
                // existence probe comes first, so loggedInUser.userId is read only for comments
                // that exist.
                return dataAccessLayer.DeleteComment(discussionId, commentId);
            }
            catch (SocketException ex)
            {
                throw new MongoConnectionException(ex.Message, ex);
            }
        }
    }
}
