/*
 * Declares the contract for creating discussions, reading them with their comments, and adding or
 * editing comments. A discussion is addressed either by its numeric id or by an entity guid paired
 * with an entity type.
 */
using GALLANIX.Util.Discussion.Model;
using System.Collections.Generic;
using AppMsg;
using System;

namespace GALLANIX.Util.Discussion
{
    public interface IDiscussionImpl
    {
        Discussion.Model.Discussion CreateDiscussion(Discussion.Model.Discussion discussion);
        /// <summary>
        /// Here depth defaults to 1, while the id-based overload below defaults it to int.MaxValue;
        /// both sort SORT_DIR_DESC by default.
        /// </summary>
        Discussion.Model.Discussion GetDiscussionByEntity(int entityType, string entityGuid, int depth = 1, int pageSize = int.MaxValue, int lastCommentId = int.MaxValue, int nbReplies = int.MaxValue, SortDirection sortDir = SortDirection.SORT_DIR_DESC);
        Discussion.Model.Discussion GetDiscussion(int discussionId, int depth = int.MaxValue, int pageSize = int.MaxValue, int lastCommentId = int.MaxValue, int nbReplies = int.MaxValue, SortDirection sortDir = SortDirection.SORT_DIR_DESC);
        Discussion.Model.Discussion GetDiscussion(string entityGuid, int entityType);
        Comment GetComment(int discussionId, int commentId);
        List<Comment> GetComments(int discussionId, bool newestFirst, int lastCommentId, int limit = 10, int nbReplies = 5);
        List<Comment> GetComments(string entityGuid, int entityType, bool newestFirst, int lastCommentId, int limit = 10, int nbReplies = 5);
        /// <summary>
        /// Reply and tree reads default to SortDirection.Ascending, unlike the discussion reads
        /// above.
        /// </summary>
        List<Comment> GetReplies(int discussionId, int commentId, int lastCommentId, int pageSize = 10, int nbReplies = 5, SortDirection sortDir = SortDirection.Ascending);
        List<Comment> GetCommentTree(int discussionId, int commentId, int depth = 10, int nbReplies = 5, SortDirection sortDirection = SortDirection.Ascending);
        /// <summary>
        /// These overloads mirror the two int-based GetComments above but page by a DateTime
        /// instead of a comment id.
        /// </summary>
        List<Comment> GetComments(int discussionId, bool newestFirst, DateTime lastCommetTimestamp, int limit = 10, int nbReplies = 5);
        List<Comment> GetComments(string entityGuid, int entityType, bool newestFirst, DateTime lastCommetTimestamp, int limit = 10, int nbReplies = 5);
        Comment AddComment(int discussionId, Comment comment);
        Comment AddComment(string entityGuid, int entityType, Comment comment);
        /// <summary>
        /// Only the new content string is passed in; the edited Comment is returned.
        /// </summary>
        Comment EditComment(int discussionId, int commentId, string content);
    }
}
