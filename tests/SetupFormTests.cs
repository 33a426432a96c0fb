/*
 * UI tests that drive the setup program end to end. Each test instance starts the real entry point
 * on its own STA thread, finds the SetupForm, and reads its log, path box, progress bar and
 * buttons through Invoke on the UI thread. Tests build a fake game folder under the home folder
 * and reach it through the browse dialog or a Steam registry value. They then press buttons, poll
 * the log for the expected line, and check bio3.ini, the backup and the files left on disk.
 * Parallel runs are off for the assembly because Application.OpenForms and the registry are shared
 * by the whole process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit builds a new instance for each test, so every test gets a fresh program window, and
/// Dispose closes it.
/// </summary>
public class SetupFormTests : IDisposable
{
    /// <summary>
    /// Browse finds this folder by name directly under the Personal node, so it has to sit right in
    /// the home folder.
    /// </summary>
    readonly string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "re3-test-" + Guid.NewGuid().ToString("N"));
    readonly SetupForm form;

    // Starts the program through Program.Main on its own UI thread and waits for the welcome line.
    public SetupFormTests()
    {
        // WinForms needs an STA thread, and Main blocks in its message loop, so it cannot run on
        // the test thread.
        var ui = new Thread(() => typeof(SetupForm).Assembly.EntryPoint.Invoke(null, null));
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Wait(() => Application.OpenForms.OfType<SetupForm>().Any());
        form = Application.OpenForms.OfType<SetupForm>().First();
        Wait(() => Log.Contains("مرحباً بك"));
    }

    public void Dispose()
    {
        form.Invoke((Action)form.Close);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>
    /// Invoke blocks until the UI thread has run f, so reads always see the form's current state.
    /// </summary>
    T On<T>(Func<T> f) => (T)form.Invoke(f);
    string Log => On(() => form.Controls.OfType<RichTextBox>().Single().Text);
    string PathBox => On(() => form.Controls.OfType<TextBox>().Single().Text);
    /// <summary>
    /// BeginInvoke keeps the test thread free when a button opens a modal dialog, which would
    /// otherwise block Invoke until the dialog closed.
    /// </summary>
    void Click(string text) => form.BeginInvoke((Action)(() => form.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick()));

    static void Wait(Func<bool> done)
    {
        // Polls every 20 ms and fails the test once 30 seconds have passed without the condition
        // holding.
        var end = DateTime.Now.AddSeconds(30);
        while (!done()) { Assert.True(DateTime.Now < end, "timed out"); Thread.Sleep(20); }
    }

    /// <summary>
    /// Builds english/ResidentEvil3.exe and a bio3.ini under root, or under dir by default, and
    /// returns the english folder. The chosen folder is its parent.
    /// </summary>
    string Game(string root = null)
    {
        string eng = Path.Combine(root ?? dir, "english");
        Directory.CreateDirectory(eng);
        File.WriteAllText(Path.Combine(eng, "ResidentEvil3.exe"), "exe");
        File.WriteAllLines(Path.Combine(eng, "bio3.ini"), new[] { "[Data]", @"Rofs1=.\rofs1.dat", @"Rofs2=.\rofs2.dat", @"Rofs4=.\rofs4.dat", @"Rofs13=.\rofs13.dat", "Width=1024" });
        return eng;
    }

    // Picks the test's folder under the home folder ("Personal") in the browse dialog, presses OK
    // and waits for the line that the check logs.
    void Browse()
    {
        // The line count is taken before the click, so the wait below only passes once the check
        // has logged a new line.
        int lines = Log.Split('\n').Length;
        Click("استعراض...");
        // The form count rises above one once the browse dialog is open.
        Wait(() => On(() => Application.OpenForms.Count > 1));
        On(() =>
        {
            var dlg = Application.OpenForms.Cast<Form>().Last();
            var tree = All(dlg).OfType<TreeView>().Single();
            // Personal is searched among the children of the tree's top nodes, and Expand fills in
            // its subfolders.
            var home = tree.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()).First(n => n.Text == "Personal");
            home.Expand();
            tree.SelectedNode = home.Nodes.Cast<TreeNode>().First(n => n.Text == Path.GetFileName(dir));
            All(dlg).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            // On needs a Func with a result, so a dummy value is returned.
            return 0;
        });
        Wait(() => Log.Split('\n').Length > lines);
    }

    /// <summary>
    /// Lists top-level names in ordinal order so a test can prove nothing else is left in the
    /// folder.
    /// </summary>
    static string[] Entries(string eng) => Directory.GetFileSystemEntries(eng).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
    string Ini(string eng) => File.ReadAllText(Path.Combine(eng, "bio3.ini"));
    /// <summary>
    /// Counts only whole lines equal to the given text.
    /// </summary>
    int Count(string line) => Log.Split('\n').Count(l => l == line);

    void Install()
    {
        // Waits for one more copy of the line an install logs when it finishes, so a second
        // install is told apart from the first.
        int done = Count("تعريب: سامر V1");
        Click("ثبّت التعريب");
        Wait(() => Count("تعريب: سامر V1") > done);
    }

    /// <summary>
    /// Flattens the control tree depth-first, because the dialog's tree view and OK button sit
    /// inside nested containers.
    /// </summary>
    static Control[] All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))).ToArray();

    [Fact]
    public void StartLogsWelcomeAndRunsAutoFind()
    {
        // Auto-find runs on start; with no game present it logs that nothing was found and leaves
        // the path box empty.
        Wait(() => Log.Contains("لم أجد اللعبة تلقائياً"));
        Assert.Equal("", PathBox);
    }

    [Fact]
    public void AutoFindFollowsSteamLibraryFolders()
    {
        const string key = @"HKEY_CURRENT_USER\Software\Valve\Steam";
        string steam = Path.Combine(dir, "steam"), lib = Path.Combine(dir, "lib");
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        // The library file points at lib, so the game under lib/steamapps/common is only found by
        // following it.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\" { \"1\" { \"path\"  \"" + lib + "\" } }");
        Game(Path.Combine(lib, "steamapps", "common", "4249120_Biohazard3"));
        Microsoft.Win32.Registry.SetValue(key, "SteamPath", steam);
        try
        {
            Click("بحث تلقائي");
            Wait(() => Log.Contains("تم العثور على اللعبة"));
            Wait(() => Log.Contains("الحالة: التعريب غير مثبت."));
            Assert.EndsWith("4249120_Biohazard3", PathBox);
        }
        finally
        {
            // The finally block removes SteamPath so later tests do not find this fake install.
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", true)) k.DeleteValue("SteamPath");
        }
    }

    [Fact]
    public void BrowseChecksTheChosenFolder()
    {
        Game();
        Browse();
        Wait(() => Log.Contains("الحالة: التعريب غير مثبت."));
        // The path box shows the chosen folder, not its english subfolder.
        Assert.Equal(dir, PathBox);
    }

    [Fact]
    public void InstallWritesThePayloadAndRedirectsBio3Ini()
    {
        string eng = Game();
        Browse();
        Install();
        // One placeholder is copied into each of the three data folders, giving the count of 3.
        Assert.Contains("تم نسخ 3 ملف.", Log);
        Assert.Contains("تم تثبيت التعريب بنجاح! استمتع باللعبة.", Log);
        foreach (var d in new[] { "DATA_AU/ETC2", "DATA_U/ETC2", "DATA_U/RDT" })
            Assert.True(File.Exists(Path.Combine(eng, d, "placeholder")), d);
        var bytes = File.ReadAllBytes(Path.Combine(eng, "bio3.ini"));
        // Every byte of the rewritten ini stays below 128.
        Assert.All(bytes, b => Assert.True(b < 128));
        // Only Rofs2, Rofs4 and Rofs13 are redirected; Rofs1, Width and the line order are kept.
        Assert.Equal(new[] { "[Data]", @"Rofs1=.\rofs1.dat", @"Rofs2=.\DATA_AU\ETC2", @"Rofs4=.\DATA_U\ETC2", @"Rofs13=.\DATA_U\RDT", "Width=1024" }, File.ReadAllLines(Path.Combine(eng, "bio3.ini")));
        Assert.Equal(100, On(() => form.Controls.OfType<ProgressBar>().Single().Value));
        Assert.True(On(() => form.Controls.OfType<Button>().All(b => b.Enabled)));
        // Browsing again re-runs the check, which now reports the translation as installed.
        Browse();
        Wait(() => Log.Contains("الحالة: التعريب مثبت."));
    }

    [Fact]
    public void SecondInstallKeepsTheFirstBackup()
    {
        string eng = Game(), original = Ini(eng);
        Browse();
        Install();
        Install();
        // The second install keeps the backup equal to the untouched ini and logs the backup line
        // only once.
        Assert.Equal(original, File.ReadAllText(Path.Combine(eng, "bio3.ini.pelvolor_backup")));
        Assert.Equal(1, Count("تم حفظ نسخة احتياطية من الإعدادات."));
    }

    [Fact]
    public void InstallRefusesWithoutAGameFolderAndWhileTheGameRuns()
    {
        Click("ثبّت التعريب");
        Wait(() => Log.Contains("اختر مجلد اللعبة أولاً."));
        string eng = Game(), original = Ini(eng), fake = Path.Combine(dir, "ResidentEvil3");
        // A copy of sleep named ResidentEvil3 stays alive for 30 seconds, so a process with the
        // game's name is running during the click.
        File.Copy("/bin/sleep", fake);
        Browse();
        using (var game = Process.Start(fake, "30"))
        {
            try
            {
                Click("ثبّت التعريب");
                Wait(() => Log.Contains("أغلق اللعبة أولاً ثم أعد المحاولة."));
            }
            finally { game.Kill(); }
        }
        // A refused install leaves the ini unchanged and adds no files.
        Assert.Equal(original, Ini(eng));
        Assert.Equal(new[] { "ResidentEvil3.exe", "bio3.ini" }, Entries(eng));
    }

    [Fact]
    public void RemoveRestoresBio3IniAndDeletesTheTranslation()
    {
        string eng = Game();
        // Simulates an installed state: redirected Rofs keys, data folders, extra files and a
        // backup.
        File.WriteAllLines(Path.Combine(eng, "bio3.ini"), new[] { "[Data]", @"Rofs2=.\DATA_AU\ETC2", @"Rofs4=.\DATA_U\ETC2", @"Rofs13=.\DATA_U\RDT", "Width=1024" });
        foreach (var d in new[] { "DATA_AU/ETC2", "DATA_U/RDT" }) Directory.CreateDirectory(Path.Combine(eng, d));
        foreach (var f in new[] { "DATA_U/RDT/x", "version.dll", "ar_log.txt", "bio3.ini.pelvolor_backup" }) File.WriteAllText(Path.Combine(eng, f), "x");
        Browse();
        Wait(() => Log.Contains("الحالة: التعريب مثبت."));
        Click("إزالة التعريب");
        Wait(() => Log.Contains("تمت إزالة التعريب. اللعبة عادت كما كانت."));
        // The backup holds only "x", yet each Rofs key comes back as .\rofsN.dat, so the restored
        // lines cannot come from copying the backup.
        Assert.Equal(new[] { "[Data]", @"Rofs2=.\rofs2.dat", @"Rofs4=.\rofs4.dat", @"Rofs13=.\rofs13.dat", "Width=1024" }, File.ReadAllLines(Path.Combine(eng, "bio3.ini")));
        Assert.Equal(new[] { "ResidentEvil3.exe", "bio3.ini" }, Entries(eng));
        Browse();
        Wait(() => Log.Contains("الحالة: التعريب غير مثبت."));
    }
}
