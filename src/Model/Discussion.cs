/*
 * Maps a discussion between its stored MongoDB form and the ApiMsg.Discussion message, converting
 * each contained comment through Comment. Owner fields fall back to the logged-in user when the
 * message leaves them out. The comment count is carried as its own value rather than counted from
 * the comment collection.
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
    public class Discussion
    {
        public Discussion()
        {
            // Both constructors give Comments a set, which ToDiscussionMsg relies on when it
            // selects over it.
            this.Comments = new HashSet<Comment>();
            this.NbComments = 0;
        }

        public Discussion(ApiMsg.Discussion discussion, UserInfo loggedInUserInfo)
        {
            this.DiscussionId = discussion.discussionId;
            this.EntityGUID = discussion.entityGUID;
            this.EntityType = discussion.entityType;
            
            Modified = Helpers.UnixTimeToDateTime(discussion.modified);
            Created = Helpers.UnixTimeToDateTime(discussion.created);
            // The message's status enum is stored as its integer value and cast back in
            // ToDiscussionMsg.
            Status = (int)discussion.status;
            
            this.Owner = new User();
            // With no owner in the message, the id comes from the session user. Name and login
            // also fall back when they are blank.
            this.Owner.id = discussion.owner == null ? loggedInUserInfo.userEntity.userId : discussion.owner.userId;
            this.Owner.name = discussion.owner != null && !String.IsNullOrWhiteSpace(discussion.owner.newName) ? discussion.owner.newName : loggedInUserInfo.fullName;
            this.Owner.login = discussion.owner != null && !String.IsNullOrWhiteSpace(discussion.owner.userName) ? discussion.owner.userName : loggedInUserInfo.userEntity.userName;

            // Copied from the message, so it can differ from the number of comments actually
            // loaded into Comments.
            this.NbComments = discussion.nbComments;
            this.Comments = new HashSet<Comment>();
            if (discussion.comments != null)
            {
                foreach (var c in discussion.comments)
                {
                    this.Comments.Add(new Comment(c, loggedInUserInfo));
                }
            }
        }

        [BsonId]
        public int DiscussionId { get; set; }
        public int EntityType { get; set; }
        public string EntityGUID { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? Modified { get; set; }
        public int? Status { get; set; }
        public User Owner { get; set; }

        public virtual ICollection<Comment> Comments { get; set; }
        public int NbComments { get; set; }

       
        public ApiMsg.Discussion ToDiscussionMsg()
        {
            var discussion = new ApiMsg.Discussion();

            var commentMsgs = this.Comments.Select(c => c.ToCommentMsg());
            discussion.comments = commentMsgs.ToList();
            // Created, Modified and Status must be non-null; casting a null nullable value throws
            // InvalidOperationException.
            discussion.created = (UInt64)Helpers.DateTimeToUnixTime((DateTime)this.Created);
            discussion.discussionId = this.DiscussionId;
            discussion.entityGUID = this.EntityGUID;
            discussion.entityType = this.EntityType;
            discussion.modified = (UInt64)Helpers.DateTimeToUnixTime((DateTime)this.Modified);
            discussion.status = (DiscussionStatus)this.Status;
            discussion.owner = new UserEntity();
            // A null Owner gives user id 0 and empty names.
            discussion.owner.userId = this.Owner == null ? 0 : this.Owner.id;
            discussion.owner.userName = this.Owner == null ? string.Empty : this.Owner.login;
            discussion.owner.newName = this.Owner == null ? string.Empty : this.Owner.name;
            discussion.nbComments = this.NbComments;

            return discussion;
        }
    }
}
