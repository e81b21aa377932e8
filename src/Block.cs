/*
 * Manages per-program network blocking through the filtering engine, along with the helpers the
 * main window polls. FirewallBlocker keeps one engine handle and puts every filter into its own
 * sublayer. It writes the program path into each filter's description, so List rebuilds the block
 * list from the engine itself, and Block, Unblock and SyncProxyPorts all work from that list.
 * ProxyPorts finds local proxy ports, which SyncProxyPorts adds as extra filters. NetTrace counts
 * bytes per process from a real-time trace session, Conn reads the TCP and UDP tables, and AppMeta
 * and Procs cache file metadata and pid lookups.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GarneNia
{
    internal static class FirewallBlocker
    {
        /// <summary>
        /// Key of the sublayer that holds every filter this class adds; List and the weight checks
        /// recognise this program's filters and sublayer only by this key.
        /// </summary>
        static readonly Guid SubLayer = new Guid("7A0C6B1E-5D2F-4E8A-9B31-AC07E0B10C25");
        /// <summary>
        /// Four layer keys, in a fixed order: AddFiltersRaw puts a whole-program block on all four
        /// and a proxy-port block only on the first two.
        /// </summary>
        static readonly Guid[] Layers =
        {
            new Guid("C38D57D1-05A7-4C33-904F-7FBCEEE60E82"),
            new Guid("4A72393B-319F-44BC-84C3-BA54DCB3B6B4"),
            new Guid("E1CD9FE7-F4B5-4273-96C0-592E487B8650"),
            new Guid("A3B42C97-9F04-4672-B87E-CEE9C483257F"),
        };
        static readonly Guid CondAppId = new Guid("D78E1E87-8644-4EA5-9437-D809ECEFC971");
        static readonly Guid CondFlags = new Guid("632CE23B-5167-435C-86D7-E903684AA80C");
        static readonly Guid CondRemotePort = new Guid("C35A604D-D22B-4E1A-91B4-68F674EE674B");

        const int SubWeight = 0xFFFF;   // 子层权重
        const int OldWeight = 0x8000;   // 旧版本留下的权重，开机时修正到新版本
        /// <summary>
        /// Engine handle shared by every method; zero means closed, and Open reopens it lazily.
        /// </summary>
        static nint engine = IntPtr.Zero;
        /// <summary>
        /// Pulls the port back out of a filter name built by AddFiltersRaw, e.g. "Acute 联网屏蔽(本机代理端口
        /// 7890): app.exe" gives 7890; whole-program filter names have no match.
        /// </summary>
        static readonly Regex PortInName =
            new Regex(@"代理端口 (\d+)\)");

        /// <summary>
        /// Turns any nonzero status from an engine call into a NetException carrying the step label
        /// and the code, so callers never test return values themselves.
        /// </summary>
        static void Check(string what, uint r)
        {
            if (r != 0) throw new NetException(what, r);
        }

        static void Open()
        {
            // After the first successful open the handle is reused until Close.
            if (engine != IntPtr.Zero) return;
            Check("打开网络过滤引擎", NativeMethods.FwpmEngineOpen0(IntPtr.Zero, 0x0A, IntPtr.Zero, IntPtr.Zero, out engine));
        }

        public static void Close()
        {
            if (engine == IntPtr.Zero) return;
            NativeMethods.FwpmEngineClose0(engine);
            // Zeroing the handle lets a later Open start a fresh engine session.
            engine = IntPtr.Zero;
        }

        /// <summary>指定子层的权重；不存在返回 -1。</summary>
        public static int SubLayerWeight(Guid key)
        {
            Open();
            nint p;
            // Any failing status or null result counts as a missing sublayer.
            if (NativeMethods.FwpmSubLayerGetByKey0(engine, ref key, out p) != 0 || p == IntPtr.Zero) return -1;
            // The weight is read back as unsigned 16 bits, so the 0xFFFF written by AddSubLayerRaw
            // reads as 65535 and never as -1, which keeps -1 free to mean missing.
            int w = (ushort)Marshal.ReadInt16(p, NativeOffsets.SubWeight);
            // The struct was allocated by the engine, so it goes back through the engine's own
            // free call.
            NativeMethods.FwpmFreeMemory0(ref p);
            return w;
        }

        /// <summary>本程序子层的权重；不存在返回 -1。</summary>
        public static int OwnWeight() { return SubLayerWeight(SubLayer); }

        /// <summary>
        /// Runs body inside one engine transaction and commits only after body returns; a throw in
        /// body or in the commit aborts in finally, so no partial change stays.
        /// </summary>
        static void Tx(string what, Action body)
        {
            Check(what, NativeMethods.FwpmTransactionBegin0(engine, 0));
            bool ok = false;
            try { body(); Check(what, NativeMethods.FwpmTransactionCommit0(engine)); ok = true; }
            finally { if (!ok) NativeMethods.FwpmTransactionAbort0(engine); }
        }

        static void AddSubLayerRaw()
        {
            // Builds the native sublayer struct by hand at the NativeOffsets positions; the struct
            // and both strings are freed in finally whether or not the add succeeds.
            var o = NativeMethods.Alloc(NativeOffsets.SubSize);
            nint n = Marshal.StringToHGlobalUni("Acute 联网屏蔽");
            nint d = Marshal.StringToHGlobalUni("GarneNia 按程序屏蔽联网的过滤器都挂在这一层");
            try
            {
                NativeMethods.PutGuid(o, 0, SubLayer);
                Marshal.WriteIntPtr(o, NativeOffsets.SubName, n);
                Marshal.WriteIntPtr(o, NativeOffsets.SubDesc, d);
                Marshal.WriteInt32(o, NativeOffsets.SubFlags, 1);
                // 0xFFFF does not fit a short, hence the unchecked cast; the engine receives the
                // bit pattern.
                Marshal.WriteInt16(o, NativeOffsets.SubWeight, unchecked((short)SubWeight));
                Check("建立过滤子层", NativeMethods.FwpmSubLayerAdd0(engine, o, IntPtr.Zero));
            }
            finally { Marshal.FreeHGlobal(o); Marshal.FreeHGlobal(n); Marshal.FreeHGlobal(d); }
        }

        /// <summary>确保本程序子层存在；旧版本权重的子层连同规则删掉，按新权重重建后把规则重新加上。</summary>
        static void EnsureSubLayer()
        {
            // Three cases: no sublayer, so create it; weight equal to OldWeight, so rebuild; any
            // other weight, so leave it alone.
            int w = OwnWeight();
            if (w < 0) { AddSubLayerRaw(); return; }
            if (w != OldWeight) return;
            // The block list must be captured before the filters are deleted, because it is read
            // back from those very filters and is the only record of what to restore.
            var old = List();   // 先记下，等下换上去
            Tx("重建过滤子层", () =>
            {
                // Filters in the sublayer are removed before the sublayer itself; a failed delete
                // throws, so the transaction aborts and nothing changes.
                foreach (var e in old.Values)
                    foreach (ulong id in e.Ids)
                        Check("重建过滤子层", NativeMethods.FwpmFilterDeleteById0(engine, id));
                var key = SubLayer;
                Check("重建过滤子层", NativeMethods.FwpmSubLayerDeleteByKey0(engine, ref key));
                AddSubLayerRaw();
                // Each program gets back its whole-program filter and one filter per recorded
                // proxy port; a program whose re-add throws NetException is dropped, so the other
                // programs still commit.
                foreach (var kv in old)
                {
                    try { AddFiltersRaw(kv.Key, 0); foreach (int p in kv.Value.Ports) AddFiltersRaw(kv.Key, p); }
                    catch (NetException) { }
                }
            });
        }

        /// <summary>本程序子层已存在时，按需把它升级到新版本的权重。</summary>
        public static void Upgrade()
        {
            // Only an existing sublayer is touched; unlike Block, this never creates one.
            Open();
            if (OwnWeight() >= 0) EnsureSubLayer();
        }

        public static Dictionary<string, BlockEntry> List()
        {
            Open();
            // Keys are program paths compared case-insensitively, so a lookup by path finds an
            // entry whatever its casing.
            var map = new Dictionary<string, BlockEntry>(StringComparer.OrdinalIgnoreCase);
            nint handle;
            Check("读取屏蔽名单", NativeMethods.FwpmFilterCreateEnumHandle0(engine, IntPtr.Zero, out handle));
            try
            {
                // Pages through every filter in the engine, 256 at a time; a page shorter than 256
                // means the end.
                while (true)
                {
                    nint entries; uint count;
                    Check("读取屏蔽名单", NativeMethods.FwpmFilterEnum0(engine, handle, 256, out entries, out count));
                    for (int i = 0; i < (int)count; i++)
                    {
                        nint f = Marshal.ReadIntPtr(entries, i * IntPtr.Size);
                        // Filters outside this sublayer are skipped.
                        if (NativeMethods.GetGuid(f, NativeOffsets.FSub) != SubLayer) continue;   // 只看本程序的
                        nint dp = Marshal.ReadIntPtr(f, NativeOffsets.FDesc);
                        string desc = dp == IntPtr.Zero ? "" : Marshal.PtrToStringUni(dp);
                        if (string.IsNullOrEmpty(desc)) continue;          // 只看自己的
                        BlockEntry e;
                        // One program owns several filters (one per layer and per port), so they
                        // are grouped under the description, which AddFiltersRaw sets to the full
                        // path.
                        if (!map.TryGetValue(desc, out e)) map[desc] = e = new BlockEntry();
                        // Every filter id is kept so that Unblock and UnblockAll can delete them
                        // all.
                        e.Ids.Add((ulong)Marshal.ReadInt64(f, NativeOffsets.FId));
                        nint np = Marshal.ReadIntPtr(f, NativeOffsets.FName);
                        string nm = np == IntPtr.Zero ? "" : Marshal.PtrToStringUni(np);
                        var m = PortInName.Match(nm);                      // 端口写在名字里
                        if (m.Success) e.Ports.Add(int.Parse(m.Groups[1].Value));
                    }
                    // Each page is engine-allocated memory and is freed before the next page is
                    // fetched.
                    if (entries != IntPtr.Zero) NativeMethods.FwpmFreeMemory0(ref entries);
                    if (count < 256) break;
                }
            }
            finally { NativeMethods.FwpmFilterDestroyEnumHandle0(engine, handle); }
            return map;
        }

        /// <summary>port=0 屏蔽整个程序（本机之间的连接除外）；port>0 只屏蔽发往那个端口的连接。</summary>
        static void AddFilters(string path, int port)
        {
            // Wrapping the add in a transaction means a program never ends up with only some of
            // its layer filters.
            Tx("写入屏蔽规则", () => AddFiltersRaw(path, port));
        }

        static void AddFiltersRaw(string path, int port)
        {
            nint app;
            // The app-id blob is looked up by the engine from the file path; a failure throws with
            // the file name in the message.
            Check(Localizer.TranslateFormat("识别程序 {0}", Path.GetFileName(path)), NativeMethods.FwpmGetAppIdFromFileName0(FilePaths.Real(path), out app));
            var f = NativeMethods.Alloc(NativeOffsets.FSize);
            // The two conditions sit back to back in one block, and c2 points at the second.
            nint c = NativeMethods.Alloc(NativeOffsets.CSize * 2);
            nint c2 = c + NativeOffsets.CSize;
            // The name carries the port so List can recover it, and the description carries the
            // path that List keys on; both formats must stay as they are.
            nint nm = Marshal.StringToHGlobalUni((port == 0 ? "Acute 联网屏蔽: " : $"Acute 联网屏蔽(本机代理端口 {port}): ") + Path.GetFileName(path));
            nint ds = Marshal.StringToHGlobalUni(path);
            try
            {
                NativeMethods.PutGuid(c, 0, CondAppId);
                Marshal.WriteInt32(c, NativeOffsets.CMatch, 0);                 // EQUAL
                Marshal.WriteInt32(c, NativeOffsets.CType, 12);                 // BYTE_BLOB_TYPE
                Marshal.WriteIntPtr(c, NativeOffsets.CValue, app);
                // Whole-program filters pair the app id with a flags test, while port filters pair
                // it with the remote port instead.
                if (port == 0)
                {
                    NativeMethods.PutGuid(c2, 0, CondFlags);
                    Marshal.WriteInt32(c2, NativeOffsets.CMatch, 8);            // FLAGS_NONE_SET
                    Marshal.WriteInt32(c2, NativeOffsets.CType, 3);             // UINT32
                    Marshal.WriteInt32(c2, NativeOffsets.CValue, 1);            // 不屏本机之间的
                }
                else
                {
                    NativeMethods.PutGuid(c2, 0, CondRemotePort);
                    Marshal.WriteInt32(c2, NativeOffsets.CMatch, 0);
                    Marshal.WriteInt32(c2, NativeOffsets.CType, 2);             // UINT16，放进 8 字节里的低 2 字节
                    Marshal.WriteInt16(c2, NativeOffsets.CValue, (short)port);
                }

                Marshal.WriteIntPtr(f, NativeOffsets.FName, nm);
                Marshal.WriteIntPtr(f, NativeOffsets.FDesc, ds);
                Marshal.WriteInt32(f, NativeOffsets.FFlags, 0x9);               // PERSISTENT | CLEAR_ACTION_RIGHT
                NativeMethods.PutGuid(f, NativeOffsets.FSub, SubLayer);
                Marshal.WriteInt32(f, NativeOffsets.FWeightType, 1);            // UINT8
                Marshal.WriteByte(f, NativeOffsets.FWeight, 15);
                Marshal.WriteInt32(f, NativeOffsets.FNumCond, 2);
                Marshal.WriteIntPtr(f, NativeOffsets.FCond, c);
                Marshal.WriteInt32(f, NativeOffsets.FAction, 0x1001);           // BLOCK（终止过滤）

                // The same struct is added once per layer, with only the layer key changed: 4
                // filters for port 0 and 2 for a proxy port. A failed add throws out of the loop.
                for (int i = 0; i < (port > 0 ? 2 : 4); i++)
                {
                    NativeMethods.PutGuid(f, NativeOffsets.FLayer, Layers[i]);
                    ulong id;
                    Check("写入屏蔽规则", NativeMethods.FwpmFilterAdd0(engine, f, IntPtr.Zero, out id));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(f); Marshal.FreeHGlobal(c);
                Marshal.FreeHGlobal(nm); Marshal.FreeHGlobal(ds);
                // app was allocated by the engine lookup, so it is released through the engine's
                // free call.
                NativeMethods.FwpmFreeMemory0(ref app);
            }
        }

        public static void Block(string path)
        {
            Open();
            // The sublayer must exist, at the current weight, before any filter refers to it.
            EnsureSubLayer();
            // Blocking the same path twice adds nothing; the list is reread from the engine every
            // time.
            if (!List().ContainsKey(path)) AddFilters(path, 0);
            // Proxy-port filters are then added for every blocked program, the new one included.
            SyncProxyPorts();
        }

        /// <summary>把当前检测到的代理端口都补到已屏蔽的规则上（新开的程序、换端口后的新端口都会补上）。</summary>
        public static int SyncProxyPorts()
        {
            var want = ProxyPorts.Detect();
            // When no proxy port is found there is nothing to do, and the engine is not even
            // opened.
            if (want.Count == 0) return 0;
            Open();
            int n = 0;
            // Each missing (program, port) pair gets its own transaction; a failure is skipped and
            // not counted, so the result is the number of port filters actually added. Ports no
            // longer detected are left in place.
            foreach (var kv in List())
                foreach (int p in want)
                    if (!kv.Value.Ports.Contains(p))
                        try { AddFilters(kv.Key, p); n++; } catch { }
            return n;
        }

        /// <summary>撤销全部屏蔽，并删掉本程序的子层；返回撤销的程序数。</summary>
        public static int UnblockAll()
        {
            Open();
            // The deletes are not grouped in a transaction: a failed delete throws and leaves the
            // remaining filters and the sublayer in place.
            var map = List();
            foreach (var e in map.Values)
                foreach (ulong id in e.Ids)
                    Check("撤销屏蔽规则", NativeMethods.FwpmFilterDeleteById0(engine, id));
            // The sublayer is removed only after its filters, and the status of that delete is
            // ignored.
            if (OwnWeight() >= 0)
            {
                var key = SubLayer;
                NativeMethods.FwpmSubLayerDeleteByKey0(engine, ref key);
            }
            // The count is of programs, not filters.
            return map.Count;
        }

        /// <summary>撤销某个程序的屏蔽（含端口规则），返回删掉的规则数。</summary>
        public static int Unblock(string path)
        {
            Open();
            BlockEntry e;
            // An unknown path returns 0 without any delete.
            if (!List().TryGetValue(path, out e)) return 0;
            foreach (ulong id in e.Ids)
                Check("撤销屏蔽规则", NativeMethods.FwpmFilterDeleteById0(engine, id));
            // The count is of filters: 4 for a whole-program block, plus 2 for each proxy port.
            return e.Ids.Count;
        }
    }

    /// <summary>
    /// Everything found for one program path: Ids covers every layer and port filter, and Ports
    /// holds the proxy ports parsed from the filter names.
    /// </summary>
    internal class BlockEntry
    {
        public readonly List<ulong> Ids = new List<ulong>();
        public readonly HashSet<int> Ports = new HashSet<int>();
    }

    /// <summary>代理端口探测：一个程序即使设了系统代理，真正的联网是"自己 → 代理地址"这一段本机连接，
    /// 环回例外会把它放回去。所以把代理软件监听的端口一起屏。</summary>
    internal static class ProxyPorts
    {
        static readonly Regex Local =
            new Regex(@"(?:127\.0\.0\.1|localhost|\[::1\]):(\d{2,5})", RegexOptions.IgnoreCase);
        static readonly string[] EnvNames = { "http_proxy", "https_proxy", "all_proxy" };

        /// <summary>设置的本机代理端口（本进程的环境变量、各账户的系统代理和环境变量）。</summary>
        public static HashSet<int> Detect()
        {
            var set = new HashSet<int>();
            // take accepts any object, so nulls and registry values of other types fall out at the
            // cast.
            Action<object> take = o =>
            {
                var s = o as string;
                if (s == null) return;
                // One string can hold several addresses, such as a per-protocol ProxyServer list;
                // every match counts, and the set drops duplicates.
                foreach (Match m in Local.Matches(s))
                {
                    int p;
                    if (int.TryParse(m.Groups[1].Value, out p) && p > 0 && p < 65536) set.Add(p);
                }
            };
            foreach (string n in EnvNames) take(Environment.GetEnvironmentVariable(n));
            // A registry error stops the scan but keeps the ports already collected.
            try
            {
                // Each loaded account hive is checked both for its system proxy setting and for
                // its per-user proxy environment variables.
                foreach (string sid in Registry.Users.GetSubKeyNames())
                {
                    using (var k = Registry.Users.OpenSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                        if (k != null) take(k.GetValue("ProxyServer"));
                    using (var k = Registry.Users.OpenSubKey(sid + @"\Environment"))
                        if (k != null) foreach (string n in EnvNames) take(k.GetValue(n));
                }
            }
            catch { }
            return set;
        }
    }

    /// <summary>实时抓取每个进程的收发量（Windows 内核网络跟踪，要管理员）。</summary>
    internal class NetTrace
    {
        /// <summary>
        /// Fixed session name; Start first stops any session already holding it.
        /// </summary>
        const string Session = "GarneNiaTrace";
        /// <summary>
        /// Provider that Start enables; OnRecord counts its send and receive events.
        /// </summary>
        static Guid KernelNetwork = new Guid("7DD42A49-5329-4832-8DFD-43D979153A88");

        /// <summary>
        /// Holds the reason for the last failed Start.
        /// </summary>
        public string Error = "";
        /// <summary>
        /// Number of send and receive records counted so far.
        /// </summary>
        public long Events;
        public bool Running;

        // 字段必须全程引用着——委托传给本机不管，worker 线程这边 GC 以为没人用就把它收走了
        delegate void RecordCallback(nint record);
        RecordCallback callback;

        /// <summary>
        /// Trace handle; the all-ones value means not opened, which Start tests after OpenTraceW.
        /// </summary>
        ulong trace = ulong.MaxValue;
        ulong session;
        nint logfile = IntPtr.Zero;
        nint sessionName = IntPtr.Zero;
        Thread pump;

        readonly object gate = new object();
        /// <summary>
        /// Per-pid byte totals since the last Take, with index 0 for sent and index 1 for received;
        /// written on the pump thread and swapped out by Take, both under gate.
        /// </summary>
        Dictionary<int, long[]> acc = new Dictionary<int, long[]>();

        /// <summary>
        /// Builds the properties block that StartTraceW and ControlTraceW both take, with room
        /// after it for the session name; the caller frees it.
        /// </summary>
        static nint MakeProps()
        {
            const int size = 2168;   // EVENT_TRACE_PROPERTIES + 1024 字符的会话名
            var p = NativeMethods.Alloc(size);
            Marshal.WriteInt32(p, 0, size);     // Wnode.BufferSize
            Marshal.WriteInt32(p, 40, 1);       // Wnode.ClientContext
            Marshal.WriteInt32(p, 44, 0x00020000); // Wnode.Flags = WNODE_FLAG_TRACED_GUID
            Marshal.WriteInt32(p, 48, 64);      // BufferSize
            Marshal.WriteInt32(p, 64, 256);     // LogFileMode = REAL_TIME
            Marshal.WriteInt32(p, 68, 1);       // FlushTimer
            Marshal.WriteInt32(p, NativeOffsets.PropsNameOfs, 120);   // LoggerNameOffset
            return p;
        }

        static void StopSession()
        {
            var p = MakeProps();
            // Stops the session by name, so no session handle is needed; a failure such as no
            // running session is ignored.
            NativeMethods.ControlTraceW(0, Session, p, 1);   // EVENT_TRACE_CONTROL_STOP
            Marshal.FreeHGlobal(p);
        }

        public bool Start()
        {
            StopSession();   // 上次没关干净（进程被杀）会让它一直占着名字
            var p = MakeProps();
            // The properties block is freed right away; only the session handle is used later.
            uint r = NativeMethods.StartTraceW(out session, Session, p);
            Marshal.FreeHGlobal(p);
            if (r != 0) { Error = r == 5 ? Localizer.Translate("需要管理员权限") : Localizer.TranslateFormat("启动失败 {0}", r); return false; }

            // Subscribes the session to the kernel network provider; on failure the session just
            // started is stopped, so its name does not stay taken.
            r = NativeMethods.EnableTraceEx2(session, ref KernelNetwork, 1, 4, 0, 0, 0, IntPtr.Zero);
            if (r != 0) { Error = Localizer.TranslateFormat("订阅失败 {0}", r); StopSession(); return false; }

            callback = OnRecord;
            // The name string and the logfile struct are kept in fields and freed by Stop or a failed open.
            sessionName = Marshal.StringToHGlobalUni(Session);
            logfile = NativeMethods.Alloc(NativeOffsets.LogSize);
            Marshal.WriteIntPtr(logfile, NativeOffsets.LogName, sessionName);
            Marshal.WriteInt32(logfile, NativeOffsets.LogMode, 0x10000100);  // PROCESS_TRACE_MODE_REAL_TIME | EVENT_RECORD
            Marshal.WriteIntPtr(logfile, NativeOffsets.LogCallback, Marshal.GetFunctionPointerForDelegate(callback));

            // Both the 64-bit and the 32-bit all-ones values are treated as an invalid handle.
            trace = NativeMethods.OpenTraceW(logfile);
            if (trace == ulong.MaxValue || trace == 0xFFFFFFFF) { Error = Localizer.TranslateFormat("打开会话失败 {0}", Marshal.GetLastWin32Error()); StopSession(); Marshal.FreeHGlobal(logfile); Marshal.FreeHGlobal(sessionName); return false; }

            // ProcessTrace blocks on this background thread, calling OnRecord for each event,
            // until CloseTrace in Stop makes it return.
            pump = new Thread(() => NativeMethods.ProcessTrace(new[] { trace }, 1, IntPtr.Zero, IntPtr.Zero)) { IsBackground = true, Name = "etw" };
            pump.Start();
            Running = true;
            return true;
        }

        public void Stop()
        {
            // Calling Stop twice, or after a failed Start, does nothing.
            if (!Running) return;
            Running = false;
            NativeMethods.CloseTrace(trace);
            Marshal.FreeHGlobal(logfile); Marshal.FreeHGlobal(sessionName);
            StopSession();
        }

        /// <summary>
        /// Runs on the pump thread for every event in the session, so any event id other than those
        /// listed returns at once.
        /// </summary>
        void OnRecord(nint rec)
        {
            ushort id = (ushort)Marshal.ReadInt16(rec, NativeOffsets.RecId);
            int dir;
            switch (id)
            {
                case 10: case 26: case 42: case 58: dir = 0; break;   // TCP send / UDP send
                case 11: case 27: case 43: case 59: dir = 1; break;   // TCP recv / UDP recv
                default: return;
            }
            // Records with fewer than 8 data bytes cannot hold a pid and a size, so they are
            // dropped.
            if ((ushort)Marshal.ReadInt16(rec, NativeOffsets.RecDataLen) < 8) return;
            nint d = Marshal.ReadIntPtr(rec, NativeOffsets.RecData);
            // The payload begins with the process id, then the byte count; e.g. send events of
            // 1500 and 500 bytes for pid 1234 leave acc[1234] = {2000, 0}.
            int pid = Marshal.ReadInt32(d, 0);
            uint size = (uint)Marshal.ReadInt32(d, 4);
            lock (gate)
            {
                long[] v;
                if (!acc.TryGetValue(pid, out v)) acc[pid] = v = new long[2];
                v[dir] += size;
                Events++;
            }
        }

        /// <summary>取出上次以来攒的收发量（字节），并把累计值清零，之后开始下一轮。</summary>
        public Dictionary<int, long[]> Take()
        {
            // Swapping the dictionary under the lock hands the caller a map that is no longer
            // written, so it can be read without locking; events after the swap go into the new
            // map.
            lock (gate)
            {
                var old = acc;
                acc = new Dictionary<int, long[]>();
                return old;
            }
        }
    }

    /// <summary>实时连接表：用 IP Helper 现成的 TCP/UDP 列表接口读（连同连接所属的进程）。每次调用现读一遍，数量大时要几毫秒——调用方别密着调。</summary>
    internal class ConnRow
    {
        public bool Tcp, V6;
        public int State;   // TCP 专用
        public int Pid;
        public int LocalPort, RemotePort;
        public byte[] Local;    // 地址原样的字节（IPv4 4 字节、IPv6 16 字节）；不要细节时为 null
        public byte[] Remote;

        static string Ep(byte[] a, int port, bool v6)
        {
            if (a == null) return "*";               // 不要细节时没读地址
            string ip = new System.Net.IPAddress(a).ToString();
            return (v6 ? "[" + ip + "]" : ip) + ":" + port;
        }

        public string LocalText { get { return Ep(Local, LocalPort, V6); } }
        /// <summary>
        /// UDP rows and listening TCP rows (state 2) have no meaningful remote end, so they show
        /// "*".
        /// </summary>
        public string RemoteText { get { return Tcp && State != 2 ? Ep(Remote, RemotePort, V6) : "*"; } }
        public string StateText
        {
            get
            {
                // UDP has no state, so a dash is shown.
                if (!Tcp) return "—";
                switch (State)
                {
                    case 2: return Localizer.Translate("监听");
                    case 3: case 4: return Localizer.Translate("正在连接");
                    case 5: return Localizer.Translate("已连接");
                    case 6: case 7: case 8: case 9: case 10: return Localizer.Translate("正在关闭");
                    case 11: return Localizer.Translate("等待关闭");
                    default: return Localizer.Translate("已关闭");
                }
            }
        }
    }

    /// <summary>
    /// Reads the system's TCP and UDP tables into ConnRow objects; Query is the entry point.
    /// </summary>
    internal static class Conn
    {
        // 端口在表里用网络字节序：两个字节对调即是
        static int Port(int raw) { return ((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF); }
        /// <summary>
        /// Copies n raw address bytes starting at ofs in the current row.
        /// </summary>
        static byte[] Bytes(nint p, int ofs, int n) { var b = new byte[n]; Marshal.Copy(p + ofs, b, 0, n); return b; }

        /// <summary>
        /// A single signature shared by GetExtendedTcpTable and GetExtendedUdpTable, so Read can
        /// drive either.
        /// </summary>
        delegate uint TableFn(nint buf, ref int size, bool sort, int af, int cls, int reserved);

        // 返回值是 DWORD，成功是 0 而不是 BOOL 式的 TRUE——把它当 bool 会判反，枚举整个落空
        static void Read(TableFn fn, int af, int cls, int rowSize, Action<nint> row)
        {
            int size = 0;
            fn(IntPtr.Zero, ref size, false, af, cls, 0);   // 先探尺寸（返回 ERROR_INSUFFICIENT_BUFFER）
            // A zero size means there is no table to read.
            if (size <= 0) return;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                // 4096 bytes of slack cover rows added between the probe and the read; a short
                // buffer leaves the updated size in size, and the next pass adds the slack again.
                // After four short buffers it gives up with no rows.
                size += 4096;
                nint p = Marshal.AllocHGlobal(size);
                try
                {
                    uint r = fn(p, ref size, false, af, cls, 0);
                    if (r == 122) continue;   // ERROR_INSUFFICIENT_BUFFER：再大一点重试
                    if (r != 0) return;
                    // The table is a 4-byte count followed by fixed-size rows, so row i starts at
                    // p + 4 + i * rowSize; e.g. IPv4 TCP row 2 starts at p + 52.
                    int n = Marshal.ReadInt32(p);   // dwNumEntries
                    for (int i = 0; i < n; i++) row(p + 4 + i * rowSize);
                }
                finally { Marshal.FreeHGlobal(p); }
                // A successful read ends the retry loop.
                return;
            }
        }

        /// <summary>
        /// With detail false the address copies are skipped and Local and Remote stay null, for
        /// callers that need only pids and ports.
        /// </summary>
        public static List<ConnRow> Query(bool detail)
        {
            var rows = new List<ConnRow>(256);
            // IPV4 MIB_TCPROW_OWNER_PID: state@0 localAddr@4 localPort@8 remoteAddr@12 remotePort@16 pid@20
            Read(NativeMethods.GetExtendedTcpTable, 2, 5, 24, p => rows.Add(new ConnRow
            {
                Tcp = true,
                State = Marshal.ReadInt32(p, 0),
                Pid = Marshal.ReadInt32(p, 20),
                LocalPort = Port(Marshal.ReadInt32(p, 8)),
                RemotePort = Port(Marshal.ReadInt32(p, 16)),
                Local = detail ? Bytes(p, 4, 4) : null,
                Remote = detail ? Bytes(p, 12, 4) : null,
            }));
            // IPV6 MIB_TCP6ROW_OWNER_PID: state@48 local@0:20 scopeid@16 remote@24:44 remotescope@40 pid@52
            Read(NativeMethods.GetExtendedTcpTable, 23, 5, 56, p => rows.Add(new ConnRow
            {
                Tcp = true,
                V6 = true,
                State = Marshal.ReadInt32(p, 48),
                Pid = Marshal.ReadInt32(p, 52),
                LocalPort = Port(Marshal.ReadInt32(p, 20)),
                RemotePort = Port(Marshal.ReadInt32(p, 44)),
                Local = detail ? Bytes(p, 0, 16) : null,
                Remote = detail ? Bytes(p, 24, 16) : null,
            }));
            // UDP rows carry only a local endpoint and a pid, so Tcp stays false and State stays
            // 0.
            Read(NativeMethods.GetExtendedUdpTable, 2, 1, 12, p => rows.Add(new ConnRow
            {
                Pid = Marshal.ReadInt32(p, 8),
                LocalPort = Port(Marshal.ReadInt32(p, 4)),
                Local = detail ? Bytes(p, 0, 4) : null,
            }));
            Read(NativeMethods.GetExtendedUdpTable, 23, 1, 28, p => rows.Add(new ConnRow
            {
                V6 = true,
                Pid = Marshal.ReadInt32(p, 24),
                LocalPort = Port(Marshal.ReadInt32(p, 20)),
                Local = detail ? Bytes(p, 0, 16) : null,
            }));
            return rows;
        }
    }

    /// <summary>可执行文件的描述和图标：从文件本身抠出来，缓存按路径记住。</summary>
    internal class AppMeta
    {
        /// <summary>
        /// Stays empty when the file has no readable version description.
        /// </summary>
        public string Desc = "";
        public Image Icon;
        static readonly Dictionary<string, AppMeta> cache = new Dictionary<string, AppMeta>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One image shared by every entry that has no icon of its own.
        /// </summary>
        static Image fallback;

        /// <summary>
        /// One lookup per path for the life of the process: the iconSize of the first call is baked
        /// into the cached icon, and later calls with another size get the same image. A null path
        /// is cached under the empty key.
        /// </summary>
        public static AppMeta Get(string path, int iconSize)
        {
            AppMeta r;
            if (cache.TryGetValue(path ?? "", out r)) return r;
            r = new AppMeta();
            Icon ico = null;
            // A missing file goes straight to the fallback icon; read failures leave Desc empty or
            // the icon null.
            if (FilePaths.Exists(path))
            {
                string real = FilePaths.Real(path);
                try { r.Desc = (FileVersionInfo.GetVersionInfo(real).FileDescription ?? "").Trim(); } catch { }
                try { ico = System.Drawing.Icon.ExtractAssociatedIcon(real); } catch { }
            }
            if (ico != null)
            {
                r.Icon = Scale(ico, iconSize);
                // Only the scaled copy is kept, and the extracted icon is disposed.
                ico.Dispose();
            }
            else
            {
                // The fallback is scaled at the size of the first call that needs it.
                if (fallback == null) fallback = Scale(SystemIcons.Application, iconSize);
                r.Icon = fallback;
            }
            cache[path ?? ""] = r;
            return r;
        }

        /// <summary>
        /// Draws the icon onto a new square 32-bit ARGB bitmap of size by size pixels with bicubic
        /// smoothing; the caller owns the result.
        /// </summary>
        static Image Scale(Icon ico, int size)
        {
            using (var src = ico.ToBitmap())
            {
                var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, 0, 0, size, size);
                }
                return bmp;
            }
        }
    }

    /// <summary>pid → 可执行文件路径。打不开（没权限、进程没了）就记空串，别反复试。</summary>
    internal static class Procs
    {
        static Dictionary<int, string> cache = new Dictionary<int, string>();
        /// <summary>
        /// Stores pid to process name; a failed lookup is stored as "" so it is not retried.
        /// </summary>
        static Dictionary<int, string> names = new Dictionary<int, string>();   // 取不到名字的进程存 ""

        public static string PathOf(int pid)
        {
            string p;
            if (cache.TryGetValue(pid, out p)) return p;
            p = "";
            // A failed open or a failed query both leave "" in the cache, so that pid is not
            // retried until Keep drops it.
            nint h = NativeMethods.OpenProcess(0x1000, false, pid);   // PROCESS_QUERY_LIMITED_INFORMATION
            if (h != IntPtr.Zero)
            {
                var sb = new System.Text.StringBuilder(1024);
                // n goes in as the buffer capacity in characters and comes back as the path
                // length, so ToString cuts out exactly the path.
                int n = sb.Capacity;
                if (NativeMethods.QueryFullProcessImageNameW(h, 0, sb, ref n)) p = sb.ToString(0, n);
                NativeMethods.CloseHandle(h);
            }
            cache[pid] = p;
            return p;
        }

        public static string NameOf(int pid)
        {
            // Pid 4 is answered directly, without a lookup.
            if (pid == 4) return "System";
            string n;
            if (names.TryGetValue(pid, out n)) return n;
            // Process names come without an extension, so ".exe" is appended; a process that is
            // gone or cannot be opened yields "".
            try { using (var pr = Process.GetProcessById(pid)) n = pr.ProcessName + ".exe"; }
            catch { n = ""; }
            names[pid] = n;
            return n;
        }

        /// <summary>
        /// Drops cached entries for pids not in alive, so a pid reused by a new process is looked
        /// up again instead of returning the old path or name.
        /// </summary>
        public static void Keep(HashSet<int> alive)
        {
            foreach (int k in cache.Keys.Where(k => !alive.Contains(k)).ToList()) cache.Remove(k);
            foreach (int k in names.Keys.Where(k => !alive.Contains(k)).ToList()) names.Remove(k);
        }
    }
}
