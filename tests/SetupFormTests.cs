using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SetupFormTests : IDisposable
{
    readonly string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "re3-test-" + Guid.NewGuid().ToString("N"));
    readonly SetupForm form;

    // Starts the program through Program.Main on its own UI thread and waits for the welcome line.
    public SetupFormTests()
    {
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

    T On<T>(Func<T> f) => (T)form.Invoke(f);
    string Log => On(() => form.Controls.OfType<RichTextBox>().Single().Text);
    string PathBox => On(() => form.Controls.OfType<TextBox>().Single().Text);
    void Click(string text) => form.BeginInvoke((Action)(() => form.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick()));

    static void Wait(Func<bool> done)
    {
        var end = DateTime.Now.AddSeconds(30);
        while (!done()) { Assert.True(DateTime.Now < end, "timed out"); Thread.Sleep(20); }
    }

    string Game(string root = null)
    {
        string eng = Path.Combine(root ?? dir, "english");
        Directory.CreateDirectory(eng);
        File.WriteAllText(Path.Combine(eng, "ResidentEvil3.exe"), "exe");
        File.WriteAllLines(Path.Combine(eng, "bio3.ini"), new[] { "[Data]", @"Rofs1=.\rofs1.dat", @"Rofs2=.\rofs2.dat", @"Rofs4=.\rofs4.dat", @"Rofs13=.\rofs13.dat", "Width=1024" });
        return eng;
    }

    // Picks a folder under the home folder ("Personal") in the browse dialog and presses OK.
    void Browse(string name)
    {
        Click("استعراض...");
        Wait(() => On(() => Application.OpenForms.Count > 1));
        On(() =>
        {
            var dlg = Application.OpenForms.Cast<Form>().Last();
            var tree = All(dlg).OfType<TreeView>().Single();
            var home = tree.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()).First(n => n.Text == "Personal");
            home.Expand();
            tree.SelectedNode = home.Nodes.Cast<TreeNode>().First(n => n.Text == name);
            All(dlg).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            return 0;
        });
    }

    static Control[] All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))).ToArray();

    [Fact]
    public void StartLogsWelcomeAndRunsAutoFind()
    {
        Wait(() => Log.Contains("لم أجد اللعبة تلقائياً"));
        Assert.Equal("", PathBox);
    }

    [Fact]
    public void AutoFindFollowsSteamLibraryFolders()
    {
        const string key = @"HKEY_CURRENT_USER\Software\Valve\Steam";
        string steam = Path.Combine(dir, "steam"), lib = Path.Combine(dir, "lib");
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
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
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", true)) k.DeleteValue("SteamPath");
        }
    }

    [Fact]
    public void BrowseChecksTheChosenFolder()
    {
        Game();
        Browse(Path.GetFileName(dir));
        Wait(() => Log.Contains("الحالة: التعريب غير مثبت."));
        Assert.Equal(dir, PathBox);
    }
}
