/*
 * Shows, once a second, which programs hold connections or move traffic, and lets an administrator
 * block or restore them. Sample merges every process of one executable into a single Row in
 * `sample`, using Conn.Query for connection counts and trace.Take for byte counts. ReloadBlocked
 * fills `blocked` from FirewallBlocker.List. Rebuild joins the two for the current tab, applies
 * the search box and the sort, and hands the result to a virtual-mode grid that reads `rows` by
 * index. Toggle, BlockMany (used by drops and the scan dialog) and AddProgram change the firewall,
 * then reload and rebuild. Without admin rights the form is read-only and traffic tracing never
 * starts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
namespace GarneNia
{
	/// <summary>
	/// Implements IMessageFilter so WM_DROPFILES for any of its windows is seen before dispatch,
	/// which lets Explorer drops reach the form even when it runs elevated.
	/// </summary>
	class MainForm : Form,IMessageFilter
	{
		static readonly Color Orange=Color.FromArgb(255,140,0);
		static readonly Color Green=Color.FromArgb(43,164,113);
		static readonly Color Red=Color.FromArgb(229,72,77);
		static readonly Color Ink=Color.FromArgb(51,51,51);
		static readonly Color Gray=Color.FromArgb(153,153,153);
		static readonly Color SelBack=Color.FromArgb(255,245,230);
		static readonly Color HeadBack=Color.FromArgb(245,245,245);
		static readonly Color Line=Color.FromArgb(232,232,232);

		// 所有数值在开发机(100%缩放)上排布, 这里按实际 DPI 放大
		int S(int v){return (int)Math.Round(v*scale);}

		readonly bool admin;readonly string shotPath;readonly string dropLog;
		/// <summary>
		/// DpiX divided by 96, set once in the constructor before any control is sized; at 144 DPI
		/// it is 1.5, so S(46) gives 69.
		/// </summary>
		readonly float scale;
		readonly Font fontUi,fontSmall,fontTab;
		readonly DataGridView grid=new DataGridView();
		readonly Label tabLive=new Label(),tabBlocked=new Label();
		readonly Label lblDown=new Label(),lblUp=new Label(),lblHint=new Label();
		readonly Panel tabLine=new Panel();
		readonly TextBox search=new TextBox();
		readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer();
		readonly ContextMenuStrip menu=new ContextMenuStrip();
		readonly NetTrace trace=new NetTrace();
		readonly Stopwatch clock=Stopwatch.StartNew();
		/// <summary>
		/// Incremented only while admin and at least one program is blocked, because of the
		/// short-circuit in the tick handler; every 20th such tick resyncs proxy ports.
		/// </summary>
		int ticks;
		/// <summary>
		/// Keyed by program path, case-insensitively. ReloadBlocked swaps in a whole new
		/// dictionary, and a failed reload keeps the previous one.
		/// </summary>
		Dictionary<string,BlockEntry> blocked=new Dictionary<string,BlockEntry>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// The latest one-second snapshot, keyed by Row.Key. Sample replaces it each tick, so
		/// counters never carry over between ticks.
		/// </summary>
		Dictionary<string,Row> sample=new Dictionary<string,Row>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// The grid is in virtual mode and pulls every value from this list by row index, so each
		/// handler bounds-checks the index against it.
		/// </summary>
		List<Row> rows=new List<Row>();
		bool showBlocked,sortAsc=true;int sortCol;
		/// <summary>
		/// Selection is remembered by key rather than by index, because row order and count change
		/// on every rebuild.
		/// </summary>
		string selKey="";
		/// <summary>
		/// True while Rebuild clears and restores the selection, so the SelectionChanged handler
		/// does not overwrite selKey with the transient empty selection.
		/// </summary>
		bool syncing;
		/// <summary>
		/// Clock time of the previous Sample; the gap since then turns byte counts into per-second
		/// rates.
		/// </summary>
		double lastTick;
		string listError="";
		/// <summary>
		/// When set, OnShown feeds this path through the normal drop handling shortly after the
		/// window appears.
		/// </summary>
		public string DebugDrop;
		public static string Title{get{return Localizer.Translate("Acute锐角系列软件 - 联网屏蔽");}}
		/// <summary>
		/// Base header texts. Rebuild appends the sort arrow to copies of them, so these strings
		/// stay clean.
		/// </summary>
		readonly string[] Heads={Localizer.Translate("程序名称"),Localizer.Translate("下载速度"),Localizer.Translate("上传速度"),Localizer.Translate("连接数"),Localizer.Translate("状态"),Localizer.Translate("操作")};

		/// <summary>
		/// A non-null shotPath saves a PNG of the window after shotDelayMs and closes it. A
		/// non-null dropLog logs how dropped files resolve and closes after the first drop, or
		/// after 40 seconds.
		/// </summary>
		public MainForm(bool admin,string shotPath,string dropLog,int shotDelayMs=3500)
		{
			this.admin=admin;this.shotPath=shotPath;this.dropLog=dropLog;
			// Must run before the first S() call; every size below depends on it.
			using(Graphics g=CreateGraphics())scale=g.DpiX/96f;
			fontUi=new Font(Localizer.FontName,9);
			fontSmall=new Font(Localizer.FontName,8.25f);
			fontTab=new Font(Localizer.FontName,10.5f);
			Text=admin?Title:Title+Localizer.Translate(" (只读, 未以管理员身份运行)");
			Font=fontUi;
			BackColor=Color.White;ForeColor=Ink;
			StartPosition=FormStartPosition.CenterScreen;
			ClientSize=new Size(S(900),S(600));
			MinimumSize=new Size(S(720),S(420));
			try
			{
				// Any failure loading the embedded icon falls back to the executable's associated
				// icon, and failing that the default icon stays.
				using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("Acute2.ico"))Icon=new Icon(s);
			}
			catch
			{
				try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
			}
			// The grid is brought to front inside BuildGrid, so as the Fill-docked control it
			// takes only the space the top and bottom bars leave.
			BuildTop();
			BuildGrid();
			BuildBottom();
			BuildMenu();
			EnableDrops();
			if(admin)
			{
				// Tracing and the firewall upgrade and proxy sync need elevation, so they run only
				// as admin, and firewall failures here are ignored.
				trace.Start();
				try{FirewallBlocker.Upgrade();FirewallBlocker.SyncProxyPorts();}catch{}
			}
			// Loads blocked programs before the first sample so the first paint already shows
			// status. A failure goes to listError and appears in the hint line rather than a
			// message box.
			ReloadBlocked(false);
			// On this first call the clock has barely started, so dt is clamped to its 0.2 second
			// floor.
			Sample();
			Rebuild();
			timer.Interval=1000;
			timer.Tick+=delegate
			{
				Sample();
				if(admin&&blocked.Count>0&&++ticks%20==0)
				{
					// A positive result from SyncProxyPorts means firewall rules changed, so the
					// blocked list is read again before this tick's rebuild.
					try{if(FirewallBlocker.SyncProxyPorts()>0)ReloadBlocked(false);}catch{}
				}
				Rebuild();
			};
			timer.Start();
			if(shotPath!=null)
			{
				// Screenshot mode: DrawToBitmap captures the whole window including its frame, and
				// the form closes whether or not the save succeeded.
				System.Windows.Forms.Timer t=new System.Windows.Forms.Timer();
				t.Interval=shotDelayMs;
				t.Tick+=delegate
				{
					t.Stop();
					try
					{
						using(Bitmap b=new Bitmap(Width,Height))
						{
							DrawToBitmap(b,new Rectangle(0,0,Width,Height));
							b.Save(shotPath,ImageFormat.Png);
						}
					}
					catch{}
					Close();
				};
				t.Start();
			}
			if(dropLog!=null)
			{
				// 自动测试拖放路径: 强制置顶, 超时后自动关闭
				TopMost=true;
				System.Windows.Forms.Timer t=new System.Windows.Forms.Timer();
				t.Interval=40000;
				t.Tick+=delegate{t.Stop();Close();};
				t.Start();
			}
		}

		/// <summary>
		/// Only WM_DROPFILES is consumed; every other message returns false and is dispatched
		/// normally. Returning true stops the drop from reaching the target control, since the drop
		/// is handled here.
		/// </summary>
		public bool PreFilterMessage(ref Message m)
		{
			if(m.Msg!=0x0233)return false;// WM_DROPFILES
			List<string> files=new List<string>();
			// An index of uint.MaxValue asks for the number of dropped files instead of a name; a
			// name that returns 0 characters is skipped.
			uint n=NativeMethods.DragQueryFileW(m.WParam,uint.MaxValue,null,0);
			for(uint i=0;i<n;i++)
			{
				StringBuilder sb=new StringBuilder(1024);
				if(NativeMethods.DragQueryFileW(m.WParam,i,sb,sb.Capacity)>0)files.Add(sb.ToString());
			}
			// Releases the drop handle, so it must come after every DragQueryFileW call that uses
			// it.
			NativeMethods.DragFinish(m.WParam);
			// Deferred with BeginInvoke so the dialogs OnDropped may show do not run inside the
			// message filter.
			if(files.Count>0)BeginInvoke((Action)delegate{OnDropped(files);});
			return true;
		}

		/// <summary>
		/// WM_DROPFILES goes to the window under the cursor, so every descendant is registered,
		/// including controls added later and handles that are re-created.
		/// </summary>
		void AcceptDrops(Control c)
		{
			if(c.IsHandleCreated)NativeMethods.DragAcceptFiles(c.Handle,true);
			c.HandleCreated+=delegate(object s,EventArgs e){NativeMethods.DragAcceptFiles(((Control)s).Handle,true);};
			c.ControlAdded+=delegate(object s,ControlEventArgs e){AcceptDrops(e.Control);};
			foreach(Control k in c.Controls)AcceptDrops(k);
		}

		// 以管理员身份运行时, 资源管理器发来的拖放消息会被拦下, 这里放行并自己处理 WM_DROPFILES
		void EnableDrops()
		{
			NativeMethods.ChangeWindowMessageFilter(0x0233,1);// WM_DROPFILES
			NativeMethods.ChangeWindowMessageFilter(0x004A,1);// WM_COPYDATA
			NativeMethods.ChangeWindowMessageFilter(0x0049,1);// WM_COPYGLOBALDATA
			// Registers the form and all of its children; the message filter below then catches
			// drops aimed at any of them.
			AcceptDrops(this);
			Application.AddMessageFilter(this);
		}

		/// <summary>
		/// Test hook: 1.5 seconds after the form is shown, DebugDrop goes through OnDropped exactly
		/// as a real drop would.
		/// </summary>
		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			if(DebugDrop==null)return;
			System.Windows.Forms.Timer t=new System.Windows.Forms.Timer();
			t.Interval=1500;
			t.Tick+=delegate
			{
				t.Stop();
				OnDropped(new List<string>(new[]{DebugDrop}));
			};
			t.Start();
		}

		/// <summary>
		/// Resolves .lnk files to their targets and keeps only existing .exe targets. Anything else
		/// is reported by the dropped file's own name without extension, so a shortcut Foo.lnk
		/// whose program is gone is listed as "Foo".
		/// </summary>
		void OnDropped(List<string> files)
		{
			List<string> exes=new List<string>();
			List<string> other=new List<string>();
			foreach(string f in files)
			{
				string target=string.Equals(Path.GetExtension(f),".lnk",StringComparison.OrdinalIgnoreCase)?ShortcutResolver.Target(f):f;
				if(dropLog!=null)File.AppendAllText(dropLog,f+" => "+target+"\n",new UTF8Encoding(false));
				if(string.Equals(Path.GetExtension(target),".exe",StringComparison.OrdinalIgnoreCase)&&FilePaths.Exists(target))exes.Add(target);
				else other.Add(Path.GetFileNameWithoutExtension(f));
			}
			// Drop-log mode stops after logging, so no firewall change is ever made.
			if(dropLog!=null){Close();return;}
			Activate();
			if(!admin){NeedAdmin();return;}
			BlockMany(exes);
			if(other.Count>0)
				MessageBox.Show(this,Localizer.TranslateFormat("下面这些不是程序(或者快捷方式指向的程序找不到), 没有屏蔽:\n\n{0}\n\n请拖程序的快捷方式或 exe 文件。",string.Join("\n",other)),Title,MessageBoxButtons.OK,MessageBoxIcon.Information);
		}

		/// <summary>
		/// Blocks each path in turn. Paths already blocked are skipped but still count as `last`.
		/// System programs need confirmation, and one failure shows a message without stopping the
		/// rest. The list is reloaded once at the end, and the blocked tab then scrolls to the last
		/// path that ended up blocked.
		/// </summary>
		void BlockMany(List<string> targets)
		{
			string last="";
			foreach(string p in targets)
			{
				if(blocked.ContainsKey(p)){last=p;continue;}
				if(!ConfirmSystem(p))continue;
				try{FirewallBlocker.Block(p);last=p;}catch(Exception ex){MessageBox.Show(this,ex.Message,Title,MessageBoxButtons.OK,MessageBoxIcon.Warning);}
			}
			ReloadBlocked(true);
			// When nothing was blocked or already blocked, the current tab stays as it is.
			if(last.Length>0)SetTab(true,last);
		}

		/// <summary>
		/// The scan dialog gets a predicate that marks programs already blocked. The admin check
		/// comes only after picking, so a non-admin user can still browse the results.
		/// </summary>
		void ScanDesign()
		{
			using(ScanForm f=new ScanForm(fontUi,scale,delegate(string p){return blocked.ContainsKey(p);},null))
			{
				if(f.ShowDialog(this)!=DialogResult.OK||f.Picked.Count==0)return;
				if(!admin){NeedAdmin();return;}
				BlockMany(f.Picked);
			}
		}

		void NeedAdmin()
		{
			MessageBox.Show(this,Localizer.Translate("屏蔽联网需要管理员权限。\n请关掉本窗口, 右键程序选「以管理员身份运行」。"),Title,MessageBoxButtons.OK,MessageBoxIcon.Information);
		}

		/// <summary>
		/// Non-system paths pass at once. For system paths the warning defaults to No, and only an
		/// explicit Yes lets blocking go ahead.
		/// </summary>
		bool ConfirmSystem(string path)
		{
			if(!FilePaths.IsSystem(path))return true;
			return MessageBox.Show(this,
				Localizer.TranslateFormat("{0} 是 Windows 自带的系统程序。\n\n屏蔽它可能让整台电脑上不了网(域名解析、系统更新、时间同步等都靠系统程序)。\n\n确定要屏蔽吗?",Path.GetFileName(path)),
				Title,MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)==DialogResult.Yes;
		}

		/// <summary>
		/// Stops the timer, drop filter, trace and firewall session, so no further sample or drop
		/// is handled.
		/// </summary>
		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			timer.Stop();
			Application.RemoveMessageFilter(this);
			trace.Stop();
			FirewallBlocker.Close();
			base.OnFormClosed(e);
		}

		/// <summary>
		/// Builds two label tabs with an orange underline panel that SetTab moves between them; the
		/// tabs are wider when Localizer.Lang is not 0. Below them is a row with the total-speed
		/// labels and the search box.
		/// </summary>
		void BuildTop()
		{
			Panel top=new Panel{Dock=DockStyle.Top,Height=S(46)};
			tabLive.Text=Localizer.Translate("联网程序");tabBlocked.Text=Localizer.Translate("已屏蔽");
			int x=S(20),tabw=S(Localizer.Lang==0?130:190);
			tabLive.Font=fontTab;
			tabBlocked.Font=fontTab;
			foreach(Label tab in new[]{tabLive,tabBlocked})
			{
				tab.AutoSize=false;
				tab.TextAlign=ContentAlignment.MiddleCenter;
				tab.SetBounds(x,S(6),tabw,S(34));
				tab.Cursor=Cursors.Hand;
				top.Controls.Add(tab);
				x+=tabw;
			}
			tabLive.Click+=delegate{SetTab(false,"");};
			tabBlocked.Click+=delegate{SetTab(true,"");};
			tabLine.BackColor=Orange;
			tabLine.SetBounds(S(20),S(42),tabw,S(2));
			top.Controls.Add(tabLine);
			Panel line=new Panel{Dock=DockStyle.Bottom,Height=1,BackColor=Line};
			top.Controls.Add(line);
			tabLine.BringToFront();

			Panel row=new Panel{Dock=DockStyle.Top,Height=S(40),Width=ClientSize.Width};// 先指定宽度, 搜索框才能靠右摆放
			lblDown.AutoSize=true;lblUp.AutoSize=true;
			lblDown.Location=new Point(S(22),S(11));lblUp.Location=new Point(S(230),S(11));
			row.Controls.Add(lblDown);row.Controls.Add(lblUp);
			search.Width=S(190);
			// Placed from the row's preset width and anchored right, so the box keeps its S(20)
			// gap from the right edge as the window resizes.
			search.Location=new Point(row.Width-S(190)-S(20),S(8));
			search.Anchor=AnchorStyles.Top|AnchorStyles.Right;
			search.TextChanged+=delegate{Rebuild();};
			// The cue banner needs a window handle, so it is sent on handle creation and again if
			// the handle is re-created.
			search.HandleCreated+=delegate{
				NativeMethods.SendMessageW(search.Handle,0x1501,(IntPtr)1,Localizer.Translate("搜索程序名"));// EM_SETCUEBANNER
			};
			row.Controls.Add(search);

			// Added before `top`, which sits further back in z-order, docks first and stays above
			// this row.
			Controls.Add(row);
			Controls.Add(top);
		}

		/// <summary>
		/// The grid holds no data itself. CellValueNeeded reads `rows`, CellFormatting colours
		/// cells by state, and PaintNameCell draws the icon and two text lines. Column 5 acts as a
		/// link that toggles blocking, and a double-click elsewhere opens the connection list.
		/// </summary>
		void BuildGrid()
		{
			grid.Dock=DockStyle.Fill;
			grid.VirtualMode=true;
			grid.ReadOnly=true;
			grid.AllowUserToAddRows=false;
			grid.AllowUserToDeleteRows=false;
			grid.AllowUserToResizeRows=false;
			grid.AllowUserToOrderColumns=false;
			grid.RowHeadersVisible=false;
			grid.MultiSelect=false;
			grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;
			grid.BorderStyle=BorderStyle.None;
			grid.BackgroundColor=Color.White;
			grid.CellBorderStyle=DataGridViewCellBorderStyle.None;
			grid.ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.None;
			grid.EnableHeadersVisualStyles=false;
			grid.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
			grid.ColumnHeadersHeight=S(36);
			grid.ColumnHeadersDefaultCellStyle.BackColor=HeadBack;
			grid.ColumnHeadersDefaultCellStyle.ForeColor=Ink;
			grid.ColumnHeadersDefaultCellStyle.SelectionBackColor=HeadBack;
			grid.ColumnHeadersDefaultCellStyle.SelectionForeColor=Ink;
			grid.ColumnHeadersDefaultCellStyle.Font=fontUi;
			grid.DefaultCellStyle.BackColor=Color.White;
			grid.DefaultCellStyle.ForeColor=Ink;
			grid.DefaultCellStyle.SelectionBackColor=SelBack;
			grid.DefaultCellStyle.SelectionForeColor=Ink;
			grid.DefaultCellStyle.Font=fontUi;
			grid.RowTemplate.Height=S(48);
			grid.ShowCellToolTips=true;
			// DoubleBuffered is protected on Control, so it is set through reflection to cut
			// flicker from the once-a-second repaint.
			typeof(Control).GetProperty("DoubleBuffered",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(grid,true,null);

			// Entry 0 is unused because the first column fills the remaining width.
			int[] widths={0,120,120,110,100,110};
			for(int i=0;i<Heads.Length;i++)
			{
				DataGridViewTextBoxColumn col=new DataGridViewTextBoxColumn();
				col.HeaderText=Heads[i];
				col.SortMode=DataGridViewColumnSortMode.NotSortable;
				col.Resizable=DataGridViewTriState.False;
				if(i==0)
				{
					col.AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill;
					col.MinimumWidth=S(240);
					// 表头没有图标, 左边留出图标的位置, 让列名和程序名对齐
					col.HeaderCell.Style.Padding=new Padding(S(52),0,0,0);
				}
				else col.Width=S(widths[i]);
				grid.Columns.Add(col);
			}

			grid.CellValueNeeded+=delegate(object s,DataGridViewCellValueEventArgs e)
			{
				if(e.RowIndex<0||e.RowIndex>=rows.Count)return;
				Row r=rows[e.RowIndex];
				switch(e.ColumnIndex)
				{
				case 0:e.Value=r.Name;break;
				// Speeds are shown only when the process is running and tracing works; otherwise a
				// dash stands in.
				case 1:e.Value=r.Running&&trace.Running?Speed(r.Down):"—";break;
				case 2:e.Value=r.Running&&trace.Running?Speed(r.Up):"—";break;
				case 3:e.Value=r.Running?r.Conns.ToString():"—";break;
				case 4:e.Value=r.Blocked?Localizer.Translate("已屏蔽"):r.Running?Localizer.Translate("允许"):Localizer.Translate("未运行");break;
				case 5:e.Value=r.Blocked?Localizer.Translate("恢复联网"):r.CanBlock?Localizer.Translate("禁止联网"):"—";break;
				}
			};
			grid.CellFormatting+=delegate(object s,DataGridViewCellFormattingEventArgs e)
			{
				if(e.RowIndex<0||e.RowIndex>=rows.Count)return;
				Row r=rows[e.RowIndex];
				Color c=Ink;
				// Connection counts turn orange only when above zero, and the action column is
				// green to restore, orange to block, gray when nothing applies. SelectionForeColor
				// gets the same colour so selecting a row keeps these colours.
				if(e.ColumnIndex==3)c=r.Running&&r.Conns>0?Orange:Gray;
				else if(e.ColumnIndex==4)c=r.Blocked?Red:Gray;
				else if(e.ColumnIndex==5)c=r.Blocked?Green:(r.CanBlock?Orange:Gray);
				else if(e.ColumnIndex!=0&&(!r.Running||!trace.Running))c=Gray;
				e.CellStyle.ForeColor=c;
				e.CellStyle.SelectionForeColor=c;
			};
			grid.CellPainting+=PaintNameCell;
			grid.CellToolTipTextNeeded+=delegate(object s,DataGridViewCellToolTipTextNeededEventArgs e)
			{
				if(e.RowIndex>=0&&e.RowIndex<rows.Count&&e.ColumnIndex==0)
					e.ToolTipText=rows[e.RowIndex].Path.Length>0?rows[e.RowIndex].Path:Localizer.Translate("系统进程, 取不到程序路径");
			};
			grid.CellMouseMove+=delegate(object s,DataGridViewCellMouseEventArgs e)
			{
				// Shows the hand cursor only on action cells that Toggle would act on.
				bool link=e.RowIndex>=0&&e.RowIndex<rows.Count&&e.ColumnIndex==5&&(rows[e.RowIndex].Blocked||rows[e.RowIndex].CanBlock);
				grid.Cursor=link?Cursors.Hand:Cursors.Default;
			};
			grid.CellMouseLeave+=delegate{grid.Cursor=Cursors.Default;};
			grid.CellClick+=delegate(object s,DataGridViewCellEventArgs e)
			{
				if(e.RowIndex>=0&&e.RowIndex<rows.Count&&e.ColumnIndex==5)Toggle(rows[e.RowIndex]);
			};
			grid.CellDoubleClick+=delegate(object s,DataGridViewCellEventArgs e)
			{
				if(e.RowIndex>=0&&e.RowIndex<rows.Count&&e.ColumnIndex!=5)ShowConns(rows[e.RowIndex]);
			};
			grid.CellMouseDown+=delegate(object s,DataGridViewCellMouseEventArgs e)
			{
				if(e.Button!=MouseButtons.Right||e.RowIndex<0||e.RowIndex>=rows.Count)return;
				grid.ClearSelection();
				grid.Rows[e.RowIndex].Selected=true;
				menu.Show(Cursor.Position);
			};
			grid.ColumnHeaderMouseClick+=delegate(object s,DataGridViewCellMouseEventArgs e)
			{
				if(e.ColumnIndex==5)return;
				// Clicking the same header flips the direction. A new column starts ascending for
				// names and descending for the others, so the first click on download speed puts
				// the fastest program on top.
				if(sortCol==e.ColumnIndex)sortAsc=!sortAsc;else{sortCol=e.ColumnIndex;sortAsc=e.ColumnIndex==0;}
				Rebuild();
			};
			// Only user-driven selection changes update selKey; changes made inside Rebuild are
			// ignored via syncing.
			grid.SelectionChanged+=delegate{if(!syncing){Row cur=Current();selKey=cur==null?"":cur.Key;}};

			Controls.Add(grid);
			grid.BringToFront();
		}

		/// <summary>
		/// Buttons are laid out left to right, each at least a minimum width or its text width plus
		/// S(30), so longer translations are not clipped. The hint label takes the remaining width
		/// and stretches with the bar.
		/// </summary>
		void BuildBottom()
		{
			Panel bar=new Panel{Dock=DockStyle.Bottom,Height=S(50),Width=ClientSize.Width};
			Panel line=new Panel{Dock=DockStyle.Top,Height=1,BackColor=Line};
			bar.Controls.Add(line);

			Button scan=new Button();
			scan.Text=Localizer.Translate("扫描设计软件…");
			scan.FlatStyle=FlatStyle.System;
			// For example, a caption measuring 150 px at 100% gives max(120, 180) = 180 px.
			scan.SetBounds(S(20),S(11),Math.Max(S(120),TextRenderer.MeasureText(scan.Text,fontUi).Width+S(30)),S(28));
			scan.Click+=delegate{ScanDesign();};
			bar.Controls.Add(scan);

			Button add=new Button();
			add.Text=Localizer.Translate("添加要屏蔽的程序…");
			add.FlatStyle=FlatStyle.System;
			add.SetBounds(scan.Right+S(10),S(11),Math.Max(S(150),TextRenderer.MeasureText(add.Text,fontUi).Width+S(30)),S(28));
			add.Click+=delegate{AddProgram();};
			Button conns=new Button();
			conns.Text=Localizer.Translate("查看连接");
			conns.FlatStyle=FlatStyle.System;
			conns.SetBounds(add.Right+S(10),S(11),Math.Max(S(96),TextRenderer.MeasureText(conns.Text,fontUi).Width+S(30)),S(28));
			conns.Click+=delegate{Row r=Current();if(r!=null)ShowConns(r);};

			lblHint.AutoSize=false;
			lblHint.TextAlign=ContentAlignment.MiddleRight;
			lblHint.ForeColor=Gray;
			lblHint.AutoEllipsis=true;
			lblHint.SetBounds(conns.Right+S(14),S(11),bar.Width-conns.Right-S(34),S(28));
			lblHint.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;

			bar.Controls.Add(add);
			bar.Controls.Add(conns);
			bar.Controls.Add(lblHint);
			Controls.Add(bar);
		}

		/// <summary>
		/// The Opening handler resets each item's text and enabled state from the selected row
		/// every time, and cancels the menu when no row is selected.
		/// </summary>
		void BuildMenu()
		{
			ToolStripMenuItem toggle=new ToolStripMenuItem(Localizer.Translate("禁止联网"));
			toggle.Click+=delegate{Row r=Current();if(r!=null)Toggle(r);};
			ToolStripMenuItem conns=new ToolStripMenuItem(Localizer.Translate("查看连接"));
			conns.Click+=delegate{Row r=Current();if(r!=null)ShowConns(r);};

			ToolStripMenuItem open=new ToolStripMenuItem(Localizer.Translate("打开文件位置"));
			open.Click+=delegate
			{
				Row r=Current();
				// Explorer's /select switch opens the folder with the file highlighted; this runs
				// only when the file still exists.
				if(r!=null&&FilePaths.Exists(r.Path))Process.Start("explorer.exe","/select,\""+r.Path+"\"");
			};
			ToolStripMenuItem copy=new ToolStripMenuItem(Localizer.Translate("复制程序路径"));
			copy.Click+=delegate{Row r=Current();if(r!=null&&r.Path.Length>0)Clipboard.SetText(r.Path);};

			menu.Items.Add(toggle);
			menu.Items.Add(conns);
			menu.Items.Add(new ToolStripSeparator());
			menu.Items.Add(open);
			menu.Items.Add(copy);
			menu.Opening+=delegate(object s,CancelEventArgs e)
			{
				Row r=Current();
				if(r==null){e.Cancel=true;return;}
				toggle.Text=r.Blocked?Localizer.Translate("恢复联网"):Localizer.Translate("禁止联网");
				toggle.Enabled=r.Blocked||r.CanBlock;
				conns.Enabled=r.Running;
				open.Enabled=copy.Enabled=r.Path.Length>0;
			};
		}

		/// <summary>
		/// Paints the whole name cell itself and sets Handled so the default text is not drawn over
		/// it. The icon comes from AppMeta at S(28) and is centred vertically. The title gains a
		/// process count when the row merges several pids, and the description falls back to the
		/// path, then to a system-process label.
		/// </summary>
		void PaintNameCell(object sender,DataGridViewCellPaintingEventArgs e)
		{
			if(e.ColumnIndex!=0||e.RowIndex<0||e.RowIndex>=rows.Count)return;
			Row r=rows[e.RowIndex];
			using(SolidBrush b=new SolidBrush((e.State&DataGridViewElementStates.Selected)!=0?SelBack:Color.White))
				e.Graphics.FillRectangle(b,e.CellBounds);
			int size=S(28);
			AppMeta m=AppMeta.Get(r.Path,size);
			int x=e.CellBounds.X+S(14),y=e.CellBounds.Y+(e.CellBounds.Height-size)/2;
			if(m.Icon!=null)e.Graphics.DrawImage(m.Icon,x,y,size,size);
			// The text width never drops below 10, so a very narrow column still yields a valid
			// rectangle.
			int left=x+size+S(12),w=Math.Max(10,e.CellBounds.Right-left-S(6));
			string title=r.Pids.Count>1?Localizer.TranslateFormat("{0}  ({1} 个进程)",r.Name,r.Pids.Count):r.Name;
			string desc=m.Desc.Length>0?m.Desc:(r.Path.Length>0?r.Path:Localizer.Translate("系统进程"));
			TextRenderer.DrawText(e.Graphics,title,fontUi,new Rectangle(left,e.CellBounds.Y+S(6),w,S(19)),Ink,TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
			TextRenderer.DrawText(e.Graphics,desc,fontSmall,new Rectangle(left,e.CellBounds.Y+S(25),w,S(17)),Gray,TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis);
			e.Handled=true;
		}

		/// <summary>
		/// Uses 1024-based units and truncates below 1 MB: 1536 gives "1KB/s" and 3670016 gives
		/// "3.5MB/s".
		/// </summary>
		static string Speed(double b)
		{
			if(b<1024)return ((int)b)+"B/s";
			if(b<1024*1024)return ((int)(b/1024))+"KB/s";
			return (b/1024/1024).ToString("0.0")+"MB/s";
		}

		/// <summary>
		/// Maps the grid's selected row back to `rows`; returns null when nothing is selected or
		/// the index is out of range.
		/// </summary>
		Row Current()
		{
			if(grid.SelectedRows.Count==0)return null;
			int i=grid.SelectedRows[0].Index;
			return i<0||i>=rows.Count?null:rows[i];
		}

		/// <summary>
		/// Sets selKey before Rebuild so Rebuild reselects that row, then scrolls to it. An empty
		/// or missing key gives index -1, which scrolls to the top.
		/// </summary>
		void SetTab(bool blockedTab,string select="")
		{
			showBlocked=blockedTab;
			tabLine.Left=blockedTab?tabBlocked.Left:tabLive.Left;
			selKey=select;
			Rebuild();
			if(rows.Count==0)return;
			int i=select.Length>0?rows.FindIndex(delegate(Row r){return string.Equals(r.Key,select,StringComparison.OrdinalIgnoreCase);}):-1;
			grid.FirstDisplayedScrollingRowIndex=Math.Max(0,i);
		}

		/// <summary>
		/// Builds a fresh snapshot: TCP connections that are not listening are counted per program,
		/// and traffic per pid is divided by dt. For example, 2048 received bytes over dt = 1.0
		/// adds 2048 to Down, shown as "2KB/s". Totals include traffic from pids that bind rejects.
		/// Procs.Keep receives every pid seen this round.
		/// </summary>
		void Sample()
		{
			double now=clock.Elapsed.TotalSeconds;
			// The 0.2 second floor keeps two calls in quick succession from producing huge rates.
			double dt=Math.Max(0.2,now-lastTick);
			lastTick=now;
			Dictionary<string,Row> agg=new Dictionary<string,Row>(StringComparer.OrdinalIgnoreCase);
			HashSet<int> alive=new HashSet<int>();
			// 同一个程序的多个进程(Chrome / 微信这类)合并成 1 行
			Func<int,Row> bind=delegate(int pid)
			{
				if(pid==0)return null;
				alive.Add(pid);
				string path=Procs.PathOf(pid);
				string name=path.Length>0?Path.GetFileName(path):Procs.NameOf(pid);
				if(name.Length==0)return null;
				// When the path is unknown, the key is "?" plus the name. Such processes group by
				// name and never collide with path keys.
				string key=path.Length>0?path:"?"+name;
				Row r;
				if(!agg.TryGetValue(key,out r))agg[key]=r=new Row{Key=key,Path=path,Name=name,Running=true};
				if(!r.Pids.Contains(pid))r.Pids.Add(pid);
				return r;
			};

			foreach(ConnRow c in Conn.Query(false))
			{
				Row r=bind(c.Pid);
				if(r!=null&&c.Tcp&&c.State!=2)r.Conns++;// 2 = LISTEN
			}
			double down=0,up=0;
			foreach(KeyValuePair<int,long[]> kv in trace.Take())
			{
				// Index 0 of the counter pair is added to upload and index 1 to download.
				up+=kv.Value[0]/dt;down+=kv.Value[1]/dt;
				Row r=bind(kv.Key);
				if(r!=null){r.Up+=kv.Value[0]/dt;r.Down+=kv.Value[1]/dt;}
			}
			Procs.Keep(alive);
			sample=agg;
			if(trace.Running)
			{
				lblDown.Text=Localizer.TranslateFormat("下载总速度:  ↓ {0}",Speed(down));
				lblUp.Text=Localizer.TranslateFormat("上传总速度:  ↑ {0}",Speed(up));
				// Moves the upload label right when the download text grows, but never left of
				// S(230).
				lblUp.Left=Math.Max(S(230),lblDown.Right+S(36));
			}
			else
			{
				lblDown.Text=Localizer.TranslateFormat("流量统计未开启: {0}",trace.Error.Length>0?trace.Error:Localizer.Translate("需要管理员权限"));
				lblUp.Text="";
			}
		}

		/// <summary>
		/// On failure the old dictionary stays and the message is kept for the hint line; a message
		/// box appears only when showError is set.
		/// </summary>
		void ReloadBlocked(bool showError)
		{
			try{blocked=FirewallBlocker.List();listError="";}
			catch(Exception e){listError=e.Message;if(showError)MessageBox.Show(this,e.Message,Title,MessageBoxButtons.OK,MessageBoxIcon.Warning);}
		}

		/// <summary>
		/// The live tab shows the sampled rows and sets Blocked on those shared Row objects. The
		/// blocked tab lists every blocked path, reusing the live row when the program is running
		/// and otherwise making a stub that is not running.
		/// </summary>
		void Rebuild()
		{
			List<Row> all=new List<Row>();
			if(!showBlocked)
			{
				foreach(Row r in sample.Values)
				{
					r.Blocked=r.CanBlock&&blocked.ContainsKey(r.Path);
					all.Add(r);
				}
			}
			else
			{
				foreach(string p in blocked.Keys)
				{
					Row r;
					if(!sample.TryGetValue(p,out r))r=new Row{Key=p,Path=p,Name=Path.GetFileName(p)};
					r.Blocked=true;
					all.Add(r);
				}
			}
			// Matches the trimmed query against name, path or AppMeta description, ignoring case.
			string q=search.Text.Trim();
			if(q.Length>0)
			{
				all=all.Where(r=>r.Name.IndexOf(q,StringComparison.OrdinalIgnoreCase)>=0
					||r.Path.IndexOf(q,StringComparison.OrdinalIgnoreCase)>=0
					||AppMeta.Get(r.Path,S(28)).Desc.IndexOf(q,StringComparison.OrdinalIgnoreCase)>=0).ToList();
			}
			Comparison<Row> byName=delegate(Row a,Row b){return string.Compare(a.Name,b.Name,StringComparison.OrdinalIgnoreCase);};
			Comparison<Row> cmp;
			switch(sortCol)
			{
			case 1:cmp=delegate(Row a,Row b){return a.Down.CompareTo(b.Down);};break;
			case 2:cmp=delegate(Row a,Row b){return a.Up.CompareTo(b.Up);};break;
			case 3:cmp=delegate(Row a,Row b){return a.Conns.CompareTo(b.Conns);};break;
			case 4:cmp=delegate(Row a,Row b){return a.Blocked.CompareTo(b.Blocked);};break;
			default:cmp=byName;break;
			}
			// Only the primary key is reversed. Ties always fall back to ascending name, so two
			// rows with 0 connections stay A before B even when sorting descending.
			all.Sort(delegate(Row a,Row b)
			{
				int d=cmp(a,b);
				if(!sortAsc)d=-d;
				return d==0?byName(a,b):d;
			});
			rows=all;
			// Changing RowCount and clearing the selection both raise SelectionChanged; the flag
			// keeps selKey intact through them.
			syncing=true;
			if(grid.RowCount!=rows.Count)grid.RowCount=rows.Count;
			grid.ClearSelection();
			int idx=selKey.Length>0?rows.FindIndex(delegate(Row r){return string.Equals(r.Key,selKey,StringComparison.OrdinalIgnoreCase);}):-1;
			// A selected program that has vanished drops its key, so it is not reselected if it
			// comes back later.
			if(idx>=0)grid.Rows[idx].Selected=true;else selKey="";
			syncing=false;
			grid.Invalidate();

			// Header texts are rebuilt from Heads, so only the sort column carries an arrow.
			for(int i=0;i<Heads.Length;i++)
				grid.Columns[i].HeaderText=Heads[i]+(i==sortCol?(sortAsc?"  ▲":"  ▼"):"");

			tabLive.ForeColor=showBlocked?Ink:Orange;
			tabBlocked.ForeColor=showBlocked?Orange:Ink;
			tabBlocked.Text=blocked.Count>0?Localizer.TranslateFormat("已屏蔽 ({0})",blocked.Count):Localizer.Translate("已屏蔽");
			// The hint shows, in priority order, read-only mode, then a firewall listing error,
			// then the tab's own message.
			if(!admin)lblHint.Text=Localizer.Translate("只读模式: 以管理员身份运行才能屏蔽");
			else if(listError.Length>0)lblHint.Text=listError;
			else lblHint.Text=showBlocked
				?(blocked.Count==0?Localizer.Translate("还没有屏蔽任何程序 · 把快捷方式拖进窗口即可断网"):Localizer.Translate("屏蔽一直有效, 关掉本程序、重启电脑都不会失效"))
				:Localizer.TranslateFormat("共 {0} 个程序在联网 · 把程序的快捷方式拖进窗口即可断网",rows.Count);
		}

		/// <summary>
		/// Does nothing for rows that are neither blocked nor blockable. Even when the firewall
		/// call fails, the reload and rebuild still run so the grid shows the real rule state.
		/// Declining the system warning returns before either.
		/// </summary>
		void Toggle(Row r)
		{
			if(!r.Blocked&&!r.CanBlock)return;
			if(!admin){NeedAdmin();return;}
			try
			{
				if(r.Blocked)FirewallBlocker.Unblock(r.Path);
				else
				{
					if(!ConfirmSystem(r.Path))return;
					FirewallBlocker.Block(r.Path);
				}
			}
			catch(Exception e){MessageBox.Show(this,e.Message,Title,MessageBoxButtons.OK,MessageBoxIcon.Warning);}
			ReloadBlocked(true);
			Rebuild();
		}

		void AddProgram()
		{
			if(!admin){NeedAdmin();return;}
			using(OpenFileDialog dlg=new OpenFileDialog())
			{
				dlg.Title=Localizer.Translate("选择要屏蔽联网的程序");
				dlg.Filter=Localizer.Translate("程序 (*.exe)|*.exe|所有文件 (*.*)|*.*");
				if(dlg.ShowDialog(this)!=DialogResult.OK)return;
				// The chosen file goes through FilePaths.Seen before use as both key and path, and
				// a stub row is used because the program may not be running.
				string p=FilePaths.Seen(dlg.FileName);
				Row r=new Row{Key=p,Path=p,Name=Path.GetFileName(p)};
				if(!blocked.ContainsKey(p))Toggle(r);
				// Opens the blocked tab, selecting the path only if it is now blocked.
				SetTab(true,blocked.ContainsKey(p)?p:"");
			}
		}

		/// <summary>
		/// Rows that are not running have no pids, so nothing opens. The dialog receives every pid
		/// merged into the row.
		/// </summary>
		void ShowConns(Row r)
		{
			if(!r.Running)return;
			using(ConnForm f=new ConnForm(r.Name,r.Pids,fontUi,scale))f.ShowDialog(this);
		}
	}
}
