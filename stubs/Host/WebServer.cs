// Plain stand-in for the web server that hosts the discussion back end, which cannot be had here:
// handlers get the services that the host registers, the MongoDB connection string comes from
// the MONGODB_CONNECTION_STRING setting and the logged-in user is the one the host sets.
using System;
using System.Collections.Concurrent;
using CvEntitiesMsg;

namespace GALLANIX.WebServer.Services
{
    public interface ICVMongoDBContext
    {
        string GetMongoDBConnectionString();
    }

    public interface IWebSessionInfoService
    {
        void GetLoggedInUserInfo(ref UserEntity userEntity);
    }

    public class CVMongoDBContext : ICVMongoDBContext
    {
        private readonly string connectionString;

        public CVMongoDBContext()
            : this(Environment.GetEnvironmentVariable("MONGODB_CONNECTION_STRING") ?? "mongodb://localhost:27017")
        {
        }

        public CVMongoDBContext(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public string GetMongoDBConnectionString()
        {
            return connectionString;
        }
    }

    public class WebSessionInfoService : IWebSessionInfoService
    {
        public UserEntity LoggedInUser { get; set; }

        public void GetLoggedInUserInfo(ref UserEntity userEntity)
        {
            userEntity = LoggedInUser;
        }
    }
}

namespace GALLANIX.WebServer.Handlers
{
    public abstract class CVWebHandlerBase
    {
        private static readonly ConcurrentDictionary<Type, object> services = new ConcurrentDictionary<Type, object>();

        public static void RegisterService<T>(T service)
        {
            services[typeof(T)] = service;
        }

        public T GetService<T>()
        {
            return (T)services[typeof(T)];
        }
    }
}
