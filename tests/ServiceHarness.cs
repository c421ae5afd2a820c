/*
 * Hosts the service in process for the tests: ServiceHarness opens it on a free loopback port, in
 * this domain or in one given to it, and connects two duplex channels to it. RecordingCallbacks
 * stores what the service calls back so tests can wait for it. The first channel carries every
 * helper call and sends its callbacks to Callbacks; the second, reached through SecondCaller, has
 * a recorder of its own, so its callbacks never mix into Callbacks. The helpers wrap the long
 * service calls with the harness's fixed machine id, key, server, store and folders;
 * BackUpTwoFiles and List assert zero results, the others hand the code back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Threading;

namespace IBuEngHost.Tests
{
    /// <summary>
    /// What the service sends back to its caller, as the UI would receive it.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    internal sealed class RecordingCallbacks : IBuEngCallbacks
    {
        /// <summary>
        /// Full paths, directory joined with file name, in the order the service reports them.
        /// </summary>
        public readonly List<string> Scanned = new List<string>();
        public readonly List<string> Failed = new List<string>();
        public readonly List<string> Exceptions = new List<string>();
        /// <summary>
        /// Counted with Interlocked because ConcurrencyMode.Multiple lets callbacks run on several
        /// threads at once; the lists are guarded by lock(this) instead.
        /// </summary>
        public int Transfers;

        public void backupEngine_OnScan(int reason, string directory, string file, ulong byteCount, long deltaByteCount)
        {
            // Check takes the same lock, so a condition never reads a list while an add is under
            // way.
            lock (this)
            {
                Scanned.Add(Path.Combine(directory, file));
            }
        }

        public void backupEngine_OnTransfer(int phase, ulong bytesToTransfer, ulong bytesCompleted)
        {
            Interlocked.Increment(ref Transfers);
        }

        public void backupEngine_OnCancel()
        {
        }

        public void backupEngine_OnFailedFile(string pathname, uint errcode)
        {
            lock (this)
            {
                Failed.Add(pathname);
            }
        }

        public void backupEngine_OnException(string msg, string exceptionName, string methodName)
        {
            lock (this)
            {
                Exceptions.Add(exceptionName + " in " + methodName);
            }
        }

        /// <summary>
        /// Callbacks are one-way, so they may still be on their way when the call returns.
        /// </summary>
        public void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 20 ms for at most 10 seconds.
            while (!Check(condition) && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(20);
            }
            // One more check after the loop, so a condition met right at the deadline still
            // passes.
            Assert(Check(condition));
        }

        private bool Check(Func<bool> condition)
        {
            lock (this)
            {
                return condition();
            }
        }

        /// <summary>
        /// Named Assert, it hides Xunit's class inside RecordingCallbacks, which is why the call
        /// names Xunit.Assert in full.
        /// </summary>
        private static void Assert(bool condition)
        {
            Xunit.Assert.True(condition, "the expected callbacks did not arrive");
        }
    }

    /// <summary>
    /// Hosts the service class over loopback net.tcp (Mono's WCF has no duplex named-pipe
    /// channel) and calls it through a duplex channel, as the UI does over the pipe. Each
    /// instance has its own folder for the files, the rules and the store.
    /// </summary>
    /// <remarks>
    /// Given an application domain, the service is hosted there, with its logged exceptions sent
    /// back to the caller as Program.Main joins them.
    /// </remarks>
    internal sealed class ServiceHarness : IDisposable
    {
        /// <summary>
        /// Fixed machine id for every call; tests use "machine-2" as a machine with no backups.
        /// </summary>
        public const string MachineId = "machine-1";
        public readonly RecordingCallbacks Callbacks = new RecordingCallbacks();
        public readonly IBuEngWCFInterface Service;
        public readonly string Root;
        public readonly string Icl;
        public readonly string Store;
        /// <summary>
        /// The test process itself stands as the UI process, so the service acts for the user
        /// running the tests.
        /// </summary>
        public readonly int UiProcessId = Process.GetCurrentProcess().Id;

        private readonly ServiceHost m_host;
        private readonly DuplexChannelFactory<IBuEngWCFInterface> m_factory;
        /// <summary>
        /// Built with the others so SecondCaller only has to create a channel from it.
        /// </summary>
        private readonly ChannelFactory<IBuEngWCFInterface> m_secondFactory;

        public ServiceHarness() : this(null)
        {
        }

        public ServiceHarness(AppDomain domain)
        {
            // Each harness gets its own GUID-named root: files, rules.icl and store under it are
            // never shared between tests.
            Root = Path.Combine(Path.GetTempPath(), "ibueng-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "files"));
            Icl = Path.Combine(Root, "rules.icl");
            Store = Path.Combine(Root, "store");

            // Port 0 lets the system pick a free port; the listener is stopped again so the host
            // can bind that port itself.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string address = "net.tcp://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/PipeIDP";
            probe.Stop();

            // The same binding settings are used on both sides; OpenHost builds its own equal
            // copy.
            NetTcpBinding binding = Binding();
            if (domain == null)
            {
                m_host = OpenHost(address);
            }
            else
            {
                // DoCallBack takes a delegate without arguments, so the address travels as domain
                // data and OpenHostJoinedToTheLog reads it back there.
                domain.SetData("address", address);
                domain.DoCallBack(OpenHostJoinedToTheLog);
            }

            // The InstanceContext around Callbacks is what routes the service's callbacks on this
            // channel into the recorder.
            m_factory = new DuplexChannelFactory<IBuEngWCFInterface>(new InstanceContext(Callbacks), binding, new EndpointAddress(address));
            Service = m_factory.CreateChannel();
            m_secondFactory = new DuplexChannelFactory<IBuEngWCFInterface>(new InstanceContext(new RecordingCallbacks()), binding, new EndpointAddress(address));
        }

        private static NetTcpBinding Binding()
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            // 64 MiB (67,108,864 bytes) in place of WCF's 65,536-byte default, so long lists and
            // arrays sent back by ref fit in one message.
            binding.MaxReceivedMessageSize = 64 * 1024 * 1024;
            return binding;
        }

        private static ServiceHost OpenHost(string address)
        {
            // The service class is given as a type, so WCF creates its instances itself.
            ServiceHost host = new ServiceHost(typeof(SymantecBackup));
            host.AddServiceEndpoint(typeof(IBuEngWCFInterface), Binding(), address);
            host.Open();
            return host;
        }

        /// <summary>
        /// The host opened in another domain; it ends when that domain is unloaded.
        /// </summary>
        private static ServiceHost s_domainHost;

        /// <summary>
        /// Runs inside the other domain: finds Program's private static OnLogException by
        /// reflection and subscribes it to that domain's Logger.LogException, so exceptions logged
        /// there reach the caller's callbacks; the host is then held in that domain's static field.
        /// </summary>
        private static void OpenHostJoinedToTheLog()
        {
            MethodInfo onLogException = typeof(Program).GetMethod("OnLogException", BindingFlags.NonPublic | BindingFlags.Static);
            Logger.LogException += (Logger.LogExceptionHandler)Delegate.CreateDelegate(typeof(Logger.LogExceptionHandler), onLogException);
            s_domainHost = OpenHost((string)AppDomain.CurrentDomain.GetData("address"));
        }

        /// <summary>
        /// A second caller, as a UI thread that cancels while the first call runs.
        /// </summary>
        public IBuEngWCFInterface SecondCaller()
        {
            // Each call creates a new channel with its own session, so a cancel can go out while
            // the first channel is still waiting on a long call.
            return m_secondFactory.CreateChannel();
        }

        public string MakeFile(string relative, string content)
        {
            // Files go under Root/files; missing folders for paths such as docs/sub/b.txt are
            // created first.
            string path = Path.Combine(Root, "files", relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public uint AddRules(params string[] paths)
        {
            // Every flag is zero, the value the included-stat test gives an included folder, so
            // each path becomes an include rule; the array goes by ref, as the contract needs.
            return Service.WRulesAdd(new int[paths.Length], ref paths, Icl, paths.Length);
        }

        /// <summary>
        /// Two files, a.txt and b.txt, included by the rules and backed up to set1.
        /// </summary>
        public string[] BackUpTwoFiles()
        {
            string[] files = { MakeFile("a.txt", "alpha"), MakeFile("b.txt", "bravo") };
            Xunit.Assert.Equal(0u, AddRules(files));
            Xunit.Assert.Equal(0u, Backup("set1"));
            return files;
        }

        public uint Backup(string backupSet)
        {
            // UiProcessId, the test process, is passed as the process the backup acts for.
            return Service.WRunBackup(true, false, MachineId, "key", "127.0.0.1", 443, backupSet, Icl, Store,
                                      Root, Root, UiProcessId);
        }

        public uint Restore(string[] files, string listFile, string location, bool includeDeleted, OverwriteStatus overwrite)
        {
            // size starts as the number of files given and is passed by ref together with the
            // array.
            int size = files.Length;
            return Service.WRunRestore(false, MachineId, "key", "127.0.0.1", 443, "set1", Store, Root, Root,
                                       ref files, ref size, listFile, location, includeDeleted, overwrite, UiProcessId);
        }

        /// <summary>
        /// The backup list of a set as paths, after asking for its count as the UI does.
        /// </summary>
        public string[] List(string backupSet, bool includeDeleted, out ulong[] fileIds, out byte[] deletedFlags)
        {
            // The count comes first, as the UI asks for it, so the arrays below can be sized to
            // it.
            int count = 0;
            Xunit.Assert.Equal(0u, Service.WBuEngGetBackupListFileCount(false, MachineId, "key", "127.0.0.1", 443, backupSet,
                                                                  Store, Root, Root, includeDeleted, ref count));
            // names and folders start null and are filled by the service through ref.
            string[] names = null, folders = null;
            long[] backupTimes = new long[count], modTimes = new long[count];
            ulong[] sizes = new ulong[count];
            fileIds = new ulong[count];
            deletedFlags = new byte[count];
            Xunit.Assert.Equal(0u, Service.WBuEngGetBackupList(false, MachineId, "key", "127.0.0.1", 443, backupSet, Store, Root,
                                                         Root, ref names, ref folders, ref backupTimes, ref fileIds,
                                                         ref deletedFlags, ref modTimes, ref sizes, includeDeleted, ref count));
            // The ref arrays come back as the service sent them, so this checks that the returned
            // ids agree with the returned count.
            Xunit.Assert.Equal(fileIds.Length, count);
            string[] paths = new string[count];
            for (int i = 0; i < count; i++)
            {
                paths[i] = Path.Combine(folders[i], names[i]);
            }
            return paths;
        }

        public void Dispose()
        {
            try
            {
                // Abort, not Close, so nothing waits on sessions or calls still open; the finally
                // still deletes Root when an abort throws.
                m_factory.Abort();
                m_secondFactory.Abort();
                if (m_host != null)
                {
                    // m_host stays null when the host was opened in another domain; that host ends
                    // when its domain is unloaded.
                    m_host.Abort();
                }
            }
            finally
            {
                Directory.Delete(Root, true);
            }
        }
    }
}
