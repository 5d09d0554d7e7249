/*
 * Plain data holder for a user. The mapping code in Comment and Discussion fills only id, login
 * and name, and leaves every other field at its default.
 */
using System.Collections.Generic;

namespace GALLANIX.Util.Discussion.Model
{
    public class User
    {
        public User()
        {

        }
        public int id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string login { get; set; }
        public string password { get; set; }
        public string email { get; set; }
        public int datePasswordSet { get; set; }
        public int dateExpires { get; set; }
        public int policy { get; set; }
        public int enabled { get; set; }
        public int flags { get; set; }
        public int modified { get; set; }
        public int pVer { get; set; }
        public string Pager { get; set; }
        public int lastLogInTime { get; set; }
        public int credSetTime { get; set; }
        public int umDSproviderId { get; set; }
        public string userGuid { get; set; }
        public string origUserGuid { get; set; }
        public int origCCId { get; set; }

        /// <summary>
        /// The constructor does not set it, so it stays null until assigned.
        /// </summary>
        public virtual ICollection<Comment> Comments { get; set; }

    }
}
