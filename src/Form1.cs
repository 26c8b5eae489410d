/*
 * Keeps a list of .bat launch profiles, saved as JSON in the user's roaming application data, and
 * launches the selected one. Profiles come in by dropping files or choosing one in a dialog, and
 * can be edited, deleted and reordered by dragging rows. Each change is made to settings.Profiles
 * and to the row controls at the same index, then written out at once. Launch unpacks the runtime
 * files, starts two helpers from them, then the profile's .bat. An end action registered in runs
 * stops the helpers and deletes the unpacked folder when the .bat exits or the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace E_SysLauncher
{
    /// <summary>
    /// One launch profile: a name and the .bat file it starts.
    /// </summary>
    sealed class Profile
    {
        public string Name { get; set; }
        public string Bat { get; set; }
    }

    /// <summary>
    /// What is kept between runs: the profiles in their order, and the language.
    /// </summary>
    sealed class LauncherSettings
    {
        public bool English { get; set; } = true;
        public List<Profile> Profiles { get; set; } = new List<Profile>();
    }

    /// <summary>
    /// The main window: the drop area, the profile list, the language switch and the Launch
    /// button. Every change to the profiles or the language is saved at once.
    /// </summary>
    sealed class Form1 : Form
    {
        /// <summary>
        /// The tests reset this same path, so it is shared by every Form1 in the process.
        /// </summary>
        internal static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "E-SysLauncher", "settings.json");
        /// <summary>
        /// settings.Profiles and list.Controls are kept in the same order, with row i's Tag holding
        /// Profiles[i]; each handler that changes one changes the other, then saves.
        /// </summary>
        internal readonly LauncherSettings settings;
        internal readonly DropArea drop = new DropArea { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 12) };
        internal readonly FlowLayoutPanel list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, AllowDrop = true, Margin = Padding.Empty };
        internal readonly ModernButton language = new ModernButton { Size = new Size(96, 38), Anchor = AnchorStyles.Left, Margin = new Padding(0, 12, 0, 0) },
            launch = new ModernButton { Primary = true, Size = new Size(128, 38), Anchor = AnchorStyles.Right, Margin = new Padding(0, 12, 0, 0) };
        internal readonly ToolTip tips = new ToolTip();
        // Each active run's end action: it stops the run's helpers and wipes its runtime folder.
        readonly List<Action> runs = new List<Action>();
        /// <summary>
        /// Holds the Profile, not its row; it is null until a row is selected, and is cleared again
        /// when that profile is deleted.
        /// </summary>
        Profile selected;
        public Form1()
        {
            // No file yet means an empty list.
            settings = File.Exists(SettingsPath) ? new JavaScriptSerializer().Deserialize<LauncherSettings>(File.ReadAllText(SettingsPath)) : new LauncherSettings();
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Microsoft YaHei UI", 10F);
            BackColor = LauncherTheme.Background; ForeColor = LauncherTheme.Text;
            ClientSize = new Size(560, 600); StartPosition = FormStartPosition.CenterScreen;
            // Three rows: a fixed 110-pixel drop area, the list taking what is left, and a
            // 50-pixel button bar; the drop area and the list span both columns.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 2, RowCount = 3, Margin = Padding.Empty };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 110)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            layout.Controls.Add(drop, 0, 0); layout.SetColumnSpan(drop, 2);
            layout.Controls.Add(list, 0, 1); layout.SetColumnSpan(list, 2);
            layout.Controls.Add(language, 0, 2); layout.Controls.Add(launch, 1, 2);
            Controls.Add(layout);
            // A drag is accepted only if it holds at least one .bat file.
            DragEventHandler accept = delegate(object sender, DragEventArgs e) { e.Effect = BatFiles(e.Data).Length > 0 ? DragDropEffects.Copy : DragDropEffects.None; };
            // The same handler serves enter and over, so the effect is worked out again on each
            // move.
            drop.DragEnter += accept; drop.DragOver += accept;
            // DragDrop is only raised when accept set an effect other than None, so at least one
            // .bat is added; BatFiles drops the other files.
            drop.DragDrop += delegate(object sender, DragEventArgs e) { Add(BatFiles(e.Data)); };
            drop.Click += delegate {
                using (var dialog = new OpenFileDialog { Filter = "E-Sys BAT (*.bat)|*.bat", Title = settings.English ? "Choose launch file" : "选择启动文件" })
                    if (dialog.ShowDialog(this) == DialogResult.OK) Add(dialog.FileName);
            };
            // Rows do not size themselves, so their width is reset on every list resize.
            list.Resize += delegate { foreach (Control row in list.Controls) row.Width = RowWidth; };
            list.DragOver += delegate(object sender, DragEventArgs e) {
                // Only a ProfileRow being dragged counts as a move; file drops onto the list are
                // refused.
                e.Effect = e.Data.GetDataPresent(typeof(ProfileRow)) ? DragDropEffects.Move : DragDropEffects.None;
                Point point = list.PointToClient(new Point(e.X, e.Y));
                var target = e.Effect == DragDropEffects.None ? null : list.GetChildAtPoint(point) as ProfileRow;
                // e.X and e.Y are screen coordinates. The upper half of a row gives -1 (above),
                // the lower half +1 (below); a refused drag or a point on no row clears every
                // marker.
                ShowMarker(target, target != null && point.Y < target.Top + target.Height / 2 ? -1 : 1);
            };
            list.DragLeave += delegate { ShowMarker(null, 0); };
            // The drop goes where the marker shows: above the marked row if negative, below it if positive.
            list.DragDrop += delegate(object sender, DragEventArgs e) {
                var row = e.Data.GetData(typeof(ProfileRow)) as ProfileRow;
                var target = list.Controls.OfType<ProfileRow>().FirstOrDefault(r => r.InsertionMarker != 0);
                if (row == null || target == null) return;
                int index = list.Controls.GetChildIndex(target) + (target.InsertionMarker > 0 ? 1 : 0);
                ShowMarker(null, 0);
                // Taking the row out first shifts later indices down by one. Example with rows a,
                // b, c: dragging a below c gives 2 + 1 = 3, which is greater than a's index 0, so
                // 2; a is inserted after [b, c], giving b, c, a. Dragging c above a gives 0, which
                // is not greater than 2, so c goes first.
                if (index > list.Controls.GetChildIndex(row)) index--;
                var profile = (Profile)row.Tag;
                settings.Profiles.Remove(profile); settings.Profiles.Insert(index, profile);
                // The control moves to the same index, which keeps the list and the profiles in
                // step.
                list.Controls.SetChildIndex(row, index);
                Save();
            };
            language.Click += delegate { settings.English = !settings.English; ApplyLanguage(); Save(); };
            launch.Click += delegate { Launch(); };
            ApplyLanguage();
            // ApplyLanguage ran while the list was empty, so each row gets its language in NewRow
            // instead.
            foreach (Profile profile in settings.Profiles) list.Controls.Add(NewRow(profile));
        }
        /// <summary>
        /// Leaves room for a vertical scroll bar beside each row.
        /// </summary>
        int RowWidth { get { return list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth; } }
        static string[] BatFiles(IDataObject data)
        {
            // Data holding no file list gives an empty array, so such a drag is refused rather
            // than throwing.
            var files = data.GetData(DataFormats.FileDrop) as string[] ?? new string[0];
            return files.Where(file => string.Equals(Path.GetExtension(file), ".bat", StringComparison.OrdinalIgnoreCase)).ToArray();
        }
        void Add(params string[] files)
        {
            foreach (string file in files) {
                // The full path is stored, and the name is the file name without extension:
                // first.bat becomes "first". The same file added twice gives two profiles.
                var profile = new Profile { Name = Path.GetFileNameWithoutExtension(file), Bat = Path.GetFullPath(file) };
                settings.Profiles.Add(profile); list.Controls.Add(NewRow(profile));
            }
            // One save after all the files; called with none, it still rewrites the file.
            Save();
        }
        ProfileRow NewRow(Profile profile)
        {
            var row = new ProfileRow { Tag = profile, Width = RowWidth, Height = 64, Margin = new Padding(0, 0, 0, 8) };
            row.UpdateText(profile.Name, profile.Bat); row.SetLanguage(settings.English, tips);
            // Only this row ends up Selected; every other row in the list is set false.
            row.SelectRequested += delegate { selected = profile; foreach (ProfileRow other in list.Controls) other.Selected = other == row; };
            row.EditRequested += delegate {
                using (var dialog = new ProfileEditDialog(profile.Name, profile.Bat, settings.English)) {
                    // Cancel leaves the profile as it was and skips the save.
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    profile.Name = dialog.ProfileName; profile.Bat = dialog.Bat;
                }
                row.UpdateText(profile.Name, profile.Bat); row.SetLanguage(settings.English, tips);
                Save();
            };
            row.DeleteRequested += delegate {
                settings.Profiles.Remove(profile); list.Controls.Remove(row);
                if (selected == profile) selected = null;
                Save();
            };
            // DoDragDrop returns only when the drag ends, so the marker is cleared even after a
            // drop outside the list or a cancelled drag.
            row.DragRequested += delegate { row.DoDragDrop(row, DragDropEffects.Move); ShowMarker(null, 0); };
            return row;
        }
        /// <summary>
        /// side is -1 for above, +1 for below and 0 for none; at most one row ends up nonzero,
        /// which the list's DragDrop relies on to find its target.
        /// </summary>
        void ShowMarker(ProfileRow target, int side) { foreach (ProfileRow row in list.Controls) row.InsertionMarker = row == target ? side : 0; }
        void ApplyLanguage()
        {
            bool english = settings.English;
            Text = english ? "E-Sys Launcher" : "E-Sys 启动器";
            drop.Text = english ? "Drop .bat files here, or click to choose one" : "将 .bat 文件拖到这里，或点击选择";
            language.Text = english ? "中文" : "English";
            launch.Text = english ? "Launch" : "启动";
            // Rows rebuild their language-dependent texts and tooltips here, which is why a switch
            // changes them.
            foreach (ProfileRow row in list.Controls) row.SetLanguage(english, tips);
        }
        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            // The whole settings object is written, replacing the file's earlier content.
            File.WriteAllText(SettingsPath, new JavaScriptSerializer().Serialize(settings));
        }
        /// <summary>
        /// The caption is the window title in the current language.
        /// </summary>
        void Say(string english, string chinese) { MessageBox.Show(this, settings.English ? english : chinese, Text); }
        /// <summary>
        /// Unpacks the runtime files, starts the transmitter and the device agent from them, then
        /// the selected profile's .bat in its own folder. When that exits, the run ends.
        /// </summary>
        void Launch()
        {
            if (selected == null) { Say("Select a profile first.", "请先选择一个配置。"); return; }
            string bat = selected.Bat, folder;
            if (!File.Exists(bat)) { Say("The launch file does not exist:\n" + bat, "启动文件不存在：\n" + bat); return; }
            // Unpacking happens only after both checks pass, so a failed check leaves no runtime
            // folder.
            try { folder = RuntimeAssets.Extract(); }
            catch (Exception ex) { Say("The runtime files could not be unpacked:\n" + ex.Message, "运行文件解包失败：\n" + ex.Message); return; }
            var helpers = new List<Process>();
            Action end = null;
            // end first removes itself from runs under the lock, so a second call (the .bat
            // exiting, the form closing, or the catch below) returns at once and the helpers are
            // stopped and the folder deleted once. Exited may be raised on a thread-pool thread,
            // hence the lock.
            end = delegate {
                lock (runs) if (!runs.Remove(end)) return;
                // A helper whose state cannot be read or that cannot be killed is passed over, so
                // the rest are still stopped and the folder is still deleted.
                foreach (Process helper in helpers) try { if (!helper.HasExited) helper.Kill(); } catch (InvalidOperationException) { }
                RuntimeAssets.Delete(folder);
            };
            // Registered before any process starts, so a failure partway through, or closing the
            // window, can undo what was started.
            lock (runs) runs.Add(end);
            // Each helper runs in its own unpacked subfolder; the quotes keep paths with spaces as
            // one argument to cmd /c. The profile's process is not put in helpers, so end never
            // kills it: its exit is what ends the run.
            try {
                string fat = Path.Combine(folder, "fat"), device = Path.Combine(folder, "device");
                helpers.Add(Start("cmd.exe", "/c \"" + Path.Combine(fat, "startTransmitter.bat") + "\"", fat, null));
                helpers.Add(Start(Path.Combine(device, "ESYS_Device_Agent.exe"), "", device, null));
                Start("cmd.exe", "/c \"" + bat + "\"", Path.GetDirectoryName(bat), delegate { end(); });
            } catch (Exception ex) { end(); Say("The launch failed:\n" + ex.Message, "启动失败：\n" + ex.Message); }
        }
        static Process Start(string file, string arguments, string folder, EventHandler exited)
        {
            // With UseShellExecute off, the file is started directly and WorkingDirectory becomes
            // its current directory.
            var process = new Process { StartInfo = new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = folder } };
            // Exited is only raised when EnableRaisingEvents is set, and it is set before Start.
            if (exited != null) { process.EnableRaisingEvents = true; process.Exited += exited; }
            process.Start();
            return process;
        }
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Action[] active;
            // The list is copied because each end action removes itself from runs, which would
            // change the list while it was being walked.
            lock (runs) active = runs.ToArray();
            foreach (Action end in active) end();
            base.OnFormClosed(e);
        }
    }
}
