/*
 * Defines an exception type that carries a message and, optionally, a wrapped inner exception,
 * with no members of its own.
 */
using System;

namespace GALLANIX.Util.Discussion.DB
{
    public class MongoConnectionException : Exception
    {
        public MongoConnectionException(string message)
            : base(message)
        {
        }
        public MongoConnectionException(string message, Exception innerException)
             : base(message, innerException)
        {
        }
    }
}
