/*
 * Finds installed copies of four known design programs and shows them in a dialog where the user
 * ticks the ones to block. DesignScan.Scan gathers candidate paths from several sources: registry
 * App Paths, uninstall entries, Rhino install keys, likely program folders, Start menu and desktop
 * shortcuts, and running processes. Every candidate goes through one filter that checks the file
 * name and that the file exists, and drops duplicates. ScanForm calls Scan on every fill or rescan
 * and draws one checkable row per result. The block button copies the ticked paths into Picked and
 * closes with OK; an optional timer saves a screenshot and closes by itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GarneNia {
// 认出本机的设计软件 (Illustrator、Photoshop、CorelDRAW、Rhino), 让用户一键禁止它们联网。
internal class DesignApp {
	public string Kind = "";	// 设计师认的那个名字
	public string Name = "";	// 凑出来的显示名
	public string Path = "";
	public bool Adobe;	// 认得出是 Adobe 的
	/// <summary>
	/// Index of the matching entry in Defs, so programs keep the order of Defs rather than the
	/// order they were found in.
	/// </summary>
	public int Order;	// 在 Defs 里的次序, 排序用它

}

internal static class DesignScan {
	// Adobe 家的标上 Adobe, 扫到时默认勾上。
	static readonly AppDefinition[] Defs = {
		new AppDefinition { Kind = "Illustrator", Adobe = true, Exes = new[] { "Illustrator.exe" } },
		new AppDefinition { Kind = "Photoshop", Adobe = true, Exes = new[] { "Photoshop.exe" } },
		new AppDefinition { Kind = "CorelDRAW", Exes = new[] { "CorelDRW.exe" } },
		new AppDefinition { Kind = "Rhino", Exes = new[] { "Rhino.exe", "Rhino5.exe", "Rhino4.exe" } },
	};

	// 装目录下找 exe 的相对子目录。
	static readonly string[] Rels = { "", "System", "Programs64", "Programs", @"Support Files\Contents\Windows" };
	static readonly string[] DirWords = { "Adobe", "Corel", "Rhino", "McNeel" };
	static readonly string[] NameWords = { "Illustrator", "Photoshop", "CorelDRAW", "Rhino" };

	static bool Has(string s, string[] words) {
		foreach (string w in words) {
			if (s.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
		}
		return false;
	}

	// 认出本机的设计软件。文件存在才算。
	public static List<DesignApp> Scan() {
		// Keyed by full path with case ignored, so the same exe reached from the registry, a
		// shortcut and a process is kept only once, with the name worked out at its first
		// sighting.
		var found = new Dictionary<string, DesignApp>(StringComparer.OrdinalIgnoreCase);
		// Key is the directory plus depth, so a folder probed at depth 0 can still be probed again
		// at depth 2 and reach its subfolders.
		var probed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		// 传进来的路径可能带空格、引号, 先去掉再取全路径。
		Action<string> add = raw => {
			if (string.IsNullOrEmpty(raw)) return;
			string full;
			// For example, a raw value of "C:\Apps\Rhino.exe" with its quotes and a trailing space
			// becomes C:\Apps\Rhino.exe. A path that cannot be parsed is skipped without error.
			try { full = Path.GetFullPath(raw.Trim().Trim('"')); } catch { return; }

			if (found.ContainsKey(full)) return;
			// 文件名全等才算。
			string file = Path.GetFileName(full);
			// k is the index in Defs of the definition whose exe list holds this file name. A name
			// such as Rhino6.exe matches nothing, so it is dropped.
			int k = Array.FindIndex(Defs, d => d.Exes.Any(e => string.Equals(e, file, StringComparison.OrdinalIgnoreCase)));
			if (k < 0 || !FilePaths.Exists(full)) return;

			// 显示名先用文件自带的描述。
			string ver = "";
			try { ver = (FileVersionInfo.GetVersionInfo(FilePaths.Real(full)).FileDescription ?? "").Trim(); } catch { }
			// 描述不带数字多半是占位字符串, 不算有。
			if (!ver.Any(char.IsDigit)) {
				// 一级级往上走, 找名字对得上又带数字的目录, 直到盘根。
				for (string up = Path.GetDirectoryName(full); !string.IsNullOrEmpty(up) && Path.GetFileName(up).Length > 0; up = Path.GetDirectoryName(up)) {
					// Example: for C:\Program Files\Rhino 7\System\Rhino.exe, "System" is passed
					// over and "Rhino 7" is taken as the name. The loop ends at the drive root
					// because the root's file name is empty.
					if (Has(Path.GetFileName(up), NameWords) && Path.GetFileName(up).Any(char.IsDigit)) { ver = Path.GetFileName(up); break; }
				}
			}
			// 都拿不到, 就用设计师认的那个名字。
			if (ver.Length == 0) ver = Defs[k].Kind;

			found[full] = new DesignApp { Kind = Defs[k].Kind, Name = ver, Adobe = Defs[k].Adobe, Order = k, Path = full };
		};

		// 在目录和它的几个常见子目录里找已知的 exe, depth 是还能往下找几层。
		Action<string, int> probe = null;
		probe = (dir, depth) => {
			// Trimming the trailing backslash makes C:\Foo and C:\Foo\ count as the same folder.
			if (string.IsNullOrEmpty(dir) || !probed.Add(dir.TrimEnd('\\') + "|" + depth)) return;
			try {
				if (!Directory.Exists(dir)) return;
				foreach (string rel in Rels) {
					foreach (AppDefinition d in Defs) {
						// An empty rel gives dir\exe itself. Every exe of every definition is
						// tried in every rel, so each folder costs 5 × 6 existence checks.
						foreach (string exe in d.Exes) add(Path.Combine(dir, rel, exe));
					}
				}

				if (depth <= 0) return;
				// Depth 2 reaches the folder, its children and its grandchildren. If one branch
				// throws an exception, that branch stops, and the folders already probed keep
				// their results.
				foreach (string sub in Directory.GetDirectories(dir)) probe(sub, depth - 1);
			} catch { }
		};

		// Both registry views are read so that 32-bit and 64-bit registrations are both seen. When
		// both views point to the same path, found keeps just one entry.
		foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) {
			foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser }) {
				try {
					using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view)) {
						foreach (AppDefinition d in Defs) {
							foreach (string exe in d.Exes) {
								using (RegistryKey k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe)) {
									// The key's default value is taken as the exe path.
									if (k != null) add(k.GetValue("") as string);
								}
							}
						}

						// 卸载记录里名字对得上的, 去它的 InstallLocation 找。
						using (RegistryKey un = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")) {
							if (un != null) {
								foreach (string sub in un.GetSubKeyNames()) {
									using (RegistryKey k = un.OpenSubKey(sub)) {
										if (k == null || !Has(k.GetValue("DisplayName") as string ?? "", NameWords)) continue;
										// Depth 0 looks only at the install folder and its Rels
										// subfolders.
										probe(k.GetValue("InstallLocation") as string, 0);
									}
								}
							}
						}

						using (RegistryKey rhino = root.OpenSubKey(@"SOFTWARE\McNeel\Rhinoceros")) {
							if (rhino != null) {
								// Each subkey here is read as one installed version, with its own
								// Install key.
								foreach (string sub in rhino.GetSubKeyNames()) {
									using (RegistryKey k = rhino.OpenSubKey(sub + @"\Install")) {
										if (k == null) continue;
										add(k.GetValue("ExePath") as string);
										probe(k.GetValue("InstallPath") as string, 0);
									}
								}
							}
						}
					}
				} catch { }
			}
		}

		// 只扫本地盘根和 Program Files 下名字对得上的目录, 往下最多两层。
		foreach (DriveInfo drv in DriveInfo.GetDrives()) {
			// Only fixed drives are read, which leaves out removable and network drives.
			if (drv.DriveType != DriveType.Fixed) continue;
			foreach (string pf in new[] { "", "Program Files", "Program Files (x86)" }) {
				try {
					string root = Path.Combine(drv.Name, pf);
					if (!Directory.Exists(root)) continue;
					foreach (string sub in Directory.GetDirectories(root)) {
						// Only top-level folders whose names contain a DirWords entry are probed.
						if (Has(Path.GetFileName(sub), DirWords)) probe(sub, 2);
					}
				} catch { }
			}
		}

		// 开始菜单和桌面的快捷方式。
		foreach (var folder in new[] { Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory }) {
			try {
				string dir = Environment.GetFolderPath(folder);
				if (dir.Length == 0 || !Directory.Exists(dir)) continue;
				// If any subfolder throws an exception during the recursive listing, the whole
				// special folder is skipped.
				foreach (string lnk in Directory.GetFiles(dir, "*.lnk", SearchOption.AllDirectories)) add(ShortcutResolver.Raw(lnk));
			} catch { }
		}

		// 正在跑的进程也认一遍。
		try {
			foreach (Process p in Process.GetProcesses()) {
				using (p) {
					// ProcessName has no extension, so .exe is added before comparing it with
					// Defs.
					string n = p.ProcessName + ".exe";
					if (Defs.Any(d => d.Exes.Any(e => string.Equals(e, n, StringComparison.OrdinalIgnoreCase)))) add(Procs.PathOf(p.Id));
				}
			}
		} catch { }

		// 按 Defs 的次序排, 同一种再按名字、路径。
		return found.Values.OrderBy(a => a.Order).ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ThenBy(a => a.Path, StringComparer.OrdinalIgnoreCase).ToList();
	}

	class AppDefinition {
		public string Kind;
		public bool Adobe;
		public string[] Exes;
	}
}

// 让用户看到认出了哪些设计软件, 一键屏蔽, 或者知道为什么找不到。
internal class ScanForm : Form {
	public readonly List<string> Picked = new List<string>();
	/// <summary>
	/// Called with a full path. It decides the status text, the grey color, and whether a row can
	/// be ticked.
	/// </summary>
	readonly Func<string, bool> isBlocked;
	readonly ListView lv = new ListView();
	readonly Button btnBlock = new Button();
	readonly Button btnAll = new Button();
	readonly Button btnRescan = new Button();
	readonly Button btnClose = new Button();
	readonly Label hint = new Label();
	readonly ImageList icons = new ImageList();
	readonly float scale;
	/// <summary>
	/// Set while Fill rebuilds the list. This stops the check veto and the button refresh from
	/// running on rows added in code.
	/// </summary>
	bool filling; // 填窗口时的 ItemChecked 别往回调

	/// <summary>
	/// Example: with scale 1.5, S(24) gives 36.
	/// </summary>
	int S(int v) { return (int)Math.Round(v * scale); }

	// scale 是显示缩放比例, 尺寸都经 S() 换算。
	// shotPath 给自验截图用: 不为空时过一会儿截图存盘, 再把勾上的写到旁边的文本里。
	public ScanForm(Font font, float scale, Func<string, bool> isBlocked, string shotPath) {
		this.scale = scale;
		this.isBlocked = isBlocked;
		Text = Localizer.Translate("扫描设计软件");
		Font = font;
		// A screenshot run has no owner window, so it is centered on the screen.
		StartPosition = shotPath == null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
		ClientSize = new Size(S(800), S(480));
		MinimumSize = new Size(S(620), S(320));
		MinimizeBox = false;
		MaximizeBox = false;
		ShowInTaskbar = shotPath != null;
		ShowIcon = false;
		BackColor = Color.White;

		hint.Dock = DockStyle.Top;
		hint.Height = S(54);
		hint.Padding = new Padding(S(16), S(12), S(16), S(4));
		hint.ForeColor = Color.FromArgb(102, 102, 102);

		icons.ColorDepth = ColorDepth.Depth32Bit;
		icons.ImageSize = new Size(S(24), S(24)); // 24px
		lv.Dock = DockStyle.Fill;
		lv.View = View.Details;
		lv.CheckBoxes = true;
		lv.FullRowSelect = true;
		lv.BorderStyle = BorderStyle.None;
		lv.HeaderStyle = ColumnHeaderStyle.Nonclickable;
		lv.SmallImageList = icons;
		lv.ShowItemToolTips = true;
		lv.MultiSelect = false;
		lv.Columns.Add(Localizer.Translate("软件"), S(250));
		lv.Columns.Add(Localizer.Translate("位置"), S(420));
		lv.Columns.Add(Localizer.Translate("状态"), S(100));
		// 屏蔽过的勾不上。
		lv.ItemCheck += (s, e) => {
			if (filling) return;
			ListViewItem it = e.Index >= 0 && e.Index < lv.Items.Count ? lv.Items[e.Index] : null;
			// Any attempt to tick a blocked row is changed back to unchecked, whether it comes
			// from a click or from code.
			if (it != null && it.Tag != null && isBlocked(((DesignApp)it.Tag).Path)) e.NewValue = CheckState.Unchecked;
		};
		// 勾选变了之后再更新按钮上的计数。
		lv.ItemChecked += (s, e) => {
			// The refresh is queued with BeginInvoke, which needs a window handle. Before the
			// handle exists, the Shown handler covers the first count.
			if (!filling && IsHandleCreated) BeginInvoke(new Action(UpdateButtons));
		};
		Shown += (s, e) => UpdateButtons();

		Controls.Add(lv);

		// 底部按钮栏。
		Panel bar = new Panel { Dock = DockStyle.Bottom, Height = S(56), Width = ClientSize.Width };
		bar.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Color.FromArgb(232, 232, 232) });
		// 按钮宽度按文字量, 不小于 minW。
		Func<Button, string, int, Button> make = (b, text, minW) => {
			b.Text = text;
			b.FlatStyle = FlatStyle.System;
			// Example: at scale 1, text 120px wide gives 150, and text 60px wide with minW 100
			// gives 100.
			b.Size = new Size(Math.Max(S(minW), TextRenderer.MeasureText(text, font).Width + S(30)), S(30));
			bar.Controls.Add(b);
			return b;
		};
		make(btnAll, Localizer.Translate("全选 / 全不选"), 100).Location = new Point(S(16), S(13));
		make(btnRescan, Localizer.Translate("重新扫描"), 90).Location = new Point(btnAll.Right + S(10), S(13));
		make(btnClose, Localizer.Translate("关闭"), 84);
		// The width is measured from a sample count of 88, so the real count set later by
		// UpdateButtons fits without resizing.
		make(btnBlock, Localizer.TranslateFormat("一键屏蔽 ({0})", 88), 130);
		// These positions use the bar's width at construction. The right anchor then keeps both
		// buttons to the right when the window is resized.
		btnClose.Location = new Point(bar.Width - S(16) - btnClose.Width, S(13));
		btnBlock.Location = new Point(btnClose.Left - S(10) - btnBlock.Width, S(13));
		btnClose.Anchor = btnBlock.Anchor = AnchorStyles.Top | AnchorStyles.Right;

		btnAll.Click += (s, e) => {
			// 屏蔽过的不算; 有没勾上的就全勾, 否则全不勾。
			List<ListViewItem> rows = lv.Items.Cast<ListViewItem>().Where(i => i != null && !isBlocked(((DesignApp)i.Tag).Path)).ToList();
			// If any row is still unticked, all rows are ticked. Only when every row is already
			// ticked does a click clear them all.
			bool check = rows.Any(i => !i.Checked);
			foreach (ListViewItem i in rows) i.Checked = check;
		};
		btnRescan.Click += (s, e) => Fill();
		// Setting DialogResult closes a modal dialog.
		btnClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; };
		// 把勾上的路径交回去。
		btnBlock.Click += (s, e) => {
			Picked.Clear();
			// Every row carries a DesignApp in Tag, set in Fill.
			foreach (ListViewItem i in lv.Items) if (i.Checked) Picked.Add(((DesignApp)i.Tag).Path);
			DialogResult = DialogResult.OK;
		};
		AcceptButton = btnBlock;
		CancelButton = btnClose;
		Controls.Add(bar);

		Controls.Add(hint); // 最后加的最先停靠, hint 排在最上面
		Fill();

		if (shotPath != null) {
			System.Windows.Forms.Timer snap = new System.Windows.Forms.Timer { Interval = 1500 };
			snap.Tick += (s, e) => {
				snap.Stop();
				try {
					// Width and Height are the whole window, frame included, not just the client
					// area.
					using (Bitmap b = new Bitmap(Width, Height)) {
						DrawToBitmap(b, new Rectangle(0, 0, Width, Height));
						b.Save(shotPath, System.Drawing.Imaging.ImageFormat.Png);
					}
					// This sets DialogResult to OK. Close below then ends the dialog.
					btnBlock.PerformClick(); // 走一遍「一键屏蔽」, 把勾上的填进 Picked
					// Writes one path per line in UTF-8 with no BOM. If there are no picks, the
					// file is empty.
					File.WriteAllLines(shotPath + ".picked.txt", Picked.ToArray(), new UTF8Encoding(false));
				} catch { }
				Close();
			};
			snap.Start();
		}
	}

	void Fill() {
		Cursor = Cursors.WaitCursor;
		// The scan runs on the UI thread, so the window does not respond until it finishes. The
		// wait cursor shows this.
		List<DesignApp> apps = DesignScan.Scan();
		filling = true;
		lv.BeginUpdate();
		lv.Items.Clear();
		// The icons are cleared together with the rows, so each row's image index equals its
		// position.
		icons.Images.Clear();
		foreach (DesignApp a in apps) {
			bool blocked = isBlocked(a.Path);
			icons.Images.Add(AppMeta.Get(a.Path, icons.ImageSize.Width).Icon);
			ListViewItem it = new ListViewItem(new[] { a.Name, a.Path, blocked ? Localizer.Translate("已屏蔽") : Localizer.Translate("未屏蔽") }, icons.Images.Count - 1);
			it.Tag = a;
			it.ToolTipText = a.Path;
			// Rows for Adobe programs start ticked unless they are already blocked. Blocked rows
			// are never ticked here.
			it.Checked = a.Adobe && !blocked;
			if (blocked) it.ForeColor = Color.FromArgb(153, 153, 153);
			lv.Items.Add(it);
		}
		lv.EndUpdate();
		filling = false;
		hint.Text = apps.Count > 0
			? Localizer.Translate("本机找到下面这些设计软件。勾上的点【一键屏蔽】就禁止联网; Adobe 的已默认勾上。")
			: Localizer.Translate("没有找到 Illustrator / Photoshop / CorelDRAW / Rhino。可以回主窗口把它的快捷方式拖进来屏蔽。");

		UpdateButtons();
		Cursor = Cursors.Default;
	}

	void UpdateButtons() {
		// Counts only the ticked rows. The block button is disabled at zero, so OK is never
		// returned with an empty Picked from a user click.
		int picked = lv.Items.Cast<ListViewItem>().Count(i => i != null && i.Checked);
		btnBlock.Text = Localizer.TranslateFormat("一键屏蔽 ({0})", picked);
		btnBlock.Enabled = picked > 0;
		btnAll.Enabled = lv.Items.Count > 0;
	}
}
}
