/*
 * Dialog that lists the current TCP and UDP connections of a fixed set of pids, sized by the
 * caller's scale factor and reloaded on demand.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
namespace GarneNia
{
    internal class ConnForm : Form
    {
        readonly HashSet<int> pids;
        readonly ListView lv = new ListView();
        public ConnForm(string title, IEnumerable<int> pidList, Font font, float scale)
        {
            // The pids are fixed when the dialog opens, so processes started later are not shown.
            pids = new HashSet<int>(pidList);
            Text = Localizer.TranslateFormat("{0} 的连接", title);
            Font = font;
            StartPosition = FormStartPosition.CenterParent;
            // Every pixel size is multiplied by scale; e.g. scale 1.5 gives a client area of 1050
            // by 630.
            ClientSize = new Size((int)(700 * scale), (int)(420 * scale));
            MinimizeBox = false; ShowInTaskbar = false; ShowIcon = false; BackColor = Color.White;
            lv.View = View.Details; lv.FullRowSelect = true; lv.Dock = DockStyle.Fill; lv.BorderStyle = BorderStyle.None;
            lv.Columns.Add(Localizer.Translate("协议"), (int)(70 * scale));
            lv.Columns.Add(Localizer.Translate("本机地址"), (int)(210 * scale));
            lv.Columns.Add(Localizer.Translate("远程地址"), (int)(210 * scale));
            lv.Columns.Add(Localizer.Translate("状态"), (int)(90 * scale));
            lv.Columns.Add(Localizer.Translate("进程号"), (int)(80 * scale));
            var bar = new Panel { Dock = DockStyle.Bottom, Height = (int)(46 * scale) };
            var refr = new Button { Text = Localizer.Translate("刷新"), Width = (int)(88 * scale), Height = (int)(28 * scale), FlatStyle = FlatStyle.System };
            refr.Location = new Point((int)(12 * scale), (int)(9 * scale));
            refr.Click += delegate { Reload(); };
            bar.Controls.Add(refr);
            Controls.Add(lv); Controls.Add(bar);
            // The list is filled once on open; after that, only the refresh button reloads it.
            Reload();
        }
        /// <summary>
        /// Rereads the whole table with addresses and keeps only the rows whose pid is in the set.
        /// </summary>
        void Reload()
        {
            lv.BeginUpdate();
            lv.Items.Clear();
            // TCP 在前，监听的排在后面，再按远程地址排
            foreach (var c in Conn.Query(true).Where(c => pids.Contains(c.Pid)).OrderBy(c => c.Tcp ? 0 : 1).ThenBy(c => c.State == 2 ? 1 : 0).ThenBy(c => c.RemoteText))
                lv.Items.Add(new ListViewItem(new[] { (c.Tcp ? "TCP" : "UDP") + (c.V6 ? "v6" : ""), c.LocalText, c.RemoteText, c.StateText, c.Pid.ToString() }));
            lv.EndUpdate();
            // An empty result gets a single placeholder row so the list is never blank.
            if (lv.Items.Count == 0) lv.Items.Add(new ListViewItem(new[] { "", Localizer.Translate("这个程序现在没有连接"), "", "", "" }));
        }
    }
}
