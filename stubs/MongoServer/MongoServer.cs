// Small working stand-in for a MongoDB server, which cannot be had here: an in-memory store of
// documents per database and collection that answers, on loopback, the wire-protocol messages
// (OP_QUERY, OP_MSG) and the commands that the discussion back end's calls send through the
// official driver: hello, find, insert, update and findAndModify ($set, $inc, $push, $pull, and
// the positional "$" of an $elemMatch filter), delete and the count aggregate. Filters are
// equalities on top-level fields and $elemMatch. No auth, indexes, sessions or persistence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoStandIn
{
    public class MongoServer : IDisposable
    {
        private const int OP_REPLY = 1;
        private const int OP_QUERY = 2004;
        private const int OP_MSG = 2013;

        private readonly TcpListener listener;
        private readonly Dictionary<string, List<BsonDocument>> collections = new Dictionary<string, List<BsonDocument>>();

        public MongoServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(AcceptConnections);
        }

        public int Port { get; }

        public static void Main(string[] args)
        {
            var server = new MongoServer(args.Length > 0 ? int.Parse(args[0]) : 27017);
            Console.WriteLine("MongoDB stand-in listening on localhost:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            listener.Stop();
        }

        private void AcceptConnections()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    // a thread of its own per connection, so that many connections do not starve the pool
                    Task.Factory.StartNew(() => Serve(client), TaskCreationOptions.LongRunning);
                }
            }
            catch (SocketException)
            {
                // the listener was stopped
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                var header = new byte[16];
                try
                {
                    while (true)
                    {
                        stream.ReadExactly(header);
                        var body = new byte[BitConverter.ToInt32(header, 0) - 16];
                        stream.ReadExactly(body);
                        int requestId = BitConverter.ToInt32(header, 4);
                        int opCode = BitConverter.ToInt32(header, 12);
                        stream.Write(opCode == OP_MSG ? AnswerMsg(requestId, body) : AnswerQuery(requestId, body));
                    }
                }
                catch (EndOfStreamException)
                {
                    // the driver closed the connection
                }
                catch (IOException)
                {
                    // the connection was reset
                }
            }
        }

        // OP_QUERY: flags, "<db>.$cmd", skip, limit, command; answered with OP_REPLY.
        private byte[] AnswerQuery(int requestId, byte[] body)
        {
            int nameEnd = Array.IndexOf(body, (byte)0, 4);
            string fullName = Encoding.UTF8.GetString(body, 4, nameEnd - 4);
            BsonDocument command = ReadDocument(body, nameEnd + 9);
            var payload = new MemoryStream();
            payload.Write(new byte[16]); // flags, cursor id, starting from
            payload.Write(BitConverter.GetBytes(1));
            payload.Write(Run(fullName.Substring(0, fullName.IndexOf('.')), command));
            return Message(requestId, OP_REPLY, payload.ToArray());
        }

        // OP_MSG: flags, then a body section (kind 0) and document sequences (kind 1) that hold
        // the command's arrays; answered with OP_MSG.
        private byte[] AnswerMsg(int requestId, byte[] body)
        {
            BsonDocument command = null;
            var sequences = new List<BsonElement>();
            // The checksum that flag bit 0 announces is only skipped, never verified, unlike a
            // real MongoDB server, which validates it.
            int end = (BitConverter.ToInt32(body, 0) & 1) == 1 ? body.Length - 4 : body.Length;
            int position = 4;
            while (position < end)
            {
                byte kind = body[position++];
                if (kind == 0)
                {
                    command = ReadDocument(body, position);
                    position += BitConverter.ToInt32(body, position);
                }
                else
                {
                    int sectionEnd = position + BitConverter.ToInt32(body, position);
                    int nameEnd = Array.IndexOf(body, (byte)0, position + 4);
                    string name = Encoding.UTF8.GetString(body, position + 4, nameEnd - position - 4);
                    var documents = new BsonArray();
                    for (position = nameEnd + 1; position < sectionEnd; position += BitConverter.ToInt32(body, position))
                    {
                        documents.Add(ReadDocument(body, position));
                    }
                    sequences.Add(new BsonElement(name, documents));
                }
            }
            command.AddRange(sequences);
            var payload = new MemoryStream();
            payload.Write(new byte[5]); // flags, section kind 0
            payload.Write(Run(command["$db"].AsString, command));
            return Message(requestId, OP_MSG, payload.ToArray());
        }

        private static BsonDocument ReadDocument(byte[] buffer, int offset)
        {
            return BsonSerializer.Deserialize<BsonDocument>(buffer.AsSpan(offset, BitConverter.ToInt32(buffer, offset)).ToArray());
        }

        private static byte[] Message(int responseTo, int opCode, byte[] payload)
        {
            var message = new MemoryStream();
            message.Write(BitConverter.GetBytes(16 + payload.Length));
            message.Write(BitConverter.GetBytes(0));
            message.Write(BitConverter.GetBytes(responseTo));
            message.Write(BitConverter.GetBytes(opCode));
            message.Write(payload);
            return message.ToArray();
        }

        // Runs the command and serializes its reply, which can hold stored documents, in one lock.
        private byte[] Run(string database, BsonDocument command)
        {
            lock (collections)
            {
                return RunCommand(database, command).ToBson();
            }
        }

        private BsonDocument RunCommand(string database, BsonDocument command)
        {
            string name = command.GetElement(0).Name;
            string ns = database + "." + command[0];
            try
            {
                switch (name)
                {
                    case "hello":
                    case "isMaster":
                    case "ismaster":
                        return Ok(new BsonDocument
                        {
                            { "ismaster", true },
                            { "isWritablePrimary", true },
                            { "helloOk", true },
                            { "maxBsonObjectSize", 16 * 1024 * 1024 },
                            { "maxMessageSizeBytes", 48000000 },
                            { "maxWriteBatchSize", 100000 },
                            { "localTime", DateTime.UtcNow },
                            { "minWireVersion", 0 },
                            { "maxWireVersion", 21 }
                        });
                    case "getLastError":
                        return Ok(new BsonDocument());
                    case "find":
                        return Find(ns, command);
                    case "insert":
                        // Documents are stored exactly as sent: no _id is added where one is
                        // missing, and duplicate _id values are accepted. A real MongoDB server
                        // adds the _id and rejects duplicates.
                        Collection(ns).AddRange(command["documents"].AsBsonArray.Select(d => d.AsBsonDocument));
                        return Ok(new BsonDocument("n", command["documents"].AsBsonArray.Count));
                    case "update":
                        return Update(Collection(ns), command["updates"].AsBsonArray);
                    case "findAndModify":
                        return FindAndModify(Collection(ns), command);
                    case "delete":
                        return Delete(Collection(ns), command["deletes"].AsBsonArray);
                    case "aggregate":
                        return Aggregate(ns, command["pipeline"].AsBsonArray);
                    default:
                        throw new NotSupportedException("no such command: '" + name + "'");
                }
            }
            catch (NotSupportedException ex)
            {
                return new BsonDocument { { "ok", 0 }, { "errmsg", ex.Message }, { "code", 59 } };
            }
        }

        private static BsonDocument Ok(BsonDocument reply)
        {
            reply.Add("ok", 1);
            return reply;
        }

        private static BsonDocument Cursor(string ns, IEnumerable<BsonDocument> batch)
        {
            // All results go into the first batch with cursor id 0, so the driver never asks for
            // more. A real MongoDB server splits large results into batches.
            return Ok(new BsonDocument("cursor", new BsonDocument
            {
                { "firstBatch", new BsonArray(batch) },
                { "id", 0L },
                { "ns", ns }
            }));
        }

        private List<BsonDocument> Collection(string ns)
        {
            if (!collections.TryGetValue(ns, out List<BsonDocument> documents))
            {
                documents = new List<BsonDocument>();
                collections.Add(ns, documents);
            }
            return documents;
        }

        // Every field of the filter must equal the document's field (a missing field is null), or
        // be an array with an element that matches its $elemMatch.
        private static bool Matches(BsonDocument document, BsonDocument filter)
        {
            return filter.All(f =>
            {
                // Top-level operators such as $and or $or fail here with code 59, whereas a real
                // MongoDB server evaluates them.
                if (f.Name.StartsWith("$"))
                {
                    throw new NotSupportedException("unsupported filter operator: " + f.Name);
                }
                if (f.Value is BsonDocument operation && operation.ElementCount > 0 && operation.GetElement(0).Name.StartsWith("$"))
                {
                    if (operation.GetElement(0).Name == "$elemMatch")
                    {
                        return ElementMatching(document, f.Name, operation[0].AsBsonDocument) != null;
                    }
                    throw new NotSupportedException("unsupported filter operator: " + operation.GetElement(0).Name);
                }
                // An array field matches only when the whole array equals the value. A real
                // MongoDB server also matches when any one element equals it.
                return document.GetValue(f.Name, BsonNull.Value).Equals(f.Value);
            });
        }

        private BsonDocument Find(string ns, BsonDocument command)
        {
            // Only filter and limit are read; sort, skip and projection are ignored, so documents
            // come back in insertion order. A real MongoDB server applies all of them.
            BsonDocument filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
            int limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
            IEnumerable<BsonDocument> found = Collection(ns).Where(d => Matches(d, filter));
            return Cursor(ns, limit > 0 ? found.Take(limit) : found);
        }

        private static BsonDocument ElementMatching(BsonDocument document, string arrayName, BsonDocument condition)
        {
            return document.GetValue(arrayName, BsonNull.Value) is BsonArray items
                ? items.OfType<BsonDocument>().FirstOrDefault(item => Matches(item, condition))
                : null;
        }

        private static BsonArray ArrayField(BsonDocument document, string name)
        {
            if (!document.Contains(name))
            {
                document[name] = new BsonArray();
            }
            if (!document[name].IsBsonArray)
            {
                throw new NotSupportedException("the field '" + name + "' must be an array");
            }
            return document[name].AsBsonArray;
        }

        private static BsonDocument Update(List<BsonDocument> documents, BsonArray updates)
        {
            int matched = 0;
            int modified = 0;
            foreach (BsonDocument update in updates)
            {
                // The update's upsert flag is ignored, so an update that matches nothing inserts
                // nothing, unlike on a real MongoDB server.
                IEnumerable<BsonDocument> found = documents.Where(d => Matches(d, update["q"].AsBsonDocument));
                foreach (BsonDocument document in update.GetValue("multi", false).ToBoolean() ? found.ToList() : found.Take(1).ToList())
                {
                    BsonDocument before = document.DeepClone().AsBsonDocument;
                    Apply(document, update["q"].AsBsonDocument, update["u"].AsBsonDocument);
                    matched++;
                    modified += document.Equals(before) ? 0 : 1;
                }
            }
            return Ok(new BsonDocument { { "n", matched }, { "nModified", modified } });
        }

        // "Array.$.Field" names the field of the array element that the filter's $elemMatch matched.
        private static void Apply(BsonDocument document, BsonDocument filter, BsonDocument update)
        {
            foreach (BsonElement operation in update)
            {
                foreach (BsonElement field in operation.Value.AsBsonDocument)
                {
                    BsonDocument target = document;
                    string name = field.Name;
                    int positional = name.IndexOf(".$.");
                    if (positional > 0)
                    {
                        string arrayName = name.Substring(0, positional);
                        target = ElementMatching(document, arrayName, filter[arrayName]["$elemMatch"].AsBsonDocument);
                        name = name.Substring(positional + 3);
                    }
                    if (operation.Name == "$set")
                    {
                        target[name] = field.Value;
                    }
                    else if (operation.Name == "$inc")
                    {
                        BsonValue current = target.GetValue(name, 0);
                        target[name] = current.IsInt32 && field.Value.IsInt32
                            ? (BsonValue)(current.AsInt32 + field.Value.AsInt32)
                            : current.ToInt64() + field.Value.ToInt64();
                    }
                    else if (operation.Name == "$push")
                    {
                        ArrayField(target, name).Add(field.Value);
                    }
                    else if (operation.Name == "$pull")
                    {
                        BsonArray items = ArrayField(target, name);
                        // $pull removes only embedded documents that match the value as a filter,
                        // whereas a real MongoDB server can also pull plain values.
                        foreach (BsonDocument item in items.OfType<BsonDocument>().Where(i => Matches(i, field.Value.AsBsonDocument)).ToList())
                        {
                            items.Remove(item);
                        }
                    }
                    else
                    {
                        throw new NotSupportedException("unsupported update operator: " + operation.Name);
                    }
                }
            }
        }

        // Updates the first matching document, or with upsert a new one made of the filter's
        // fields, and answers it as it is after the update when "new" is set, else as it was.
        private static BsonDocument FindAndModify(List<BsonDocument> documents, BsonDocument command)
        {
            BsonDocument filter = command.GetValue("query", new BsonDocument()).AsBsonDocument;
            // Sort and fields are ignored here: the first match in insertion order is taken, and
            // the whole document is returned.
            BsonDocument document = documents.FirstOrDefault(d => Matches(d, filter));
            BsonValue before = document == null ? BsonNull.Value : document.DeepClone();
            if (document == null && command.GetValue("upsert", false).ToBoolean())
            {
                document = new BsonDocument("_id", ObjectId.GenerateNewId()).Merge(filter);
                documents.Add(document);
            }
            if (document != null)
            {
                Apply(document, filter, command["update"].AsBsonDocument);
            }
            return Ok(new BsonDocument
            {
                { "lastErrorObject", new BsonDocument { { "n", document == null ? 0 : 1 }, { "updatedExisting", !before.IsBsonNull } } },
                { "value", command.GetValue("new", false).ToBoolean() && document != null ? document : before }
            });
        }

        private static BsonDocument Delete(List<BsonDocument> documents, BsonArray deletes)
        {
            int removed = 0;
            foreach (BsonDocument delete in deletes)
            {
                List<BsonDocument> found = documents.Where(d => Matches(d, delete["q"].AsBsonDocument)).ToList();
                foreach (BsonDocument document in delete["limit"].ToInt32() == 1 ? found.Take(1) : found)
                {
                    documents.Remove(document);
                    removed++;
                }
            }
            return Ok(new BsonDocument("n", removed));
        }

        // The count that CountDocuments asks for: [{ $match: filter }, { $group: { _id: 1, n: { $sum: 1 } } }].
        private BsonDocument Aggregate(string ns, BsonArray pipeline)
        {
            IEnumerable<BsonDocument> results = Collection(ns);
            foreach (BsonDocument stage in pipeline)
            {
                BsonElement step = stage.GetElement(0);
                if (step.Name == "$match")
                {
                    results = results.Where(d => Matches(d, step.Value.AsBsonDocument)).ToList();
                }
                else if (step.Name == "$group" && step.Value[1] == new BsonDocument("$sum", 1))
                {
                    int count = results.Count();
                    results = count == 0 ? new List<BsonDocument>() : new List<BsonDocument>
                    {
                        new BsonDocument { { "_id", step.Value["_id"] }, { step.Value.AsBsonDocument.GetElement(1).Name, count } }
                    };
                }
                else
                {
                    throw new NotSupportedException("unsupported pipeline stage: " + step.Name);
                }
            }
            return Cursor(ns, results);
        }
    }
}
