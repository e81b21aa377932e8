/*
 * Chooses the interface language once and translates the Chinese texts written in the code into
 * English, Japanese or Korean. Init resolves a language code and stores its position in Codes as
 * Lang. Translate then looks the exact Chinese string up in Map and returns the entry for that
 * language, or the input itself. Until Init runs Lang is 0, so every text, including NetException
 * messages, appears in Chinese. Init therefore has to run before any window or message text is
 * built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace GarneNia {

	// 界面语言: --lang 参数, 或 Acute 各程序共用 <Acute>/AI/ini/acute.ini 里的 [UI] Lang, 都没有时按系统语言
	//   zh 中文 / en English / ja 日本語 / ko 한국어
	internal static class Localizer {
		/// <summary>
		/// Each code's position is its Lang value, and for Lang 1 to 3 the arrays in Map are read
		/// at Lang - 1. Their order (English, Japanese, Korean) must therefore follow this list,
		/// and a new language means appending here and to every array.
		/// </summary>
		private static readonly string[] Codes = new[] { "zh", "en", "ja", "ko" };
		/// <summary>
		/// Public and writable; stays 0, Chinese, until Init sets it.
		/// </summary>
		public static int Lang;

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern uint GetPrivateProfileStringW(string app, string key, string def, StringBuilder ret, uint size, string file);

		public static void Init(string[] args) {
			string code = null;
			// The flag is matched exactly and case-sensitively, and its value is the next
			// argument; a trailing --lang with nothing after it is ignored.
			int li = Array.IndexOf(args, "--lang");
			if (li >= 0 && li + 1 < args.Length) code = args[li + 1];
			if (code == null) {
				// Any path or I/O exception inside is swallowed and leaves code null, which falls
				// through to the system language.
				try {
					// Two folders above the executable's folder: an executable in D:\A\B\C gives
					// D:\A.
					string dir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), @"..\.."));
					// The folder near the executable is tried before the fixed root, and the first
					// root holding either ini file ends the search.
					foreach (string root in new[] { dir, @"C:\Acute\AI" }) {
						string f = Path.Combine(root, @"ini\acute.ini");
						if (!File.Exists(f)) f = Path.Combine(root, "acute.ini");	// 老布局
						if (!File.Exists(f)) continue;
						StringBuilder sb = new StringBuilder(16);
						// Once a file is found, code is never null afterwards: a missing UI/Lang
						// key yields the default zh, so the system language is not consulted. The
						// buffer allows 15 characters, enough for any of the four codes.
						GetPrivateProfileStringW("UI", "Lang", "zh", sb, 15, f);
						code = sb.ToString();
						break;
					}
				} catch { }
			}
			// The culture's two-letter name is used only when it is one of the four; any other
			// system language, such as French, gets English rather than Chinese.
			if (code == null) {			// 没配置过 → 按系统语言
				string c = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
				code = Array.IndexOf(Codes, c) >= 0 ? c : "en";
			}
			// The code is trimmed and lower-cased, so " EN " selects English. An unknown code such
			// as fr from --lang gives IndexOf -1, which Math.Max turns into 0, Chinese.
			Lang = Math.Max(0, Array.IndexOf(Codes, code.Trim().ToLowerInvariant()));
		}

		public static string FontName {		// 按界面语言选的字体
			// Lang 0 falls through every test, so Chinese gets the last font name.
			get { return Lang == 1 ? "Segoe UI" : (Lang == 2 ? "Yu Gothic UI" : (Lang == 3 ? "Malgun Gothic" : "Microsoft YaHei UI")); }
		}

		public static string Translate(string zh) {		// 查不到译文时原样返回
			string[] t;
			// Lang 0 returns the text without a lookup, and null passes through. Keys must match
			// the caller's string exactly, spaces, punctuation and line breaks included; a miss
			// shows the Chinese original. Every Map entry needs three items in Codes order.
			// Example: with Lang 2, "关闭" finds its array and returns t[1], the Japanese text.
			return Lang != 0 && zh != null && Map.TryGetValue(zh, out t) ? t[Lang - 1] : zh;
		}
		/// <summary>
		/// Translation happens before formatting, so every translation must keep the same {n}
		/// placeholders as its Chinese key, or string.Format ignores or rejects arguments. Example:
		/// "已屏蔽 ({0})" with argument 3 under Lang 1 gives "Blocked (3)".
		/// </summary>
		public static string TranslateFormat(string zh, params object[] a) { return string.Format(Translate(zh), a); }

		// 中文原文 → 英 / 日 / 韩 译文
		private static readonly Dictionary<string, string[]> Map = new Dictionary<string, string[]> {
			{ "Acute锐角系列软件 - 联网屏蔽", new[] { "Acute Series - Network Block", "Acute シリーズ - ネットワーク遮断", "Acute 시리즈 - 네트워크 차단" } },
			{ " (只读, 未以管理员身份运行)", new[] { " (read-only, not running as administrator)", " (読み取り専用・管理者として実行されていません)", " (읽기 전용, 관리자 권한으로 실행되지 않음)" } },
			{ "联网程序", new[] { "Programs online", "通信中のプログラム", "연결 중인 프로그램" } },
			{ "已屏蔽", new[] { "Blocked", "ブロック済み", "차단됨" } },
			{ "已屏蔽 ({0})", new[] { "Blocked ({0})", "ブロック済み ({0})", "차단됨 ({0})" } },
			{ "搜索程序名", new[] { "Search programs", "プログラムを検索", "프로그램 검색" } },
			{ "程序名称", new[] { "Program", "プログラム", "프로그램" } },
			{ "下载速度", new[] { "Download", "ダウンロード", "다운로드" } },
			{ "上传速度", new[] { "Upload", "アップロード", "업로드" } },
			{ "连接数", new[] { "Connections", "接続数", "연결 수" } },
			{ "状态", new[] { "Status", "状態", "상태" } },
			{ "操作", new[] { "Action", "操作", "작업" } },
			{ "允许", new[] { "Allowed", "許可", "허용" } },
			{ "未运行", new[] { "Not running", "未実行", "실행 안 함" } },
			{ "禁止联网", new[] { "Block", "ブロック", "차단" } },
			{ "恢复联网", new[] { "Unblock", "ブロック解除", "차단 해제" } },
			{ "{0}  ({1} 个进程)", new[] { "{0}  ({1} processes)", "{0}  ({1} プロセス)", "{0}  ({1}개 프로세스)" } },
			{ "系统进程", new[] { "System process", "システムプロセス", "시스템 프로세스" } },
			{ "系统进程, 取不到程序路径", new[] { "System process — its program path is not available", "システムプロセス(プログラムのパスを取得できません)", "시스템 프로세스(프로그램 경로를 가져올 수 없음)" } },
			{ "下载总速度:  ↓ {0}", new[] { "Total download:  ↓ {0}", "ダウンロード合計:  ↓ {0}", "총 다운로드:  ↓ {0}" } },
			{ "上传总速度:  ↑ {0}", new[] { "Total upload:  ↑ {0}", "アップロード合計:  ↑ {0}", "총 업로드:  ↑ {0}" } },
			{ "流量统计未开启: {0}", new[] { "Traffic statistics are off: {0}", "通信量の統計は無効です: {0}", "트래픽 통계 꺼짐: {0}" } },
			{ "只读模式: 以管理员身份运行才能屏蔽", new[] { "Read-only mode: run as administrator to block programs", "読み取り専用モード: ブロックするには管理者として実行してください", "읽기 전용 모드: 차단하려면 관리자 권한으로 실행하십시오" } },
			{ "还没有屏蔽任何程序 · 把快捷方式拖进窗口即可断网", new[] { "Nothing blocked yet · drag a shortcut here to block it", "ブロック中のプログラムはありません · ショートカットをここへドラッグで遮断", "차단한 프로그램 없음 · 바로 가기를 여기로 끌어 놓으면 차단" } },
			{ "屏蔽一直有效, 关掉本程序、重启电脑都不会失效", new[] { "Blocks stay in effect after closing this program or restarting the PC", "ブロックは、このプログラムを閉じても再起動しても有効です", "차단은 이 프로그램을 닫거나 다시 시작해도 유지됩니다" } },
			{ "共 {0} 个程序在联网 · 把程序的快捷方式拖进窗口即可断网", new[] { "{0} programs online · drag a shortcut here to block it", "{0} 個のプログラムが通信中 · ショートカットをここへドラッグで遮断", "{0}개 프로그램 연결 중 · 바로 가기를 여기로 끌어 놓으면 차단" } },
			{ "添加要屏蔽的程序…", new[] { "Add a program to block…", "ブロックするプログラムを追加…", "차단할 프로그램 추가…" } },
			{ "查看连接", new[] { "View connections", "接続を表示", "연결 보기" } },
			{ "打开文件位置", new[] { "Open file location", "ファイルの場所を開く", "파일 위치 열기" } },
			{ "复制程序路径", new[] { "Copy program path", "プログラムのパスをコピー", "프로그램 경로 복사" } },
			{ "选择要屏蔽联网的程序", new[] { "Choose a program to block", "ブロックするプログラムを選択", "차단할 프로그램 선택" } },
			{ "程序 (*.exe)|*.exe|所有文件 (*.*)|*.*", new[] { "Programs (*.exe)|*.exe|All files (*.*)|*.*", "プログラム (*.exe)|*.exe|すべてのファイル (*.*)|*.*", "프로그램 (*.exe)|*.exe|모든 파일 (*.*)|*.*" } },
			{ "下面这些不是程序(或者快捷方式指向的程序找不到), 没有屏蔽:\n\n{0}\n\n请拖程序的快捷方式或 exe 文件。",
				new[] { "These are not programs (or the shortcut's target was not found) and were not blocked:\n\n{0}\n\nPlease drag a program's shortcut or its .exe file.", "次の項目はプログラムではない(またはショートカットのリンク先が見つからない)ため、ブロックしませんでした:\n\n{0}\n\nプログラムのショートカットまたは exe ファイルをドラッグしてください。", "다음 항목은 프로그램이 아니거나 바로 가기의 대상을 찾을 수 없어 차단하지 않았습니다:\n\n{0}\n\n프로그램의 바로 가기 또는 exe 파일을 끌어 놓으십시오." } },
			{ "屏蔽联网需要管理员权限。\n请关掉本窗口, 右键程序选「以管理员身份运行」。",
				new[] { "Blocking network access requires administrator rights.\nClose this window, then right-click the program and choose \"Run as administrator\".", "ネットワークの遮断には管理者権限が必要です。\nこのウィンドウを閉じ、プログラムを右クリックして「管理者として実行」を選んでください。", "네트워크 차단에는 관리자 권한이 필요합니다.\n이 창을 닫고 프로그램을 마우스 오른쪽 버튼으로 클릭하여 「관리자 권한으로 실행」을 선택하십시오." } },
			{ "{0} 是 Windows 自带的系统程序。\n\n屏蔽它可能让整台电脑上不了网(域名解析、系统更新、时间同步等都靠系统程序)。\n\n确定要屏蔽吗?",
				new[] { "{0} is a system program that comes with Windows.\n\nBlocking it may cut the whole computer off from the network (DNS lookups, Windows Update, time sync and so on all rely on system programs).\n\nBlock it anyway?", "{0} は Windows 付属のシステムプログラムです。\n\nブロックすると、パソコン全体がネットワークに接続できなくなる可能性があります(名前解決、Windows Update、時刻同期などはシステムプログラムが行っています)。\n\n本当にブロックしますか?", "{0}은(는) Windows 에 포함된 시스템 프로그램입니다.\n\n차단하면 컴퓨터 전체가 네트워크에 연결되지 않을 수 있습니다(DNS 조회, Windows 업데이트, 시간 동기화 등은 시스템 프로그램이 처리합니다).\n\n그래도 차단하시겠습니까?" } },
			{ "屏蔽程序联网需要管理员权限, 没有拿到权限, 程序退出。",
				new[] { "Blocking programs requires administrator rights. They were not granted, so the program will exit.", "プログラムの遮断には管理者権限が必要です。権限を取得できなかったため終了します。", "프로그램 차단에는 관리자 권한이 필요합니다. 권한을 얻지 못해 종료합니다." } },
			{ "扫描设计软件…", new[] { "Scan design software…", "デザインソフトをスキャン…", "디자인 소프트웨어 검색…" } },
			{ "扫描设计软件", new[] { "Scan design software", "デザインソフトのスキャン", "디자인 소프트웨어 검색" } },
			{ "本机找到下面这些设计软件。勾上的点【一键屏蔽】就禁止联网; Adobe 的已默认勾上。",
				new[] { "These design programs were found on this computer. Tick the ones to cut off and click \"Block ticked\"; Adobe programs are ticked by default.", "このパソコンで次のデザインソフトが見つかりました。チェックしたものは「まとめてブロック」で通信を遮断します。Adobe 製品は既定でチェック済みです。", "이 컴퓨터에서 다음 디자인 소프트웨어를 찾았습니다. 선택한 항목은 「한 번에 차단」을 누르면 네트워크가 차단됩니다. Adobe 제품은 기본으로 선택되어 있습니다." } },
			{ "没有找到 Illustrator / Photoshop / CorelDRAW / Rhino。可以回主窗口把它的快捷方式拖进来屏蔽。",
				new[] { "No Illustrator / Photoshop / CorelDRAW / Rhino installation was found. You can still drag a program's shortcut into the main window to block it.", "Illustrator / Photoshop / CorelDRAW / Rhino は見つかりませんでした。メインウィンドウにショートカットをドラッグしてブロックすることもできます。", "Illustrator / Photoshop / CorelDRAW / Rhino 를 찾지 못했습니다. 기본 창에 바로 가기를 끌어 놓아 차단할 수도 있습니다." } },
			{ "软件", new[] { "Software", "ソフト", "소프트웨어" } },
			{ "位置", new[] { "Location", "場所", "위치" } },
			{ "未屏蔽", new[] { "Not blocked", "未ブロック", "차단 안 됨" } },
			{ "一键屏蔽 ({0})", new[] { "Block ticked ({0})", "まとめてブロック ({0})", "한 번에 차단 ({0})" } },
			{ "全选 / 全不选", new[] { "Select / clear all", "すべて選択 / 解除", "모두 선택 / 해제" } },
			{ "重新扫描", new[] { "Rescan", "再スキャン", "다시 검색" } },
			{ "关闭", new[] { "Close", "閉じる", "닫기" } },
			{ "{0} 的连接", new[] { "Connections of {0}", "{0} の接続", "{0}의 연결" } },
			{ "协议", new[] { "Protocol", "プロトコル", "프로토콜" } },
			{ "本机地址", new[] { "Local address", "ローカルアドレス", "로컬 주소" } },
			{ "远程地址", new[] { "Remote address", "リモートアドレス", "원격 주소" } },
			{ "进程号", new[] { "PID", "PID", "PID" } },
			{ "刷新", new[] { "Refresh", "更新", "새로 고침" } },
			{ "这个程序现在没有连接", new[] { "This program has no connections right now", "このプログラムには現在接続がありません", "이 프로그램은 현재 연결이 없습니다" } },
			{ "监听", new[] { "Listening", "待機中", "수신 대기" } },
			{ "正在连接", new[] { "Connecting", "接続中", "연결 중" } },
			{ "已连接", new[] { "Connected", "接続済み", "연결됨" } },
			{ "正在关闭", new[] { "Closing", "切断中", "닫는 중" } },
			{ "等待关闭", new[] { "Waiting to close", "切断待ち", "닫기 대기" } },
			{ "已关闭", new[] { "Closed", "切断済み", "닫힘" } },
			{ "{0}失败 ({1})", new[] { "{0} failed ({1})", "{0}に失敗しました ({1})", "{0}에 실패했습니다 ({1})" } },
			{ "打开网络过滤引擎", new[] { "Opening the network filter engine", "ネットワークフィルターエンジンのオープン", "네트워크 필터 엔진 열기" } },
			{ "建立过滤子层", new[] { "Creating the filter sublayer", "フィルターサブレイヤーの作成", "필터 하위 계층 만들기" } },
			{ "重建过滤子层", new[] { "Rebuilding the filter sublayer", "フィルターサブレイヤーの再作成", "필터 하위 계층 다시 만들기" } },
			{ "读取屏蔽名单", new[] { "Reading the block list", "ブロックリストの読み込み", "차단 목록 읽기" } },
			{ "写入屏蔽规则", new[] { "Writing the block rules", "ブロックルールの書き込み", "차단 규칙 쓰기" } },
			{ "撤销屏蔽规则", new[] { "Removing the block rules", "ブロックルールの削除", "차단 규칙 제거" } },
			{ "识别程序 {0}", new[] { "Identifying the program {0}", "プログラム {0} の識別", "프로그램 {0} 식별" } },
			{ "没有权限, 需要以管理员身份运行", new[] { "access denied — run as administrator", "権限がありません。管理者として実行してください", "권한이 없습니다. 관리자 권한으로 실행하십시오" } },
			{ "找不到这个程序文件", new[] { "the program file was not found", "プログラムファイルが見つかりません", "프로그램 파일을 찾을 수 없습니다" } },
			{ "错误码 0x{0}", new[] { "error code 0x{0}", "エラーコード 0x{0}", "오류 코드 0x{0}" } },
			{ "需要管理员权限", new[] { "administrator rights required", "管理者権限が必要です", "관리자 권한이 필요합니다" } },
			{ "启动失败 {0}", new[] { "failed to start ({0})", "開始に失敗しました ({0})", "시작 실패 ({0})" } },
			{ "订阅失败 {0}", new[] { "failed to subscribe ({0})", "購読に失敗しました ({0})", "구독 실패 ({0})" } },
			{ "打开会话失败 {0}", new[] { "failed to open the session ({0})", "セッションを開けませんでした ({0})", "세션 열기 실패 ({0})" } }
		};
	}
}
