/*
 * One benchmark worker that times create, read and update workloads against its own collection and
 * reports each timing to the shared results document. The constructor fixes the target database
 * and collection from the language and thread number. run then executes the selected sections in
 * create, read, update order, because read and update scan whatever create left in the collection.
 * Create and update queue write models in the bulk list and flush them through processBatch every
 * batchSize records and once more at the end. The list is cleared after each successful flush, and
 * a failed flush ends the process.
 */
using MongoDB.Driver;
using MongoDB.Bson;
using System;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

namespace DrvMarkCSharp
{
    class SingleThreadTest
    {
        private bool verbose = true;
        private IMongoClient connection;
        private IMongoDatabase db;
        private IMongoDatabase logdb;
        private IMongoCollection<BsonDocument> collection;
        private int threadNum;
        private int numRecs;
        private int batchSize = 1000;
        /// <summary>
        /// Pending write models, shared by runCreate and runUpdate. The list is empty after every
        /// successful flush, so one section's leftovers never carry into the next.
        /// </summary>
        List<WriteModel<BsonDocument>> bulk = new List<WriteModel<BsonDocument>>();
        private string language;
        private string testMode;
        private string section;

        public SingleThreadTest(int t, IMongoClient c, int n, string l, string m, string s)
        {
            this.threadNum = t;
            this.connection = c;
            this.numRecs = n;
            this.language = l;
            this.testMode = m;
            this.section = s;

            // All workers use the same database, drvmark-csharp with the default language, but
            // threadNum picks a separate collection, so parallel workers keep their data apart.
            this.db = connection.GetDatabase("drvmark-" + language);
            this.logdb = connection.GetDatabase("results");
            this.collection = db.GetCollection<BsonDocument>("records_" + threadNum);
        }

        /* method to run in its own thread */
        public void run()
        {
            if (section == "all" || section == "create")
            {
                this.runCreate();
            }
            if (section == "all" || section == "read")
            {
                this.runRead();
            }
            if (section == "all" || section == "update")
            {
                this.runUpdate();
            }
        }

        private void runRead()
        {
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            var cursor = collection.Find(new BsonDocument()).ToCursor();
            double sum=0;
            while (cursor.MoveNext())
            {
                var batch = cursor.Current;
                foreach (var document in batch)
                {      
                    var arr = document.GetValue("arr").AsBsonArray;
                    // Element 10 of arr is the eleventh subdocument, and its subval2 holds a
                    // double. generateRecord stored π·ix·jy there, with ix left at 20 after its
                    // top-level loop, so every document adds about 628.32 (π·20·10).
                    sum += arr.ElementAt(10).AsBsonDocument.GetValue("subval2").AsDouble;
                    
                }
            }
            if (verbose) Console.WriteLine("Sum is " + sum);
            stopWatch.Stop();
            long msecs = stopWatch.ElapsedMilliseconds;
            // In parallel mode all workers write this same field, and $max keeps the slowest
            // worker's time.
            logResults(logdb, new BsonDocument(testMode + ".read", msecs));
        }

        /*
         * The workload where we iterate over the entire collection by natural order
         * and update each document.
         */
        private void runUpdate()
        {
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            var cursor = collection.Find(new BsonDocument()).ToCursor();
            int recnum = 0;
            while (cursor.MoveNext())
            {
                var batch = cursor.Current;
                foreach (var document in batch)
                {
                    recnum++;

                    // ToArray copies the elements first, so Set can change the document while the
                    // loop walks the copy. Only the top-level strings val0, val4, val8, val12 and
                    // val16 change; the arr array and _id are left as they are.
                    foreach (var element in document.ToArray())
                    {
                        if ((element.Name != "_id") && element.Value.IsString)
                        {
                            document.Set(element.Name, "" + element.Value + " (modified) ");
                        }
                    }
                    // The whole modified document replaces the stored one matched by _id. The _id
                    // is already a string, so the concatenation keeps the same key.
                    this.bulk.Add(new ReplaceOneModel<BsonDocument>(
                            new BsonDocument("_id", "" + document.GetValue("_id")), document));

                    // A full batch is flushed every 1000 records. The remainder is flushed after
                    // the loop, and processBatch returns true at once if nothing is left.
                    if (recnum % this.batchSize == 0)
                    {
                        if (processBatch(this.bulk)) {
                            bulk.Clear();
                            if (verbose) Console.WriteLine(recnum + " updated");
                        }
                        else
                        {
                            Console.WriteLine("Error in bulk load");
                            Environment.Exit(1);
                        }             
                    }
                }
            }
            if (processBatch(this.bulk))
            {
                bulk.Clear();
                if (verbose) Console.WriteLine(recnum + " updated");
            }
            else
            {
                Console.WriteLine("Error in bulk load");
                Environment.Exit(1);
            }
            stopWatch.Stop();
            long msecs = stopWatch.ElapsedMilliseconds;
            logResults(logdb, new BsonDocument(testMode + ".update", msecs));
        }

        /*
         * the workload where we create a collection that will be used in all subsequent
         * tests
         */
        private void runCreate()
        {
            // The drop runs before the stopwatch starts, so it is not timed. Each create then
            // begins with an empty collection, and its inserts cannot meet _id values left from an
            // earlier run.
            this.collection.Database.DropCollection(this.collection.CollectionNamespace.CollectionName);
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            int recnum;
            for (recnum = 1; recnum <= this.numRecs; recnum++)
            {
                var document = generateRecord(recnum);
                this.bulk.Add(new InsertOneModel<BsonDocument>(document));

                if (recnum % this.batchSize == 0)
                {
                    if (processBatch(this.bulk))
                    {
                        bulk.Clear();
                        if (verbose) Console.WriteLine(recnum + " inserted");
                    }
                    else
                    {
                        Console.WriteLine("Error in bulk load");                                               
                        Environment.Exit(1);                       
                     }
                }
            }
            if (processBatch(this.bulk))
            {
                bulk.Clear();
                // After the loop recnum is numRecs + 1, hence the minus one.
                if (verbose) Console.WriteLine((recnum - 1) + " inserted");
            }
            else
            {
                Console.WriteLine("Error in bulk load");
                Environment.Exit(1);
            }
            stopWatch.Stop();
            long msecs = stopWatch.ElapsedMilliseconds;
            logResults(logdb, new BsonDocument().Add(testMode + ".create", msecs));
        }

        /// <summary>
        /// Writes one batch with up to 10 attempts and returns whether it counts as written; an
        /// empty list succeeds at once. A bulk write error on the first attempt fails the batch. On
        /// a later attempt, errors that are all duplicate keys count as success, since an earlier
        /// attempt may already have inserted part of the batch. Any other MongoException waits 500
        /// ms and tries again, so ten such failures in a row return false.
        /// </summary>
        bool processBatch(List<WriteModel<BsonDocument>> records)
        {
            bool abort = false;
            bool success = false;
            int retrycount = 0;
            int maxretry = 10;
            while (!abort && !success && retrycount < maxretry)
            {
                retrycount++;
                if (records.Count == 0)
                    return true;
                try
                {
                    // Ordered writes stop at the first failing document, so the models after it in
                    // the batch are not attempted.
                    this.collection.BulkWrite(records, new BulkWriteOptions { IsOrdered = true });
                    success = true;
                }
                catch (MongoBulkWriteException writeEx)
                {
                    if (retrycount == 1)
                    {
                        abort = true;
                    }
                    else
                    {
                        foreach (var err in writeEx.WriteErrors)
                        {
                            if (err.Category != ServerErrorCategory.DuplicateKey)
                            {
                                Console.WriteLine(err.Message);
                                abort = true;
                                break;
                            }
                        }
                    }

                    if (!abort)
                    {
                        // better to have written 900k docs then none; ignore dup key error
                        success = true;
                    }
                }
                catch (MongoException mex)
                {
                    // likely to be a timeout - try waiting a short time
                    try
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                    catch(Exception ex)
                    {
                        Console.Write(ex.StackTrace);
                        abort = true;
                    }
                    Console.WriteLine("Error: " + mex.Message);
                }
            }          
            return success;
        }

        /*
         * Generate a record with the appropriate number of fields and array elements
         * with sufficient variety of value types
         */
        private BsonDocument generateRecord(int  recnum)
        {
            string valuePrefix = "val";
            // The _id pairs recnum % 256 with recnum; for example, 1000 gives "232-1000". The
            // recnum suffix keeps it unique within one collection.
            string id = (recnum % 256) + "-" + recnum;
            int arrayLength = 20;
            int numTopFields = 20;
            int subSize = 10;

            var topDocument = new BsonDocument();
            topDocument.Add("_id", id);

            int ix;
            for (ix = 0; ix < numTopFields; ix++)
            {
                String key = valuePrefix + ix;
                // Top-level fields cycle through four types by ix % 4: a string, a DateTime of
                // ix·recnum ticks, the double π·ix and the long recnum+ix. For recnum 5, val3 is
                // 8.
                switch (ix % 4 )
                {
                    case 0:
                        topDocument.Add(key, "Lorem ipsum dolor sit amet, consectetur adipiscing elit.");
                        break;
                    case 1:
                        topDocument.Add(key, new DateTime(ix * recnum));
                        break;
                    case 2:
                        topDocument.Add(key, 3.141592653589793 * ix);
                        break;
                    default:
                        topDocument.Add(key, (long)(recnum + ix));
                        break;
                }
            }

            var arr = new BsonArray();
            // arr holds 20 subdocuments of 10 fields each, using the same four-way type cycle.
            // Here ix is 20, the value left by the loop above, so the subval values vary only with
            // recnum and jy.
            for (int jy = 0; jy < arrayLength; jy++)
            {
                var subdocument = new BsonDocument();
                for (int ky = 0; ky < subSize; ky++)
                {
                    String key = "subval" + ky;
                    switch (ky % 4)
                    {
                        case 0:
                            subdocument.Add(key, "Nunc finibus pretium dignissim. Aenean ut nisi finibus");
                            break;
                        case 1:
                            subdocument.Add(key, new DateTime(ix * recnum * jy));
                            break;
                        case 2:
                            subdocument.Add(key, 3.141592653589793 * ix * jy);
                            break;
                        default:
                            subdocument.Add(key, (long)(recnum + ix * jy));
                            break;
                    }
                }

                arr.Add(subdocument);
            }
            topDocument.Add("arr", arr);
            return topDocument;
        }


        /// <summary>
        /// The same $max upsert as the static version in DrvMarkCSharpSync: the field is created
        /// when absent and otherwise only ever raised.
        /// </summary>
        void logResults(IMongoDatabase logdb, BsonDocument updateobj)
        {
            var collection = logdb.GetCollection<BsonDocument>("driver");
            collection.UpdateOne(
                new BsonDocument("_id", language),
                new BsonDocument("$max", updateobj),
                new UpdateOptions { IsUpsert = true });
        }
    }
}
