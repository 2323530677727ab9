using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace WelreVan
{
    // Выбор приложений, которые идут через VPN
    internal class AppsForm : Form
    {
        /// <summary>
        /// Settings change only on OK; Cancel or closing the dialog leaves them as they were.
        /// </summary>
        public AppsForm(Settings s)
        {
            Text = "Приложения через VPN";
            BackColor = Theme.Bg;
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(360, 440);

            var all = new RadioButton { Text = "Все приложения", AutoSize = true, Checked = s.SplitMode != "only" };
            var only = new RadioButton { Text = "Только выбранные", AutoSize = true, Checked = s.SplitMode == "only" };
            var apps = new CheckedListBox { Dock = DockStyle.Fill, BackColor = Theme.Card, ForeColor = Color.White, BorderStyle = BorderStyle.None, CheckOnClick = true };
            // Saved programs first, checked, then each running program once.
            foreach (string a in s.SplitApps) apps.Items.Add(a, true);
            foreach (var p in Process.GetProcesses())
            {
                string name = p.ProcessName + ".exe";
                if (!apps.Items.Contains(name)) apps.Items.Add(name);
            }

            var buttons = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill, Height = 56, Margin = new Padding(0) };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var ok = Theme.Button("OK", delegate
            {
                s.SplitMode = only.Checked ? "only" : "all";
                s.SplitApps = new List<string>();
                foreach (string a in apps.CheckedItems) s.SplitApps.Add(a);
                s.Save();
                DialogResult = DialogResult.OK;
            });
            ok.BackColor = Theme.Accent;
            buttons.Controls.Add(ok, 0, 0);
            buttons.Controls.Add(Theme.Button("Отмена", delegate { DialogResult = DialogResult.Cancel; }), 1, 0);

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1 };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(all);
            root.Controls.Add(only);
            root.Controls.Add(apps);
            root.Controls.Add(buttons);
            Controls.Add(root);
        }
    }
}
