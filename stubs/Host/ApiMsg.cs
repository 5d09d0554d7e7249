// Stand-in for the maker's ApiMsg message library, which cannot be had here:
// only the fields that Model/Comment.cs and Model/Discussion.cs read and write.
using System;
using System.Collections.Generic;
using AppMsg;
using CvEntitiesMsg;

namespace ApiMsg
{
    public class Comment
    {
        public int commentId;
        public int discussionId;
        public string content;
        public UInt64 created;
        public UInt64 modified;
        public UserEntity owner;
        public int depth;
        public int nbReplies;
        public Comment parentComment;
        public List<Comment> replies;
    }

    public class Discussion
    {
        public int discussionId;
        public string entityGUID;
        public int entityType;
        public UInt64 created;
        public UInt64 modified;
        public DiscussionStatus status;
        public UserEntity owner;
        public int nbComments;
        public List<Comment> comments;
    }
}
