/*
 * Runs a MongoDB create, read and update benchmark and stores the elapsed times in the results
 * database. Main first clears this language's earlier results document. It then runs a
 * single-threaded pass over one collection. After that comes a multi-threaded pass, where several
 * workers each handle a share of the records in their own collection. Every pass and every worker
 * reports through an upsert that uses $max, so each stored timing is the largest value written for
 * that field.
 */
using MongoDB.Driver;
using MongoDB.Bson;
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

namespace DrvMarkCSharp
{
    class DrvMarkCSharpSync
    {
        static bool verbose = true;
        static int numRecords = 1000000;
        static string language = "csharp";
        static int batchSize = 1000;
        static int topFields = 20;
        static int arrObjSize = 10;
        static int arrSize = 20;
        static int nThreads = 4;
        static string[] sections = new string[] { "create", "read", "update" };

        static void Main(string[] args)
        {
            var logconnection = new MongoClient(getConnectionString());
            var logdb = logconnection.GetDatabase("results");
            var tests = logdb.GetCollection<BsonDocument>("driver");
            var filter = new BsonDocument { { "_id", language } };
            // The old document has to go first because logResults can only raise a field through
            // $max, so a larger value left from an earlier run would otherwise stay.
            tests.DeleteOne(filter);

            runSingleThreaded(logconnection, logdb);
            runMultiThreaded(logconnection, logdb);
        }

        static void runSingleThreaded(IMongoClient logconnection, IMongoDatabase logdb)
        {
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            // Thread number 0 selects collection records_0. Section "all" makes run do create,
            // read and update in that order on this one thread.
            SingleThreadTest task = new SingleThreadTest(0, logconnection, numRecords, language, "linear", "all");
            task.run();
            stopWatch.Stop();
            long msecs = stopWatch.ElapsedMilliseconds;
            var updateobj = new BsonDocument();
            updateobj.Add("linear.total", msecs);
            logResults(logdb, updateobj);
        }

        static void runMultiThreaded(IMongoClient logconnection, IMongoDatabase logdb)
        {
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            foreach(string section in sections)
            {
                var threads = new List<Thread>();
                for (int i = 0; i < nThreads; i++)
                {
                    // Each worker gets numRecords / nThreads records, which is 250000 with the
                    // defaults, and its own collection, records_1 to records_4. Integer division
                    // drops any remainder.
                    SingleThreadTest task = new SingleThreadTest(i + 1, logconnection, numRecords / nThreads, language, "parallel", section);
                    var newthread = new Thread(new ThreadStart(task.run));
                    threads.Add(newthread);
                    newthread.Start();
                }

                // All workers are joined before the next section starts, so every collection is
                // fully created before any reads, and fully read before any updates.
                foreach (var aThread in threads)
                {
                    aThread.Join();
                }
            }
            stopWatch.Stop();
            long msecs = stopWatch.ElapsedMilliseconds;
            var updateobj = new BsonDocument();
            updateobj.Add("parallel.total", msecs);
            logResults(logdb, updateobj);
        }

        static void logResults(IMongoDatabase logdb, BsonDocument updateobj)
        {
            var collection = logdb.GetCollection<BsonDocument>("driver");
            collection.UpdateOne(
                new BsonDocument("_id", language),
                new BsonDocument("$max", updateobj),
                new UpdateOptions { IsUpsert = true });
        }

        static string getConnectionString()
        {
            string connectionString;
            try
            {
                // expects a one line text file containing the connection_string
                connectionString = File.ReadAllText("connection_string");
            }
            catch (Exception e)
            {
                Console.WriteLine("Cannot read file connection_string");
                // set connectionString here to the desired value:
                connectionString = "mongodb://localhost";
            }
            // TrimEnd strips the trailing newline that a text file usually ends with, which would
            // otherwise become part of the connection URI.
            connectionString = connectionString.TrimEnd();
            return connectionString;
        }
    }
}
