/*
 * Starts a MongoStub on a free port, runs SingleThreadTest against it through one shared client,
 * then reads back the records it wrote and the timings it stored in results.driver. All tests
 * share that client and server, so each keeps to its own database name, thread number or timing
 * field: the first test uses thread 0 and the linear field, the second uses threads 1 and 2 and
 * the parallel field, and the third uses its own language key.
 */
using MongoDB.Driver;
using MongoDB.Bson;
using System.Linq;
using System.Threading;
using Xunit;

namespace DrvMarkCSharp.Tests
{
    public class SingleThreadTestTests
    {
        static IMongoClient client = new MongoClient("mongodb://127.0.0.1:" + MongoStub.MongoStub.Start(0));

        static BsonDocument results(string language)
        {
            return client.GetDatabase("results").GetCollection<BsonDocument>("driver").Find(new BsonDocument("_id", language)).First();
        }

        /* every record created, then modified in its string fields only */
        static void assertRecords(string language, int threadNum, int n)
        {
            var records = client.GetDatabase("drvmark-" + language).GetCollection<BsonDocument>("records_" + threadNum).Find(new BsonDocument()).ToList();
            // The ids are compared in order, so record r must be stored as (r % 256) + "-" + r;
            // record 300, for example, is "44-300".
            Assert.Equal(Enumerable.Range(1, n).Select(r => (r % 256) + "-" + r), records.Select(r => r["_id"].AsString));
            foreach (var record in records)
            {
                long recnum = long.Parse(record["_id"].AsString.Split('-')[1]);
                Assert.Equal("Lorem ipsum dolor sit amet, consectetur adipiscing elit. (modified) ", record["val0"]);
                // The update step leaves val3 equal to the record number plus 3, so record 7 holds
                // 10 as a long.
                Assert.Equal(recnum + 3, record["val3"].AsInt64);
                Assert.Equal(3.141592653589793 * 2, record["val2"].AsDouble);
                Assert.Equal("Nunc finibus pretium dignissim. Aenean ut nisi finibus", record["arr"][10]["subval0"]);
            }
        }

        [Fact]
        public void LinearRunCreatesReadsAndUpdatesRecords()
        {
            new SingleThreadTest(0, client, 2500, "csharp", "linear", "all").run();

            assertRecords("csharp", 0, 2500);
            Assert.Equal(new[] { "create", "read", "update" }, results("csharp")["linear"].AsBsonDocument.Names.OrderBy(name => name));
        }

        [Fact]
        public void ParallelRunGoesSectionBySection()
        {
            foreach (string section in new[] { "create", "read", "update" })
            {
                // Both threads run one section and are joined before the next section starts, so
                // every record exists before any read or update.
                var threads = Enumerable.Range(1, 2).Select(t => new Thread(new SingleThreadTest(t, client, 1200, "csharp", "parallel", section).run)).ToList();
                threads.ForEach(thread => thread.Start());
                threads.ForEach(thread => thread.Join());
            }

            assertRecords("csharp", 1, 1200);
            assertRecords("csharp", 2, 1200);
            Assert.Equal(new[] { "create", "read", "update" }, results("csharp")["parallel"].AsBsonDocument.Names.OrderBy(name => name));
        }

        [Fact]
        public void TimingsAreStoredWithMax()
        {
            // A stored create time of long.MaxValue can never be exceeded, so it must survive the
            // run unchanged. An update time of -1 is below any measured time, so it must be
            // replaced. Read is absent, so it must be added.
            var stored = new BsonDocument { { "_id", "max" }, { "linear", new BsonDocument { { "create", long.MaxValue }, { "update", -1L } } } };
            client.GetDatabase("results").GetCollection<BsonDocument>("driver").InsertOne(stored);

            new SingleThreadTest(0, client, 10, "max", "linear", "all").run();

            var linear = results("max")["linear"];
            Assert.Equal(long.MaxValue, linear["create"].AsInt64);
            Assert.True(linear["update"].AsInt64 >= 0);
            Assert.True(linear["read"].AsInt64 >= 0);
        }
    }
}
