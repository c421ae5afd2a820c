/*
 * Exercises the service's jobs end to end through ServiceHarness: rules, included counts, backups,
 * restores, backup lists, revisions, backup sets, purges, error text and logged exceptions. Each
 * test builds its own harness, makes its files, runs the service calls the UI would run and then
 * checks return codes, the files on disk and the callbacks Callbacks received. A zero code means
 * success throughout, and a failing call is checked only for a code that is not zero. Two tests
 * also use the shared working folder, one for OLBUDebug.properties and remote_rules.txt and one
 * for the log, and one runs the host in a separate application domain.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading.Tasks;
using Xunit;

namespace IBuEngHost.Tests
{
    /// <summary>
    /// The service's jobs, called over WCF as the UI calls them, on files each test makes.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Asks the service how many files and bytes the rules in the harness's rules file include,
        /// acting for the test process, and asserts a zero code.
        /// </summary>
        private static ulong IncludedFiles(ServiceHarness h, out ulong bytes)
        {
            ulong files = 0;
            bytes = 0;
            Assert.Equal(0u, h.Service.WBuEngGetIncludedStat(h.Icl, ref files, ref bytes, h.UiProcessId));
            return files;
        }

        private static ulong IncludedFiles(ServiceHarness h)
        {
            ulong bytes;
            return IncludedFiles(h, out bytes);
        }

        [Fact]
        public void RulesAreAddedRemovedAndDeleted()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                string a = h.MakeFile("a.txt", "alpha");
                string b = h.MakeFile("b.txt", "bravo");
                string c = h.MakeFile("c.txt", "charlie");

                // Rules come in both ways, as a list through AddRules and singly through WRuleAdd
                // with flag 0, and the count must include all three files.
                Assert.Equal(0u, h.AddRules(a, b));
                Assert.Equal(0u, h.Service.WRuleAdd(0, c, h.Icl));
                Assert.Equal(3ul, IncludedFiles(h));

                // Removing b's rule leaves a and c, so the count drops from 3 to 2.
                Assert.Equal(0u, h.Service.WBuEngRuleRemove(b, h.Icl));
                Assert.Equal(2ul, IncludedFiles(h));
                // a rule that isn't there
                Assert.NotEqual(0u, h.Service.WBuEngRuleRemove(b, h.Icl));

                // Deleting all rules leaves nothing included, so the count is 0.
                Assert.Equal(0u, h.Service.WBuEngDeleteAllRules(h.Icl));
                Assert.Equal(0ul, IncludedFiles(h));
            }
        }

        [Fact]
        public void IncludedStatCountsWhatTheRulesIncludeAsTheCallingUser()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                string a = h.MakeFile("docs/a.txt", "alpha");
                string b = h.MakeFile("docs/sub/b.txt", "bravo!");
                string skipped = h.MakeFile("docs/skip/c.txt", "charlie");
                // The two paths are folders: docs, included with flag 0, and docs/skip, excluded
                // with flag 1.
                string[] paths = { Path.GetDirectoryName(a), Path.GetDirectoryName(skipped) };
                Assert.Equal(0u, h.Service.WRulesAdd(new[] { 0, 1 }, ref paths, h.Icl, 2));

                ulong bytes;
                // Only a and b count: "alpha" is 5 bytes and "bravo!" 6, so 11 bytes; c.txt under
                // docs/skip is left out by the second rule.
                Assert.Equal(2ul, IncludedFiles(h, out bytes));
                Assert.Equal(11ul, bytes);
                // The count call also reports each file it includes through the scan callback, so
                // exactly a and b arrive.
                h.Callbacks.WaitFor(() => h.Callbacks.Scanned.Count == 2);
                Assert.Equal(new[] { a, b }, h.Callbacks.Scanned.OrderBy(p => p));

                // without a UI process to act for, the service does not ask the engine
                ulong files = 0;
                // int.MaxValue is taken as an id with no running process behind it, and the
                // service answers 1.
                Assert.Equal(1u, h.Service.WBuEngGetIncludedStat(h.Icl, ref files, ref bytes, int.MaxValue));

                // nor for a process of another user than the caller
                ProcessStartInfo start = new ProcessStartInfo("setpriv", "--reuid=nobody --regid=nogroup --clear-groups sh -c 'echo; exec sleep 30'");
                start.UseShellExecute = false;
                start.RedirectStandardOutput = true;
                using (Process other = Process.Start(start))
                {
                    other.StandardOutput.ReadLine();
                    // The process exists but belongs to another user than the caller, so the
                    // service again answers 1.
                    Assert.Equal(1u, h.Service.WBuEngGetIncludedStat(h.Icl, ref files, ref bytes, other.Id));
                    other.Kill();
                }
            }
        }

        [Fact]
        public void BackupStoresTheIncludedFilesWithProgress()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                string a = h.MakeFile("a.txt", "alpha");
                string b = h.MakeFile("docs/b.txt", "bravo!");
                // One rule names a file and one a folder, so both a and docs/b.txt are included.
                Assert.Equal(0u, h.AddRules(a, Path.GetDirectoryName(b)));

                Assert.Equal(0u, h.Backup("set1"));

                // Three scans and three transfers: a, b and the rules file itself, which the
                // backup stores along with the files.
                h.Callbacks.WaitFor(() => h.Callbacks.Scanned.Count == 3 && h.Callbacks.Transfers == 3);
                Assert.Equal(new[] { a, b, h.Icl }.OrderBy(p => p), h.Callbacks.Scanned.OrderBy(p => p));
                ulong[] ids;
                byte[] deleted;
                // The stored list of set1 then holds the same three paths.
                Assert.Equal(new[] { a, b, h.Icl }.OrderBy(p => p), h.List("set1", false, out ids, out deleted).OrderBy(p => p));
            }
        }

        [Fact]
        public void BackupMovesRulesTheServiceCannotSeeToTheRemoteRules()
        {
            string properties = Path.Combine(OnlineBackupConstants.WorkingPath, "OLBUDebug.properties");
            string remoteRules = Path.Combine(OnlineBackupConstants.WorkingPath, "remote_rules.txt");
            // The properties file is read on every lookup, so writing it before the harness starts
            // changes this backup; the finally removes it so other tests run without it.
            File.WriteAllText(properties, "OnlyElevateShadowCopy=false\n");
            try
            {
                using (ServiceHarness h = new ServiceHarness())
                {
                    string a = h.MakeFile("a.txt", "alpha");
                    string b = h.MakeFile("b.txt", "bravo");
                    // The unseen path is never created, so the service cannot find it.
                    string unseen = Path.Combine(h.Root, "share", "c.txt");
                    Assert.Equal(0u, h.AddRules(a, unseen, b));

                    Assert.Equal(0u, h.Backup("set1"));

                    // The rule the service cannot see is moved into remote_rules.txt in the
                    // working folder.
                    Assert.Contains(unseen, File.ReadAllText(remoteRules));
                    // the user's rules are as they were, so the next backup moves it again
                    Assert.Contains(unseen, File.ReadAllText(h.Icl));
                    // A second backup with the rules unchanged must move the unseen rule again and
                    // still succeed.
                    Assert.Equal(0u, h.Backup("set1"));
                    Assert.Contains(unseen, File.ReadAllText(remoteRules));
                    ulong[] ids;
                    byte[] deleted;
                    string[] stored = h.List("set1", false, out ids, out deleted);
                    Assert.Contains(a, stored);
                    Assert.Contains(b, stored);
                    // The set holds the two real files and remote_rules.txt itself, which the
                    // backup stores too.
                    Assert.Contains(remoteRules, stored);
                }
            }
            finally
            {
                File.Delete(properties);
            }
        }

        [Fact]
        public async Task CancelStopsARunningRestore()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                // BackUpTwoFiles leaves a and b in set1 before any restore is tried.
                string[] files = h.BackUpTwoFiles();
                string a = files[0], b = files[1];
                // the restore reads its list from a pipe, so it waits there until the UI has cancelled
                string listFile = Path.Combine(h.Root, "list");
                Process.Start("mkfifo", listFile).WaitForExit();
                string target = Path.Combine(h.Root, "restored");

                // An empty file list makes the restore read its list from listFile; it runs on a
                // pool thread because it blocks until the list arrives.
                Task<uint> restore = Task.Run(() => h.Restore(new string[0], listFile, target, false, OverwriteStatus.Overwrite_Never));
                // Opening a FIFO for writing blocks until a reader has opened it, so past this
                // line the restore is already waiting on the list.
                using (StreamWriter list = new StreamWriter(new FileStream(listFile, FileMode.Open, FileAccess.Write)))
                {
                    // The cancel goes through the second channel, since the first is busy with the
                    // running restore call.
                    h.SecondCaller().WCancelBackupRestore();
                    list.Write(a + "\n" + b + "\n");
                }

                // The cancelled restore ends with a code that is not zero, and a.txt is never
                // written to the target.
                Assert.NotEqual(0u, await restore);
                Assert.False(File.Exists(Path.Combine(target, "a.txt")));
            }
        }

        [Fact]
        public void RestorePlacesFilesAsTheOverwriteChoiceSays()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                string[] files = h.BackUpTwoFiles();
                string a = files[0], b = files[1];
                string target = Path.Combine(h.Root, "restored");
                Directory.CreateDirectory(target);
                // A local a.txt with other content gives the overwrite choices something to decide
                // about.
                File.WriteAllText(Path.Combine(target, "a.txt"), "local");

                // Overwrite_Never keeps the local a.txt, restores b.txt, and reports the skipped
                // target through the failed-file callback.
                Assert.Equal(0u, h.Restore(new[] { a, b }, null, target, false, OverwriteStatus.Overwrite_Never));
                Assert.Equal("local", File.ReadAllText(Path.Combine(target, "a.txt")));
                Assert.Equal("bravo", File.ReadAllText(Path.Combine(target, "b.txt")));
                h.Callbacks.WaitFor(() => h.Callbacks.Failed.Contains(Path.Combine(target, "a.txt")));

                // Overwrite_Rename leaves the local file and writes the restored one as "a
                // (1).txt".
                Assert.Equal(0u, h.Restore(new[] { a }, null, target, false, OverwriteStatus.Overwrite_Rename));
                Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "a (1).txt")));
                Assert.Equal("local", File.ReadAllText(Path.Combine(target, "a.txt")));

                // Overwrite_NoPrompt replaces the local a.txt with the backed-up "alpha".
                Assert.Equal(0u, h.Restore(new[] { a }, null, target, false, OverwriteStatus.Overwrite_NoPrompt));
                Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "a.txt")));

                // an empty list takes the files from the list file, restored to where they were
                File.Delete(b);
                string listFile = Path.Combine(h.Root, "list.txt");
                File.WriteAllText(listFile, b + "\n");
                // An empty location sends the file back to its own path, which was deleted just
                // before.
                Assert.Equal(0u, h.Restore(new string[0], listFile, "", false, OverwriteStatus.Overwrite_Never));
                Assert.Equal("bravo", File.ReadAllText(b));

                // and with neither, there is nothing to restore
                Assert.NotEqual(0u, h.Restore(new string[0], "", target, false, OverwriteStatus.Overwrite_Never));
            }
        }

        [Fact]
        public void BackupListShowsDeletedFilesOnlyWhenAsked()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                string a = h.MakeFile("a.txt", "alpha");
                string b = h.MakeFile("b.txt", "bravo");
                // One rule covers the whole files folder, so b's deletion shows at the second
                // backup.
                Assert.Equal(0u, h.AddRules(Path.Combine(h.Root, "files")));
                Assert.Equal(0u, h.Backup("set1"));
                File.Delete(b);
                Assert.Equal(0u, h.Backup("set1"));

                ulong[] ids;
                byte[] deleted;
                // Without includeDeleted the list holds a and the rules file only, each with
                // deleted flag 0.
                Assert.Equal(new[] { a, h.Icl }.OrderBy(p => p), h.List("set1", false, out ids, out deleted).OrderBy(p => p));
                Assert.All(deleted, flag => Assert.Equal(0, flag));

                // With includeDeleted, b comes back as a third entry whose flag is 1.
                string[] all = h.List("set1", true, out ids, out deleted);
                Assert.Equal(3, all.Length);
                Assert.Equal(1, deleted[Array.IndexOf(all, b)]);

                // a deleted file comes back only with includeDeleted
                string target = Path.Combine(h.Root, "restored");
                // The restore of the deleted b succeeds with code 0 yet writes nothing.
                Assert.Equal(0u, h.Restore(new[] { b }, null, target, false, OverwriteStatus.Overwrite_Never));
                Assert.False(File.Exists(Path.Combine(target, "b.txt")));
                // The same restore with includeDeleted writes b.txt with its last content.
                Assert.Equal(0u, h.Restore(new[] { b }, null, target, true, OverwriteStatus.Overwrite_Never));
                Assert.Equal("bravo", File.ReadAllText(Path.Combine(target, "b.txt")));
            }
        }

        [Fact]
        public void EarlierRevisionsAreListedAndRestored()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                string a = h.MakeFile("a.txt", "first");
                h.MakeFile("b.txt", "bravo");
                Assert.Equal(0u, h.AddRules(Path.Combine(h.Root, "files")));
                Assert.Equal(0u, h.Backup("set1"));
                File.WriteAllText(a, "second version");
                Assert.Equal(0u, h.Backup("set1"));

                // Arrays of four slots, with count 4 as the capacity offered; the call sets count
                // to the revisions it found.
                long[] backupTimes = new long[4], modTimes = new long[4];
                uint[] revisions = new uint[4];
                ulong[] sizes = new ulong[4];
                int count = 4;
                Assert.Equal(0u, h.Service.WBuEngGetFileRevisionInfo(false, ServiceHarness.MachineId, "key", "127.0.0.1", 443, "set1",
                                                                     h.Store, h.Root, h.Root, "a.txt", Path.GetDirectoryName(a),
                                                                     ref backupTimes, ref revisions, ref modTimes, ref sizes, false, ref count));
                // Two backups of a give two revisions, numbered 1 and 2; the sizes are 5 for
                // "first" and 14 for "second version".
                Assert.Equal(2, count);
                Assert.Equal(new uint[] { 1, 2 }, revisions.Take(2));
                Assert.Equal(new ulong[] { 5, 14 }, sizes.Take(2));
                // Revisions come oldest first, so the first backup time is earlier.
                Assert.True(backupTimes[0] < backupTimes[1]);

                string[] names = { "a.txt" }, folders = { Path.GetDirectoryName(a) };
                // The revision is chosen by its backup time, here the first one; versions and ids
                // are filled in by the service.
                long[] times = { backupTimes[0] }, versions = new long[1];
                ulong[] ids = new ulong[1];
                string target = Path.Combine(h.Root, "restored");
                Assert.Equal(0u, h.Service.WBuEngRestoreEarlierRevision(false, ServiceHarness.MachineId, "key", "127.0.0.1", 443, "set1",
                                                                        h.Store, h.Root, h.Root, ref names, ref folders, ref times, ref ids,
                                                                        ref versions, 1, target, false,
                                                                        OverwriteStatus.Overwrite_Never, h.UiProcessId));
                // The restored file has the first content, with version 1 and a file id that is
                // not zero.
                Assert.Equal("first", File.ReadAllText(Path.Combine(target, "a.txt")));
                Assert.Equal(1L, versions[0]);
                Assert.NotEqual(0ul, ids[0]);

                // a file the set doesn't hold
                count = 4;
                Assert.NotEqual(0u, h.Service.WBuEngGetFileRevisionInfo(false, ServiceHarness.MachineId, "key", "127.0.0.1", 443, "set1",
                                                                        h.Store, h.Root, h.Root, "none.txt", Path.GetDirectoryName(a),
                                                                        ref backupTimes, ref revisions, ref modTimes, ref sizes, false, ref count));
            }
        }

        [Fact]
        public void BackupSetsOfTheMachineAreListed()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                h.BackUpTwoFiles();
                // set2 is backed up with the same rules, so the machine now has two sets.
                Assert.Equal(0u, h.Backup("set2"));

                string[] sets = null;
                int count = 0;
                Assert.Equal(0u, h.Service.WBuEngGetListOfBackupSets(false, ServiceHarness.MachineId, "key", "127.0.0.1", 443,
                                                                     h.Store, h.Root, h.Root, ref sets, ref count));
                // Sets come back by name in the order shown, with count 2.
                Assert.Equal(new[] { "set1", "set2" }, sets);
                Assert.Equal(2, count);

                // a machine without backups has no sets
                sets = null;
                Assert.Equal(0u, h.Service.WBuEngGetListOfBackupSets(false, "machine-2", "key", "127.0.0.1", 443,
                                                                     h.Store, h.Root, h.Root, ref sets, ref count));
                Assert.Null(sets);
                Assert.Equal(0, count);
            }
        }

        [Fact]
        public void PurgeRemovesFilesWithAllTheirRevisions()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                string[] files = h.BackUpTwoFiles();
                string a = files[0], b = files[1];
                // A second backup of changed content gives a two revisions, so the purge has more
                // than one to remove.
                File.WriteAllText(a, "alpha, again");
                Assert.Equal(0u, h.Backup("set1"));

                ulong[] ids;
                byte[] deleted;
                string[] stored = h.List("set1", true, out ids, out deleted);
                // The id of a is looked up in the list that includes deleted files, by a's
                // position in the paths.
                ulong[] purge = { ids[Array.IndexOf(stored, a)] };
                Assert.Equal(0u, h.Service.WBuEngPurgeBackedUpFiles(false, ServiceHarness.MachineId, "key", "127.0.0.1", 443, "set1",
                                                                    h.Store, h.Root, h.Root, purge, 1));

                // Even with deleted files listed, a is gone with every revision, and only b and
                // the rules file remain.
                Assert.Equal(new[] { b, h.Icl }.OrderBy(p => p), h.List("set1", true, out ids, out deleted).OrderBy(p => p));

                // an empty list
                Assert.NotEqual(0u, h.Service.WBuEngPurgeBackedUpFiles(false, ServiceHarness.MachineId, "key", "127.0.0.1", 443, "set1",
                                                                       h.Store, h.Root, h.Root, new ulong[0], 0));
            }
        }

        [Fact]
        public void ErrorTextIsLoggedAndItsLengthAnswered()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                // Removing a rule for a file that was never added gives a code that is not zero to
                // ask about.
                uint code = h.Service.WBuEngRuleRemove(Path.Combine(h.Root, "none.txt"), h.Icl);
                uint amt = 0;
                StringBuilder text = new StringBuilder(256);
                // The buffer holds 256 characters; amt is set to the length of the error text.
                h.Service.WBuEngGetErrorString(code, ref text, 256, ref amt);

                Assert.True(amt > 0);
                // The service logs each error text after a prefix with the code as eight hex
                // digits, so code 1 would appear as "(0x00000001), ".
                string logged = "BuEngGetErrorString returned: (0x" + code.ToString("X8") + "), ";
                using (StreamReader log = new StreamReader(new FileStream(Path.Combine(OnlineBackupConstants.WorkingPath, "IBuEngHost.log"),
                                                                          FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    // The log is shared with earlier runs, so the last matching line is the one
                    // this call wrote.
                    string line = log.ReadToEnd().Split('\n').Last(l => l.Contains(logged));
                    // The text runs from the end of the prefix to the end of the line, with any
                    // carriage return taken off.
                    string loggedText = line.Substring(line.IndexOf(logged) + logged.Length).TrimEnd('\r');
                    Assert.Equal((int)amt, loggedText.Length);
                    // the caller's buffer holds the text
                    Assert.Equal(loggedText, text.ToString());
                }
            }
        }

        [Fact]
        public void ALoggedExceptionIsSentBackToTheCallerWithTheMethodThatLoggedIt()
        {
            // the host without a working engine, in a domain of its own: its static constructor
            // fails to load the library, and every call then throws
            string folder = Path.Combine(Path.GetTempPath(), "ibuenghost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string name in new[] { "IBuEngHost.exe", "IBuEngHost.exe.config", "IBuEngHost.Tests.dll", "libkernel32.so", "libadvapi32.so" })
            {
                // Copies the host, its config, the test assembly and the two shared libraries into
                // the new domain's folder so both sides load there.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(folder, name));
            }
            File.WriteAllText(Path.Combine(folder, "IBuEng.dll"), "not a library");
            AppDomain domain = AppDomain.CreateDomain("no engine", null, new AppDomainSetup { ApplicationBase = folder });
            try
            {
                using (ServiceHarness h = new ServiceHarness(domain))
                {
                    // The call that meets the failed engine answers 1 instead of throwing to the
                    // caller.
                    Assert.Equal(1u, h.AddRules(h.MakeFile("a.txt", "alpha")));

                    // Two exceptions come back in order: the Win32Exception from loading the
                    // library in the static constructor, then the NullReferenceException in
                    // WRulesAdd, each with the method that logged it.
                    h.Callbacks.WaitFor(() => h.Callbacks.Exceptions.Count == 2);
                    Assert.Equal(new[] { "System.ComponentModel.Win32Exception in IBuEngHost.SymantecBackup..cctor",
                                         "System.NullReferenceException in IBuEngHost.SymantecBackup.WRulesAdd" },
                                 h.Callbacks.Exceptions);
                }
            }
            finally
            {
                // Unloading the domain ends the host held there; the folder is deleted only
                // afterwards, once nothing in it is in use.
                AppDomain.Unload(domain);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void SubscriptionCheckIsRefused()
        {
            using (ServiceHarness h = new ServiceHarness())
            {
                // The legacy subscription check always answers a code that is not zero here.
                Assert.NotEqual(0u, h.Service.WLegacy_IsSubscribed());
            }
        }
    }
}
