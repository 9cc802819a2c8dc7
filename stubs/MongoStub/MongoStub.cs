/*
 * MongoStub: a stand-in for a MongoDB server, for machines that have none.
 * An in-memory server on 127.0.0.1 that speaks the MongoDB wire protocol
 * (an OP_QUERY handshake, then OP_MSG) with the commands that DrvMarkCSharp
 * sends: hello/isMaster, drop, insert, update (replacement or $max, upsert),
 * delete, find and getMore. Documents are kept as their BSON bytes; nothing
 * is written to disk.
 */
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MongoStub
{
    public class MongoStub
    {
        class Collection
        {
            public List<byte[]> docs = new List<byte[]>();
            public Dictionary<BsonValue, int> ids = new Dictionary<BsonValue, int>();
        }

        class Cursor
        {
            public Collection coll;
            public BsonDocument filter;
            public string ns;
            public int pos;
        }

        static Dictionary<string, Collection> collections = new Dictionary<string, Collection>();
        static Dictionary<long, Cursor> cursors = new Dictionary<long, Cursor>();
        static long lastCursor = 0;

        static void Main(string[] args)
        {
            int port = Start(args.Length > 0 ? int.Parse(args[0]) : 27017);
            Console.WriteLine("MongoStub listening on 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }

        /* starts listening on 127.0.0.1 (port 0: a free one) and returns the port */
        public static int Start(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /* one thread a connection: read a message, run its command, answer */
        static void serve(TcpClient client)
        {
            var stream = client.GetStream();
            var header = new byte[16];
            var body = new byte[0];
            var output = new MemoryStream();
            try
            {
                while (true)
                {
                    stream.ReadExactly(header);
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header) - 16;
                    int requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                    int opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                    if (body.Length < length)
                    {
                        body = new byte[length];
                    }
                    stream.ReadExactly(body, 0, length);
                    BsonDocument command;
                    if (opCode == 2004)
                    {
                        // OP_QUERY: flags, collection name, skip, numberToReturn, command
                        command = BsonSerializer.Deserialize<BsonDocument>(slice(body, Array.IndexOf(body, (byte)0, 4) + 9));
                    }
                    else
                    {
                        command = readMessage(body, length);
                    }
                    BsonDocument reply;
                    lock (collections)
                    {
                        // Any exception thrown while running a command ends in the catch below and
                        // closes the connection, for example a missing field in a statement or an
                        // unknown cursor id in getMore. A MongoDB server instead answers with ok 0
                        // and an error code, such as CursorNotFound for the cursor case.
                        reply = run(command);
                    }
                    send(stream, output, requestId, opCode == 2004 ? 1 : 2013, reply);
                }
            }
            catch (Exception)
            {
                client.Close();
            }
        }

        static byte[] slice(byte[] buffer, int p)
        {
            return buffer.AsSpan(p, BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(p))).ToArray();
        }

        /* OP_MSG: flagBits, then sections: kind 0 is the command, kind 1 a sequence of its documents */
        static BsonDocument readMessage(byte[] body, int length)
        {
            BsonDocument command = null;
            var sequences = new BsonDocument();
            int p = 4;
            while (p < length)
            {
                byte kind = body[p++];
                int size = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(p));
                if (kind == 0)
                {
                    command = BsonSerializer.Deserialize<BsonDocument>(slice(body, p));
                }
                else
                {
                    int zero = Array.IndexOf(body, (byte)0, p + 4);
                    var documents = new BsonArray();
                    for (int d = zero + 1; d < p + size; )
                    {
                        var bytes = slice(body, d);
                        documents.Add(new RawBsonDocument(bytes));
                        d += bytes.Length;
                    }
                    sequences.Add(Encoding.UTF8.GetString(body, p + 4, zero - p - 4), documents);
                }
                p += size;
            }
            return command.AddRange(sequences);
        }

        static void send(Stream stream, MemoryStream output, int responseTo, int opCode, BsonDocument reply)
        {
            output.SetLength(0);
            var writer = new BinaryWriter(output);
            writer.Write(new byte[16]);
            if (opCode == 1)
            {
                // OP_REPLY: responseFlags, cursorID, startingFrom, numberReturned
                writer.Write(0);
                writer.Write(0L);
                writer.Write(0);
                writer.Write(1);
            }
            else
            {
                // OP_MSG: flagBits, one section of kind 0
                writer.Write(0);
                writer.Write((byte)0);
            }
            var bsonWriter = new BsonBinaryWriter(output);
            BsonSerializer.Serialize(bsonWriter, reply);
            bsonWriter.Flush();
            int length = (int)output.Length;
            output.Position = 0;
            writer.Write(length);
            writer.Write(0);
            writer.Write(responseTo);
            writer.Write(opCode);
            stream.Write(output.GetBuffer(), 0, length);
        }

        static BsonDocument run(BsonDocument command)
        {
            string name = command.GetElement(0).Name;
            string ns = command.GetValue("$db", "admin") + "." + command[0];
            if (!collections.ContainsKey(ns) && new[] { "insert", "update", "delete", "find" }.Contains(name))
            {
                collections[ns] = new Collection();
            }
            var coll = collections.GetValueOrDefault(ns);
            switch (name)
            {
                case "isMaster":
                case "hello":
                    return new BsonDocument
                    {
                        { "isWritablePrimary", true }, { "ismaster", true }, { "helloOk", true },
                        { "maxBsonObjectSize", 16777216 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                        { "localTime", DateTime.UtcNow }, { "logicalSessionTimeoutMinutes", 30 },
                        { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "ok", 1 }
                    };
                case "drop":
                    collections.Remove(ns);
                    return new BsonDocument("ok", 1);
                case "insert":
                    return insert(coll, ns, command["documents"].AsBsonArray);
                case "update":
                    return update(coll, command["updates"].AsBsonArray);
                case "delete":
                    int n = 0;
                    foreach (BsonDocument statement in command["deletes"].AsBsonArray)
                    {
                        foreach (int p in match(coll, statement["q"].AsBsonDocument, statement["limit"].ToInt32() != 1))
                        {
                            coll.ids.Remove(new RawBsonDocument(coll.docs[p])["_id"]);
                            coll.docs[p] = null;
                            n++;
                        }
                    }
                    return new BsonDocument { { "n", n }, { "ok", 1 } };
                case "find":
                    // Sort, projection, skip and limit in the find command are ignored here, and
                    // matching documents come back in insertion order. A MongoDB server applies
                    // them.
                    var cursor = new Cursor { coll = coll, filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument, ns = ns };
                    return batch(++lastCursor, cursor, "firstBatch", command);
                case "getMore":
                    return batch(command[0].ToInt64(), cursors[command[0].ToInt64()], "nextBatch", command);
                default:
                    return new BsonDocument { { "ok", 0 }, { "errmsg", "no such command: " + name }, { "code", 59 }, { "codeName", "CommandNotFound" } };
            }
        }

        /* ordered: stops at the first _id already there */
        static BsonDocument insert(Collection coll, string ns, BsonArray documents)
        {
            var reply = new BsonDocument("ok", 1);
            int n = 0;
            foreach (BsonDocument document in documents)
            {
                // A document without _id throws here, while a MongoDB server adds an ObjectId _id
                // itself.
                var id = document["_id"];
                if (coll.ids.ContainsKey(id))
                {
                    var error = new BsonDocument { { "index", n }, { "code", 11000 }, { "errmsg", "E11000 duplicate key error collection: " + ns + " dup key: { _id: " + id + " }" } };
                    reply.Add("writeErrors", new BsonArray { error });
                    break;
                }
                coll.ids[id] = coll.docs.Count;
                coll.docs.Add(document.ToBson());
                n++;
            }
            return reply.Add("n", n);
        }

        static BsonDocument update(Collection coll, BsonArray updates)
        {
            int n = 0;
            int modified = 0;
            var upserted = new BsonArray();
            for (int i = 0; i < updates.Count; i++)
            {
                var statement = updates[i].AsBsonDocument;
                var q = statement["q"].AsBsonDocument;
                var u = statement["u"].AsBsonDocument;
                var found = match(coll, q, statement.GetValue("multi", false).ToBoolean());
                foreach (int p in found)
                {
                    var updated = apply(coll.docs[p], u);
                    if (!updated.AsSpan().SequenceEqual(coll.docs[p]))
                    {
                        coll.docs[p] = updated;
                        modified++;
                    }
                    n++;
                }
                if (found.Count == 0 && statement.GetValue("upsert", false).ToBoolean())
                {
                    var id = q.GetValue("_id", ObjectId.GenerateNewId());
                    coll.ids[id] = coll.docs.Count;
                    coll.docs.Add(apply(new BsonDocument("_id", id).Merge(q, false).ToBson(), u));
                    upserted.Add(new BsonDocument { { "index", i }, { "_id", id } });
                    n++;
                }
            }
            var reply = new BsonDocument { { "n", n }, { "nModified", modified }, { "ok", 1 } };
            return upserted.Count == 0 ? reply : reply.Add("upserted", upserted);
        }

        /* a replacement keeps the _id; $max sets a dotted path when missing or smaller */
        static byte[] apply(byte[] stored, BsonDocument u)
        {
            if (!u.Names.Any(name => name.StartsWith("$")))
            {
                return new BsonDocument("_id", new RawBsonDocument(stored)["_id"]).Merge(u, true).ToBson();
            }
            // Of the update operators only $max is applied. Any other operator next to it is
            // ignored, and an update without $max throws. A MongoDB server also handles $set,
            // $inc, $unset and the rest.
            var doc = BsonSerializer.Deserialize<BsonDocument>(stored);
            foreach (var element in u["$max"].AsBsonDocument)
            {
                var path = element.Name.Split('.');
                var parent = doc;
                foreach (var key in path.SkipLast(1))
                {
                    if (!parent.Contains(key))
                    {
                        parent[key] = new BsonDocument();
                    }
                    parent = parent[key].AsBsonDocument;
                }
                if (!parent.Contains(path.Last()) || element.Value.CompareTo(parent[path.Last()]) > 0)
                {
                    parent[path.Last()] = element.Value;
                }
            }
            return doc.ToBson();
        }

        /* the positions of the documents equal to q in each of its fields, the first only unless many */
        static List<int> match(Collection coll, BsonDocument q, bool many)
        {
            var positions = Enumerable.Range(0, coll.docs.Count);
            if (q.Contains("_id"))
            {
                positions = coll.ids.TryGetValue(q["_id"], out int p) ? new[] { p } : new int[0];
            }
            return positions.Where(p => matches(coll.docs[p], q)).Take(many ? int.MaxValue : 1).ToList();
        }

        /// <summary>
        /// Each filter field is compared by whole-value equality at the top level only. Query
        /// operators such as $gt, dotted paths, and matching a single element of an array are not
        /// evaluated, unlike on a MongoDB server.
        /// </summary>
        static bool matches(byte[] stored, BsonDocument q)
        {
            var doc = stored == null ? null : new RawBsonDocument(stored);
            return doc != null && q.All(element => doc.Contains(element.Name) && doc[element.Name].Equals(element.Value));
        }

        static BsonDocument batch(long id, Cursor cursor, string name, BsonDocument command)
        {
            // Both first and later batches default to 101 documents here. A MongoDB server applies
            // that default only to the first batch and fills a getMore batch up to its size limit.
            int size = command.GetValue("batchSize", 101).ToInt32();
            var docs = cursor.coll.docs;
            var documents = new BsonArray();
            for (; documents.Count < size && cursor.pos < docs.Count; cursor.pos++)
            {
                if (matches(docs[cursor.pos], cursor.filter))
                {
                    documents.Add(new RawBsonDocument(docs[cursor.pos]));
                }
            }
            while (cursor.pos < docs.Count && !matches(docs[cursor.pos], cursor.filter))
            {
                cursor.pos++;
            }
            if (cursor.pos < docs.Count)
            {
                cursors[id] = cursor;
            }
            else
            {
                cursors.Remove(id);
                id = 0;
            }
            var result = new BsonDocument { { name, documents }, { "id", id }, { "ns", cursor.ns } };
            return new BsonDocument { { "cursor", result }, { "ok", 1 } };
        }
    }
}
