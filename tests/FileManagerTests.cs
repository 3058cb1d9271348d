/*
 * Tests the container-built file manager through a small app. FilesApp asks the container for the
 * manager in init() and starts it in start(). Each test builds a fresh temp folder with its own
 * dds_core.xml through NewApp. Files are written with put(), or dropped into the get folder and
 * handed batch by batch to an OnProcessing handler, and the test then polls until they land in the
 * dated backup or error folder. Other tests cover registration IDs, stopping without a start or a
 * parent, an app's stop past a failing child, the inactive wait and retries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Threading;
using System.Threading.Tasks;
using Spring.Context.Support;
using vs.com.dalbero.evdalor.telrerel.dci.ped;
using vs.com.dalbero.evdalor.telrerel.dci.ped.dds;
using vs.com.dalbero.evdalor.telrerel.dci.ped.impl;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;
using Xunit;

namespace DDSCore.Tests
{
    /// <summary>
    /// Plain data that put() writes and get() reads back; the first test checks that both fields
    /// survive the round trip.
    /// </summary>
    public class Lot
    {
        public string Id;
        public int Qty;
    }

    /// <summary>A small DDS app that takes its file manager from the container, as it does its status manager.</summary>
    public class FilesApp : DCIApplicationBase, IDCIApplication
    {
        public IDCIFileManager FM;
        /// <summary>
        /// Volatile because a test flips it while the file manager runs on threads of its own; the
        /// inactive test expects files to stay in get/ while it is true.
        /// </summary>
        public volatile bool Inactive;   // as when its status manager finds a peer of lower rank
        public new bool IsActive => !Inactive;

        public FilesApp(IDCIConfiguration idcic, IDCILog idcil) : base(idcic, idcil) { }

        public override bool init()
        {
            base.init();
            // The container builds the file manager with this app, the drives read from the
            // configuration and 1 as constructor arguments. Its init() result becomes the app's,
            // which NewApp asserts.
            FM = ContextRegistry.GetContext().GetObject("IDCIFileManager", new object[] { this, ConfigInfo.DriveInfoMap.Values, 1 }) as IDCIFileManager;
            return ((IDCITask)FM).init();
        }

        public override bool start()
        {
            base.start();
            return ((IDCITask)FM).start();
        }
    }

    /// <summary>A task of an app that does nothing; a BadChild's stop() fails as that of a child whose domain is gone.</summary>
    public class LoneTask : DCITaskBase
    {
        public LoneTask(IDCIApplication idcia) : base(idcia) { }
        public override bool init() => true;
        public override bool start() => true;
    }

    public class BadChild : LoneTask
    {
        public BadChild(IDCIApplication idcia) : base(idcia) { }
        /// <summary>
        /// Throws on every call, so a test can check that the app's stop still reaches its other
        /// children.
        /// </summary>
        public override void stop() => throw new RemotingException("Request for the permanent object failed.");
    }

    public class FileManagerTests
    {
        /// <summary>
        /// Name of the dated subfolder, eight digits as yyyyMMdd, that the tests look for under
        /// backup/ and error/; it is computed once for the whole class.
        /// </summary>
        static readonly string TODAY = DateTime.Now.ToString("yyyyMMdd");

        /// <summary>A new folder and an app on it; drive D1 has all four folders, D2 only a put folder.</summary>
        static FilesApp NewApp(out string d, int nBatchQty)
        {
            // The trailing slash lets the tests append folder and file names directly, and it ends
            // every folder path written into the XML below.
            d = Path.Combine(Path.GetTempPath(), $"dds_fm_{Guid.NewGuid():N}") + "/";
            foreach (string s in new[] { "get", "put", "put2", "backup", "error" }) Directory.CreateDirectory(d + s);
            // D1 has every folder kind, with the given batch size and the xml pattern, while D2
            // has only a put folder. A put() without a drive therefore reaches put/ and put2/,
            // while gets run on D1 alone.
            File.WriteAllText(d + "dds_core.xml", $@"<dds_core><application><name>EQ_files</name><rank>1</rank><factory>FAB1</factory><log_level>5</log_level></application>
<file_access><drives>
  <drive><id>D1</id><folder><get file_pattern='xml' batch_qty='{nBatchQty}'>{d}get/</get><put>{d}put/</put><backup>{d}backup/</backup><error>{d}error/</error></folder></drive>
  <drive><id>D2</id><folder><put>{d}put2/</put></folder></drive>
</drives></file_access></dds_core>");
            var ddsc = new DDSConfiguration(new XMLReaderHelper(d + "dds_core.xml", null));
            var app = new FilesApp(ddsc, (IDCILog)TestContainer.Context.GetObject("IDCILog"));
            Assert.True(app.init());
            return app;
        }

        /// <summary>Drops files into a folder whole, as another program would.</summary>
        static void Drop(string sDir, params string[] asName)
        {
            foreach (string s in asName)
            {
                // Written under a .tmp name and then renamed, so the file appears under its final
                // name only once it is complete.
                File.WriteAllText(sDir + s + ".tmp", $"<Lot><Id>{s}</Id></Lot>");
                File.Move(sDir + s + ".tmp", sDir + s);
            }
        }

        static void WaitUntil(Func<bool> f)
        {
            // Polls every 100 ms and fails the test once 30 s pass without f() turning true.
            for (var sw = Stopwatch.StartNew(); !f(); Thread.Sleep(100))
                Assert.True(sw.Elapsed < TimeSpan.FromSeconds(30), "timed out");
        }

        /// <summary>
        /// Sorted, so assertions can compare arrays; a missing folder, such as a dated one not yet
        /// created, yields an empty array.
        /// </summary>
        static string[] Names(string sDir) =>
            Directory.Exists(sDir) ? Directory.GetFiles(sDir).Select(Path.GetFileName).OrderBy(s => s).ToArray() : new string[0];

        [Fact]
        public void DDS_app_puts_gets_and_processes_files_in_batches()
        {
            FilesApp app = NewApp(out string d, 2);

            Assert.True(app.FM.put(new Lot { Id = "L1", Qty = 3 }, "LOT"));
            // One put without a drive name wrote the same file into both drives' put folders. Its
            // name is the prefix, the date, a nine-digit number and "_00".
            string sName = Assert.Single(Names(d + "put/"));
            Assert.Matches(@"^LOT_\d{8}_\d{9}_00\.xml$", sName);
            Assert.Equal(new[] { sName }, Names(d + "put2/"));
            var lot = (Lot)app.FM.get(d + "put2/" + sName, typeof(Lot));
            Assert.Equal("L1", lot.Id);
            Assert.Equal(3, lot.Qty);

            var lBatches = new List<string>();
            app.FM.OnProcessing += (oSender, dicArg) =>
            {
                // Each batch arrives as a work folder inside get/ named after the app's ID and a
                // dot; the drive's id arrives as "sBoxName".
                var di = (DirectoryInfo)oSender;
                Assert.Equal(d + "get", di.Parent.FullName);
                Assert.StartsWith(app.ID + ".", di.Name);
                lBatches.Add(dicArg["sBoxName"] + ":" + string.Join(",", Names(di.FullName + "/")));
                return true;
            };
            Drop(d + "get/", "a.xml", "b.xml", "c.xml");
            app.start();
            // Done once all three files are backed up and no work folder is left in get/.
            WaitUntil(() => Names(d + "backup/" + TODAY).Length == 3 && Directory.GetDirectories(d + "get").Length == 0);

            // With batch_qty 2, the dropped files a, b and c go out as a two-file batch followed
            // by a one-file batch.
            Assert.Equal(new[] { "D1:a.xml,b.xml", "D1:c.xml" }, lBatches);
            Assert.Empty(Names(d + "get/"));
            Assert.False(Directory.Exists(d + "error/" + TODAY));

            var sw = Stopwatch.StartNew();
            var idcit = (IDCITask)app.FM;
            idcit.stop();
            // Stop must return within 5 s and unregister the task from the app.
            Assert.True(sw.Elapsed < TimeSpan.FromSeconds(5), "stop() took " + sw.Elapsed);
            Assert.Null(app.getRegisteredTask(idcit.TaskRegID));
        }

        [Fact]
        public void A_second_file_manager_of_one_app_gets_its_own_id_and_stops_alone()
        {
            FilesApp app = NewApp(out string d, 1);
            var idcitFirst = (IDCITask)app.FM;
            var idcitSecond = (IDCITask)TestContainer.Context.GetObject("IDCIFileManager", new object[] { app, app.ConfigInfo.DriveInfoMap.Values, 1 });

            // The app's second file manager takes the first one's registration ID with "(1)"
            // added, and stopping it leaves the first one registered.
            Assert.Equal(idcitFirst.TaskRegID + "(1)", idcitSecond.TaskRegID);
            Assert.True(idcitSecond.init() && idcitSecond.start());
            idcitSecond.stop();
            Assert.Same(idcitFirst, app.getRegisteredTask(idcitFirst.TaskRegID));
            Assert.Null(app.getRegisteredTask(idcitSecond.TaskRegID));
        }

        [Fact]
        public void A_failed_batch_is_copied_to_the_error_folder()
        {
            FilesApp app = NewApp(out string d, 1);
            app.FM.OnProcessing += (oSender, dicArg) =>
            {
                // With batch_qty 1, each work folder holds exactly one file.
                string sName = Names(((DirectoryInfo)oSender).FullName + "/")[0];
                // A handler that throws and one that returns false both send the batch to the
                // error folder; only "good.xml" returns true.
                if (sName == "boom.xml") throw new InvalidOperationException("boom");
                return sName == "good.xml";
            };
            Drop(d + "get/", "bad.xml", "boom.xml", "good.xml");
            app.start();
            WaitUntil(() => Names(d + "error/" + TODAY).Length + Names(d + "backup/" + TODAY).Length == 3 && Directory.GetDirectories(d + "get").Length == 0);
            ((IDCITask)app.FM).stop();

            Assert.Equal(new[] { "bad.xml", "boom.xml" }, Names(d + "error/" + TODAY));
            Assert.Equal(new[] { "good.xml" }, Names(d + "backup/" + TODAY));
        }

        [Fact]
        public void Put_with_a_box_name_writes_only_into_that_drive()
        {
            FilesApp app = NewApp(out string d, 1);
            // With "{0}-{1}", put's trailing arguments "A" and 7 become the name's prefix "A-7".
            app.FM.FilenameFormat = "{0}-{1}";

            Assert.True(app.FM.put("D2", new Lot { Id = "L2" }, "A", 7));
            Assert.Matches(@"^A-7_\d{8}_\d{9}_00\.xml$", Assert.Single(Names(d + "put2/")));
            Assert.Empty(Names(d + "put/"));
            // An unknown drive id makes put() return false and write nothing.
            Assert.False(app.FM.put("D9", new Lot { Id = "L3" }));
            Assert.Single(Names(d + "put2/"));
        }

        [Fact]
        public void A_task_stops_on_the_thread_that_made_it_and_without_a_parent()
        {
            FilesApp app = NewApp(out string d, 1);
            var idcit = (IDCITask)app.FM;   // made on this thread and not started
            var sw = Stopwatch.StartNew();
            // The file manager was never started, yet stop must still finish within 5 s and
            // unregister it.
            idcit.stop();
            Assert.True(sw.Elapsed < TimeSpan.FromSeconds(5), "stop() took " + sw.Elapsed);
            Assert.Null(app.getRegisteredTask(idcit.TaskRegID));
            // A task without a parent app must stop without throwing.
            new LoneTask(null).stop();
        }

        [Fact]
        public void An_app_stops_its_other_children_past_one_whose_stop_fails()
        {
            FilesApp app = NewApp(out string d, 1);
            new BadChild(app);
            var idcit = new LoneTask(app);
            // app.stop() must not throw although BadChild's stop does, and it must still
            // unregister the LoneTask.
            app.stop();
            Assert.Null(app.getRegisteredTask(idcit.TaskRegID));
        }

        [Fact]
        public void Files_wait_while_the_app_is_inactive_and_are_processed_once_it_is_active()
        {
            FilesApp app = NewApp(out string d, 1);
            app.FM.OnProcessing += (oSender, dicArg) => true;
            // Set before start, so the first look at the app already finds it inactive.
            app.Inactive = true;
            Drop(d + "get/", "a.xml");
            app.start();
            // A second with the file still in get/ shows that nothing was picked up while the app
            // was inactive.
            Thread.Sleep(1000);
            Assert.Equal(new[] { "a.xml" }, Names(d + "get/"));
            app.Inactive = false;
            WaitUntil(() => Names(d + "backup/" + TODAY).Length == 1);
        }

        [Fact]
        public void Put_fails_on_a_value_it_cannot_write_and_on_a_target_it_cannot_reach()
        {
            FilesApp app = NewApp(out string d, 1);
            // Run as a task so that a put() that hangs fails the test after 10 s instead of
            // blocking it. The dictionary value is expected to make put() throw.
            Task<bool> t = Task.Run(() => app.FM.put(new Dictionary<string, int>(), "LOT"));
            Assert.True(((IAsyncResult)t).AsyncWaitHandle.WaitOne(10000), "put() did not return");
            Assert.NotNull(t.Exception);

            Directory.Delete(d + "put2");
            // A plain file where D2's put folder should be makes the write to that drive fail, so
            // put() returns false.
            File.WriteAllText(d + "put2", "");   // a file where drive D2's folder should be
            Assert.False(app.FM.put(new Lot { Id = "L4" }, "LOT"));
        }

        [Fact]
        public void Every_file_of_a_failed_batch_is_copied_to_the_error_folder()
        {
            FilesApp app = NewApp(out string d, 2);
            // With batch_qty 2, both files share one failed batch, and both must reach error/.
            app.FM.OnProcessing += (oSender, dicArg) => false;
            Drop(d + "get/", "a.xml", "b.xml");
            app.start();
            WaitUntil(() => Names(d + "error/" + TODAY).Length == 2);
        }

        [Fact]
        public void A_batch_that_the_handler_asks_to_retry_is_processed_again()
        {
            FilesApp app = NewApp(out string d, 1);
            int n = 0;
            app.FM.OnProcessing += (oSender, dicArg) => {
                // The first call (n is 0) asks for a retry by setting NeedRetry and throwing; the
                // second returns true, so the file ends up in backup/.
                if (n++ > 0) return true;
                dicArg["NeedRetry"] = true;
                throw new TimeoutException();
            };
            Drop(d + "get/", "r.xml");
            app.start();
            WaitUntil(() => Names(d + "backup/" + TODAY).Length == 1);
        }
    }
}
