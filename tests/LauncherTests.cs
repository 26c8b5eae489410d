/*
 * Drives a real Form1 window, raising input through its protected On... methods by reflection, and
 * checks both the controls and the saved JSON file. Each test deletes the shared settings file
 * first and writes its .bat files to its own temporary folder. Modal dialogs and message boxes are
 * answered by a timer that fires inside their message loop. Launch tests poll until the .bat's
 * output appears and the unpacked runtime folders are gone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using E_SysLauncher;
using Xunit;

// Every test starts with no settings file, so they run one at a time in one class.
public class LauncherTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// With no settings file, Form1 starts with an empty list and in English.
    /// </summary>
    public LauncherTests() { File.Delete(Form1.SettingsPath); Directory.CreateDirectory(folder); }
    public void Dispose() { Directory.Delete(folder, true); }

    /// <summary>
    /// Showing the form and pumping messages creates the handles and runs layout, so rows have real
    /// sizes and positions.
    /// </summary>
    static Form1 Open() { var form = new Form1(); form.Show(); Application.DoEvents(); return form; }
    /// <summary>
    /// Reaches non-public instance methods by name, such as a control's protected OnClick or
    /// OnDragDrop.
    /// </summary>
    static object Call(object target, string method, params object[] args) { return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args); }
    /// <summary>
    /// Reads one of the row's private buttons by its field name, such as "edit" or "delete".
    /// </summary>
    static ModernButton RowButton(ProfileRow row, string name) { return (ModernButton)typeof(ProfileRow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(row); }
    static ProfileRow[] Rows(Form1 form) { return form.list.Controls.Cast<ProfileRow>().ToArray(); }
    static string Saved() { return File.ReadAllText(Form1.SettingsPath); }
    // Runs act on the next modal window (the edit dialog or a message box) once it is open.
    static void WhenModal(Action<Form> act)
    {
        // ShowDialog and MessageBox run their own message loop, so this timer keeps ticking while
        // they block the click that opened them; it must be set up before that click.
        var timer = new Timer { Interval = 50 };
        timer.Tick += delegate {
            var modal = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
            if (modal == null) return;
            // Disposed before acting, so it handles only the first modal window.
            timer.Dispose(); act(modal);
        };
        timer.Start();
    }
    DragEventArgs Drop(Form1 form, params string[] names)
    {
        string[] files = names.Select(name => Path.Combine(folder, name)).ToArray();
        // Every file gets the same content, .bat or not, so only the extension decides whether it
        // is accepted.
        foreach (string file in files) File.WriteAllText(file, "echo ran in \"$(pwd)\" > written.txt\n");
        var e = new DragEventArgs(new DataObject(DataFormats.FileDrop, files), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.None);
        Call(form.drop, "OnDragEnter", e);
        // DragDrop is only raised for an accepted drag, as Windows does.
        if (e.Effect != DragDropEffects.None) Call(form.drop, "OnDragDrop", e);
        return e;
    }

    [Fact]
    public void ExtractGivesTheRuntimeFilesAndDeleteWipesOnlyThem()
    {
        string runtime = RuntimeAssets.Extract();
        Assert.True(File.Exists(Path.Combine(runtime, "fat", "startTransmitter.bat")));
        Assert.True(File.Exists(Path.Combine(runtime, "fat", "transmitter.jar")));
        Assert.True(File.Exists(Path.Combine(runtime, "device", "ESYS_Device_Agent.exe")));
        // Delete given a folder that Extract did not make must leave it in place.
        RuntimeAssets.Delete(folder);
        Assert.True(Directory.Exists(folder));
        RuntimeAssets.Delete(runtime);
        Assert.False(Directory.Exists(runtime));
    }

    [Fact]
    public void DroppedBatFilesBecomeProfiles()
    {
        using (var form = Open()) {
            // notes.txt is filtered out and ".BAT" is accepted because the extension compare
            // ignores case; the order of the dropped files is kept.
            Drop(form, "first.bat", "notes.txt", "second.BAT");
            Assert.Equal(new[] { "first", "second" }, form.settings.Profiles.Select(p => p.Name));
            Assert.Equal(Path.Combine(folder, "first.bat"), form.settings.Profiles[0].Bat);
            Assert.Equal(2, Rows(form).Length);
        }
    }

    [Fact]
    public void ADragWithNoBatFileIsRefused()
    {
        using (var form = Open()) {
            var e = Drop(form, "notes.txt");
            Assert.Equal(DragDropEffects.None, e.Effect);
            Assert.False(form.drop.DragActive);
            Assert.Empty(form.settings.Profiles);
        }
    }

    [Fact]
    public void AClickOrSpaceSelectsThatRowOnly()
    {
        using (var form = Open()) {
            Drop(form, "a.bat", "b.bat");
            var rows = Rows(form);
            Call(rows[1], "OnClick", EventArgs.Empty);
            Assert.Equal(new[] { false, true }, rows.Select(r => r.Selected));
            // Space on a row selects it just as a click does, and takes the selection from the
            // other row.
            Call(rows[0], "OnKeyDown", new KeyEventArgs(Keys.Space));
            Assert.Equal(new[] { true, false }, rows.Select(r => r.Selected));
        }
    }

    [Fact]
    public void EditAppliesDoneAndIgnoresCancel()
    {
        using (var form = Open()) {
            Drop(form, "a.bat");
            var row = Rows(form)[0];
            string[] shown = null;
            WhenModal(dialog => {
                var boxes = AllControls(dialog).OfType<TextBox>().ToArray();
                shown = boxes.Select(b => b.Text).ToArray();
                // The first box is the name and the second the .bat path; an empty path is
                // accepted and saved as it is.
                boxes[0].Text = "renamed"; boxes[1].Text = "";
                ((Button)dialog.AcceptButton).PerformClick();
            });
            // PerformClick blocks in ShowDialog until the timer above presses Done.
            RowButton(row, "edit").PerformClick();
            Assert.Equal(new[] { "a", Path.Combine(folder, "a.bat") }, shown);
            Assert.Equal("renamed", form.settings.Profiles[0].Name);
            Assert.Equal("", form.settings.Profiles[0].Bat);
            Assert.Contains("renamed", Saved());
            // Cancel must leave the name from the earlier edit.
            WhenModal(dialog => { AllControls(dialog).OfType<TextBox>().First().Text = "ignored"; ((Button)dialog.CancelButton).PerformClick(); });
            RowButton(row, "edit").PerformClick();
            Assert.Equal("renamed", form.settings.Profiles[0].Name);
        }
    }
    static Control[] AllControls(Control parent) { return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c))).ToArray(); }

    [Fact]
    public void DeleteRemovesThatProfileAndRow()
    {
        using (var form = Open()) {
            Drop(form, "a.bat", "b.bat");
            RowButton(Rows(form)[0], "delete").PerformClick();
            Assert.Equal(new[] { "b" }, form.settings.Profiles.Select(p => p.Name));
            Assert.Single(Rows(form));
            // The quoted form matches the JSON name value only, since b's path also contains an a.
            Assert.DoesNotContain("\"a\"", Saved());
        }
    }

    [Fact]
    public void ARestartReadsBackTheProfilesInOrder()
    {
        // The first form is closed before the second opens, so the second reads only what the
        // first saved.
        using (var form = Open()) Drop(form, "a.bat", "b.bat");
        using (var form = Open()) {
            Assert.Equal(new[] { "a", "b" }, form.settings.Profiles.Select(p => p.Name));
            Assert.Equal(2, Rows(form).Length);
        }
    }

    [Fact]
    public void TheFirstRowDroppedBelowTheLastGoesLast()
    {
        using (var form = Open()) {
            Drop(form, "a.bat", "b.bat", "c.bat");
            var rows = Rows(form);
            var data = new DataObject(rows[0]);
            // Five pixels above the bottom of the last row is in its lower half, so the marker is
            // +1; the point is made a screen point because the handler converts it back with
            // PointToClient.
            var below = form.list.PointToScreen(new System.Drawing.Point(rows[2].Left + 10, rows[2].Bottom - 5));
            var e = new DragEventArgs(data, 0, below.X, below.Y, DragDropEffects.Move, DragDropEffects.None);
            Call(form.list, "OnDragOver", e);
            Assert.Equal(1, rows[2].InsertionMarker);
            Call(form.list, "OnDragDrop", e);
            // Row a moves from index 0 to after c: 2 + 1 = 3, less one for its own removal, gives
            // 2.
            Assert.Equal(new[] { rows[1], rows[2], rows[0] }, Rows(form));
            Assert.All(rows, r => Assert.Equal(0, r.InsertionMarker));
        }
        using (var form = Open()) Assert.Equal(new[] { "b", "c", "a" }, form.settings.Profiles.Select(p => p.Name));
    }

    [Fact]
    public void TheLanguageSwitchChangesTheTextsAndIsKept()
    {
        using (var form = Open()) {
            Drop(form, "a.bat");
            var row = Rows(form)[0];
            // The texts are read in English before the switch.
            string text = form.drop.Text, tip = form.tips.GetToolTip(row);
            form.language.PerformClick();
            Assert.NotEqual(text, form.drop.Text);
            Assert.NotEqual(tip, form.tips.GetToolTip(row));
            // The button names the other language, so after switching to Chinese it reads English.
            Assert.Equal("English", form.language.Text);
        }
        using (var form = Open()) Assert.False(form.settings.English);
    }

    static string[] RuntimeFolders()
    {
        string own = Path.Combine(Path.GetTempPath(), "ESYSNCD", Process.GetCurrentProcess().Id.ToString());
        // A missing directory means no run has unpacked anything yet.
        return Directory.Exists(own) ? Directory.GetDirectories(own, "runtime-*") : new string[0];
    }

    [Fact]
    public void LaunchRunsTheBatInItsFolderThenWipesTheRuntime()
    {
        using (var form = Open()) {
            Drop(form, "run.bat");
            Call(Rows(form)[0], "OnClick", EventArgs.Empty);
            form.launch.PerformClick();
            string written = Path.Combine(folder, "written.txt");
            var clock = Stopwatch.StartNew();
            while ((!File.Exists(written) || RuntimeFolders().Length > 0) && clock.Elapsed.TotalSeconds < 20) Application.DoEvents();
            Assert.Equal("ran in " + folder, File.ReadAllText(written).Trim());
            Assert.Empty(RuntimeFolders());
        }
    }

    [Fact]
    public void AMissingLaunchFileStartsNothing()
    {
        using (var form = Open()) {
            Drop(form, "gone.bat");
            // The profile stays in the list while its file is gone, so Launch reaches its
            // existence check.
            File.Delete(form.settings.Profiles[0].Bat);
            Call(Rows(form)[0], "OnClick", EventArgs.Empty);
            bool told = false;
            WhenModal(box => { told = true; box.Close(); });
            form.launch.PerformClick();
            Assert.True(told);
            // No runtime folder shows that unpacking was never reached.
            Assert.Empty(RuntimeFolders());
            Assert.False(File.Exists(Path.Combine(folder, "written.txt")));
        }
    }
}
