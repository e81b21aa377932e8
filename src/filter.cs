/*
 * Declares the native functions the tool calls and the helpers around them. Filter-engine, trace,
 * connection-table, process, window and drag-drop functions are raw imports. Their structures are
 * built by hand in unmanaged memory with Alloc, PutGuid and offsets that depend on pointer size.
 * Paths are mapped between what a 32-bit process sees of System32 and the real folder. Shortcuts
 * are resolved from the link file's bytes, then through the shell COM object, then by swapping a
 * Program Files (x86) prefix. Failing status codes become NetException messages in the interface
 * language.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GarneNia {
	/// <summary>
	/// Every pointer and handle is an nint, so structures are passed as raw memory instead of
	/// marshalled types. Most imports return a uint status, zero meaning success, which is the kind
	/// of code NetException takes.
	/// </summary>
	internal static class NativeMethods {
		[DllImport("fwpuclnt.dll")] public static extern uint FwpmEngineOpen0(nint server, uint authn, nint identity, nint session, out nint engine);
		[DllImport("fwpuclnt.dll")] public static extern uint FwpmEngineClose0(nint engine);
		[DllImport("fwpuclnt.dll")] public static extern uint FwpmSubLayerAdd0(nint engine, nint subLayer, nint sd);
		[DllImport("fwpuclnt.dll")] public static extern uint FwpmSubLayerGetByKey0(nint engine, ref Guid key, out nint subLayer);
		[DllImport("fwpuclnt.dll")] public static extern uint FwpmSubLayerDeleteByKey0(nint engine, ref Guid key);
		[DllImport("fwpuclnt.dll", CharSet=CharSet.Unicode)] public static extern uint FwpmGetAppIdFromFileName0(string fileName, out nint appId);
		/// <summary>
		/// Memory handed back through the engine's out pointers, such as an app id, a sublayer or
		/// enum entries, is released here and not with Marshal.FreeHGlobal.
		/// </summary>
		[DllImport("fwpuclnt.dll")] public static extern void FwpmFreeMemory0(ref nint p);
		[DllImport("fwpuclnt.dll")] public static extern uint FwpmTransactionBegin0(nint engine, uint flags);
		[DllImport("fwpuclnt.dll")] public static extern uint FwpmTransactionCommit0(nint engine);
		[DllImport("fwpuclnt.dll")] public static extern uint FwpmTransactionAbort0(nint engine);
		[DllImport("fwpuclnt.dll")] public static extern uint FwpmFilterAdd0(nint engine, nint filter, nint sd, out ulong id);
		[DllImport("fwpuclnt.dll")] public static extern uint FwpmFilterDeleteById0(nint engine, ulong id);
		[DllImport("fwpuclnt.dll")] public static extern uint FwpmFilterCreateEnumHandle0(nint engine, nint tmpl, out nint enumHandle);
		[DllImport("fwpuclnt.dll")] public static extern uint FwpmFilterEnum0(nint engine, nint enumHandle, uint requested, out nint entries, out uint returned);
		[DllImport("fwpuclnt.dll")] public static extern uint FwpmFilterDestroyEnumHandle0(nint engine, nint enumHandle);

		[DllImport("advapi32.dll", CharSet=CharSet.Unicode)] public static extern uint StartTraceW(out ulong handle, string name, nint props);
		[DllImport("advapi32.dll", CharSet=CharSet.Unicode)] public static extern uint ControlTraceW(ulong handle, string name, nint props, uint code);
		[DllImport("advapi32.dll")] public static extern uint EnableTraceEx2(ulong handle, ref Guid provider, uint code, byte level, ulong any, ulong all, uint timeout, nint prm);
		[DllImport("advapi32.dll", CharSet=CharSet.Unicode)] public static extern ulong OpenTraceW(nint logfile);
		[DllImport("advapi32.dll")] public static extern uint ProcessTrace(ulong[] handles, uint count, nint start, nint end);
		[DllImport("advapi32.dll")] public static extern uint CloseTrace(ulong handle);

		[DllImport("iphlpapi.dll")] public static extern uint GetExtendedTcpTable(nint buf, ref int size, bool sort, int af, int cls, int reserved);
		[DllImport("iphlpapi.dll")] public static extern uint GetExtendedUdpTable(nint buf, ref int size, bool sort, int af, int cls, int reserved);
		[DllImport("kernel32.dll")] public static extern nint OpenProcess(uint access, bool inherit, int pid);
		[DllImport("kernel32.dll")] public static extern bool CloseHandle(nint h);
		[DllImport("kernel32.dll", CharSet=CharSet.Unicode)] public static extern bool QueryFullProcessImageNameW(nint h, uint flags, StringBuilder name, ref int size);

		[DllImport("user32.dll", CharSet=CharSet.Unicode)] public static extern nint SendMessageW(nint h, int msg, nint w, string l);
		[DllImport("user32.dll", CharSet=CharSet.Unicode)] public static extern nint FindWindowW(string cls, string title);
		[DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint h);
		[DllImport("user32.dll")] public static extern bool ShowWindow(nint h, int cmd);
		[DllImport("user32.dll")] public static extern bool ChangeWindowMessageFilter(uint msg, uint flag);
		[DllImport("shell32.dll")] public static extern void DragAcceptFiles(nint h, bool accept);
		[DllImport("shell32.dll", CharSet=CharSet.Unicode)] public static extern uint DragQueryFileW(nint drop, uint index, StringBuilder name, int size);
		[DllImport("shell32.dll")] public static extern void DragFinish(nint drop);

		/// <summary>
		/// Memory is zeroed four bytes at a time so any field the caller leaves unset reads as zero
		/// or a null pointer. The block comes from AllocHGlobal and is freed with
		/// Marshal.FreeHGlobal.
		/// </summary>
		public static nint Alloc(int size) { nint p = Marshal.AllocHGlobal(size); for (int i=0;i<size;i+=4) Marshal.WriteInt32(p, i, 0); return p; }
		/// <summary>
		/// ToByteArray uses the same byte order as a GUID held in native memory, so GetGuid reading
		/// the same 16 bytes gives back an equal Guid.
		/// </summary>
		public static void PutGuid(IntPtr p, int ofs, Guid g) { Marshal.Copy(g.ToByteArray(), 0, p + ofs, 16); }
		public static Guid GetGuid(IntPtr p, int ofs) { byte[] b = new byte[16]; Marshal.Copy(p + ofs, b, 0, 16); return new Guid(b); }
	}

	internal static class NativeOffsets {        // FWP / ETW 结构体的字段偏移
		/// <summary>
		/// W is true only in a 64-bit process, and each offset is chosen once as a 64-bit value or
		/// a 32-bit value. In a 32-bit process FSize is 152 and FId is 136; in a 64-bit process
		/// they are 200 and 176. Offsets with a single value, such as FName 16, are the same in
		/// both.
		/// </summary>
		private static readonly bool W = IntPtr.Size == 8;
		public static readonly int SubSize = W ? 72 : 44, SubName = 16, SubDesc = W ? 24 : 20, SubFlags = W ? 32 : 24, SubWeight = W ? 64 : 40;
		public static readonly int FSize = W ? 200 : 152, FName = 16, FDesc = W ? 24 : 20, FFlags = W ? 32 : 24;
		public static readonly int FLayer = W ? 64 : 40, FSub = W ? 80 : 56, FWeightType = W ? 96 : 72, FWeight = W ? 104 : 76;
		public static readonly int FNumCond = W ? 112 : 80, FCond = W ? 120 : 84, FAction = W ? 128 : 88, FId = W ? 176 : 136;
		public static readonly int CSize = W ? 40 : 28, CMatch = 16, CType = W ? 24 : 20, CValue = W ? 32 : 24;
		public static readonly int PropsNameOfs = W ? 116 : 112;
		public static readonly int LogSize = W ? 448 : 416, LogName = W ? 8 : 4, LogMode = W ? 28 : 20, LogCallback = W ? 424 : 400;
		public static readonly int RecId = 40, RecDataLen = 86, RecData = W ? 96 : 92;
	}

	internal static class FilePaths {             // WOW64 下 System32 路径的换算
		/// <summary>
		/// Wow is true only for a 32-bit process on 64-bit Windows; in every other case Real and
		/// Seen return the path unchanged.
		/// </summary>
		private static readonly bool Wow = !Environment.Is64BitProcess && Environment.Is64BitOperatingSystem;
		private static readonly string Win = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\');
		private static readonly string Sys32 = Win + "\\System32\\";

		/// <summary>
		/// Sysnative is the alias that skips the redirection a 32-bit process gets. With Windows in
		/// C:\Windows, C:\Windows\System32\x.exe becomes C:\Windows\Sysnative\x.exe and reaches the
		/// real file.
		/// </summary>
		public static string Real(string path) {    // 进程内能看到的路径(需要时从 System32 换成 Sysnative)
			if (Wow && path != null && path.StartsWith(Sys32, StringComparison.OrdinalIgnoreCase))
				return Win + "\\Sysnative\\" + path.Substring(Sys32.Length);
			return path;
		}
		public static string Seen(string path) {   // 32 位进程里 System32 实际对应的路径(SysWOW64)
			if (Wow && path != null && path.StartsWith(Sys32, StringComparison.OrdinalIgnoreCase))
				return Win + "\\SysWOW64\\" + path.Substring(Sys32.Length);
			return path;
		}
		public static bool Exists(string path) { return !string.IsNullOrEmpty(path) && System.IO.File.Exists(Real(path)); }
		public static bool IsSystem(string path) { return path.StartsWith(Win + "\\", StringComparison.OrdinalIgnoreCase); }
	}

	internal static class ShortcutResolver {   // 从快捷方式里读出程序的绝对路径
		private static string ZA(byte[] b, int p) { int e = p; while (e < b.Length && b[e] != 0) e++; return Encoding.Default.GetString(b, p, e - p); }
		/// <summary>
		/// ZU moves two bytes at a time and stops at a zero pair on that even step, so the bytes
		/// decode as UTF-16; an immediate terminator yields an empty string.
		/// </summary>
		private static string ZU(byte[] b, int p) { int e = p; while (e + 1 < b.Length && !(b[e] == 0 && b[e + 1] == 0)) e += 2; return Encoding.Unicode.GetString(b, p, e - p); }

		// 快捷方式(.lnk) 里连目标文件也一起存着: LinkInfo 里的 LocalBasePath + CommonPathSuffix
		private static string Parse(byte[] b) {
			// The first four bytes must hold 76 and the file must be at least that long; anything
			// else is not read as a shortcut and gives null.
			if (b.Length < 76 || BitConverter.ToInt32(b, 0) != 76) return null;
			int flags = BitConverter.ToInt32(b, 20);
			int ofs = 76;
			// Flag bit 0x01 means an item list follows the header; its two-byte length field plus
			// that length are skipped to reach LinkInfo at ofs.
			if ((flags & 0x01) != 0) ofs += 2 + BitConverter.ToUInt16(b, ofs);	// IDList
			if ((flags & 0x02) == 0 || ofs + 28 > b.Length) return null;		// LinkInfo
			int liSize = BitConverter.ToInt32(b, ofs + 4);
			if ((BitConverter.ToInt32(b, ofs + 8) & 0x01) == 0) return null;		// 没有本机路径(例如网络路径)
			int liHdr = BitConverter.ToInt32(b, ofs + 16);
			int localOfs = BitConverter.ToInt32(b, ofs + 24);
			// Every offset here is relative to ofs. The Unicode offsets at bytes 28 and 32 are
			// read only when liSize is at least 36; otherwise both stay 0 and the ANSI strings at
			// liHdr and localOfs are used. Example: base C:\Tools\ plus suffix app.exe gives
			// C:\Tools\app.exe.
			int localUni = liSize >= 36 ? BitConverter.ToInt32(b, ofs + 28) : 0;
			int commonUni = liSize >= 36 ? BitConverter.ToInt32(b, ofs + 32) : 0;
			string basePath = localUni > 0 ? ZU(b, ofs + localUni) : ZA(b, ofs + liHdr);
			string rest = commonUni > 0 ? ZU(b, ofs + commonUni) : (localOfs > 0 ? ZA(b, ofs + localOfs) : "");
			return basePath + rest;
		}

		/// <summary>
		/// No COM fallback and no existence check; any read or parse failure gives an empty string,
		/// never null.
		/// </summary>
		public static string Raw(string lnk) {   // 不检查文件是否存在
			try { return Parse(System.IO.File.ReadAllBytes(lnk)) ?? ""; } catch { return ""; }
		}

		/// <summary>
		/// Tries three sources in order and keeps the first one that names an existing file. The
		/// result can still name a missing file, but it is never null.
		/// </summary>
		public static string Target(string lnk) {
			string t = null;
			try { t = Parse(System.IO.File.ReadAllBytes(lnk)); } catch { }
			if (FilePaths.Exists(t)) return t;
			try {
				// The shell object is created late-bound. If it or either call throws, t keeps the
				// parsed value, and a TargetPath that is not a string sets t to null.
				Type ws = Type.GetTypeFromProgID("WScript.Shell");
				object sh = Activator.CreateInstance(ws);
				object s = ws.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[]{ lnk });
				t = s.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, s, null) as string;
			} catch { }
			if (!string.IsNullOrEmpty(t) && !FilePaths.Exists(t)) {   // 指向 64 位但快捷方式创建自 32 位安装器的程序: "C:\Program Files (x86)\X\y.exe" → "C:\Program Files\X\y.exe"
				string pf86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
				string pfw = Environment.GetEnvironmentVariable("ProgramW6432");
				// ProgramW6432 exists only on 64-bit Windows, so elsewhere pfw is null and no swap
				// happens. The rewritten path must exist before it replaces t.
				if (pf86 != null && pfw != null && t.StartsWith(pf86 + "\\", StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(pfw + t.Substring(pf86.Length)))
					t = pfw + t.Substring(pf86.Length);
			}
			return t ?? "";
		}
	}

	internal class NetException : Exception {
		public uint Code;
		public NetException(string what, uint code) : base(Localizer.TranslateFormat("{0}失败 ({1})", Localizer.Translate(what), Describe(code))) { Code = code; }
		private static string Describe(uint c) {
			// 5 and its HRESULT form 0x80070005 share the permission text, and so do 2, 3 and
			// 0x80070002 for the not-found text. Any other code is shown as eight hex digits.
			// Example: what "打开网络过滤引擎" with code 1 in English reads "Opening the network filter
			// engine failed (error code 0x00000001)".
			if (c == 5 || c == 0x80070005u) return Localizer.Translate("没有权限, 需要以管理员身份运行");
			if (c == 2 || c == 3 || c == 0x80070002u) return Localizer.Translate("找不到这个程序文件");
			return Localizer.TranslateFormat("错误码 0x{0}", c.ToString("X8"));
		}
	}
}
