/*
 * Maps a comment between its stored MongoDB form and the ApiMsg.Comment message in both
 * directions, recursing through replies. The message constructor builds the parent and each reply
 * as new Comment objects. Where the message lacks owner fields, it fills them from the logged-in
 * user. ToCommentMsg goes the other way and sends the parent only as an id.
 */
#region Includes
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson.Serialization.Attributes;
using AppMsg;
using CVWebLibStandard;
using CvEntitiesMsg;
#endregion

namespace GALLANIX.Util.Discussion.Model
{
    public class Comment
    {
        public Comment()
        {
            // Starts with an empty set, so Replies is non-null for objects built this way. The
            // message constructor leaves it null when the message has no replies.
            this.Replies = new HashSet<Comment>();
        }

        public Comment(ApiMsg.Comment comment, UserInfo loggedInUserInfo)
        {
            // A commentId of 0 counts as no parent, the same as a missing parentComment, so the
            // comment is treated as top-level with ReplyId null.
            if(comment.parentComment == null || comment.parentComment.commentId == 0)
            {
                this.ReplyId = null;
            }
            else
            {
                this.ReplyId = comment.parentComment.commentId;
                this.ParentComment = new Comment(comment.parentComment, loggedInUserInfo);
            }
            this.CommentId = comment.commentId;
            this.Content = comment.content;
            this.Created = Helpers.UnixTimeToDateTime(comment.created);
            this.DiscussionId = comment.discussionId;
            this.Modified = Helpers.UnixTimeToDateTime(comment.modified);
            // Each owner field falls back to the logged-in user on its own. For example, with an
            // owner whose userName is blank, UserId comes from the owner but login comes from
            // loggedInUserInfo.
            this.UserId = comment.owner == null ? loggedInUserInfo.userEntity.userId : comment.owner.userId;
            this.User = new User();
            this.User.login = comment.owner != null && !String.IsNullOrWhiteSpace(comment.owner.userName) ? comment.owner.userName : loggedInUserInfo.userEntity.userName;
            this.User.name = comment.owner != null && !String.IsNullOrWhiteSpace(comment.owner.newName) ? comment.owner.newName : loggedInUserInfo.fullName;
            this.Depth = comment.depth;
            this.NbReplies = comment.nbReplies;
            if (comment.replies != null && comment.replies.Count > 0)
            {
                // Builds each reply recursively, passing the same logged-in user for its
                // fallbacks.
                var repliesComments = comment.replies.Select(c => new Comment(c, loggedInUserInfo));
                this.Replies = repliesComments.ToList();
            }
        }

        /// <summary>
        /// Stored as the MongoDB document _id.
        /// </summary>
        [BsonId]
        public int CommentId { get; set; }
        public int? DiscussionId { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? Modified { get; set; }
        public string Content { get; set; }
        /// <summary>
        /// Holds the parent comment's id; null marks a top-level comment.
        /// </summary>
        public int? ReplyId { get; set; }
        public int? UserId { get; set; }
        public int NbReplies { get; set; }
        public int Depth { get; set; }

        public virtual User User { get; set; }
        public virtual Discussion APP_Discussions { get; set; }
        public virtual ICollection<Comment> Replies { get; set; }
        public virtual Comment ParentComment { get; set; } // parent comment
        
        public ApiMsg.Comment ToCommentMsg()
        {
            var comment = new ApiMsg.Comment();
            if (this.ReplyId != null)
            {
                comment.parentComment = new ApiMsg.Comment();
                // Only the parent's id is sent, not its content or owner.
                comment.parentComment.commentId = (int)this.ReplyId;
            }
            comment.commentId = this.CommentId;
            comment.content = this.Content;
            // Created and Modified must be set; casting a null DateTime? throws
            // InvalidOperationException.
            comment.created = (UInt64)Helpers.DateTimeToUnixTime((DateTime)this.Created);
            if (this.DiscussionId != null)
                comment.discussionId = (int)this.DiscussionId;
            comment.modified = (UInt64)Helpers.DateTimeToUnixTime((DateTime)this.Modified);
            comment.owner = new UserEntity();
            // A missing UserId becomes 0, and a missing User gives an empty login and name.
            comment.owner.userId = (this.UserId == null) ? 0 : (int)this.UserId;
            comment.owner.userName = this.User == null ? string.Empty : this.User.login;
            comment.owner.newName = this.User == null ? string.Empty : this.User.name;
            comment.depth = this.Depth;
            comment.nbReplies = this.NbReplies;
            if (this.Replies != null && this.Replies.Count > 0)
            {
                // Replies are converted recursively, so the message mirrors the whole loaded
                // subtree.
                var repliesComments = this.Replies.Select(c => c.ToCommentMsg());
                comment.replies = repliesComments.ToList();
            }
            return comment;
        }
    }
}
