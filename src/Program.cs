/*
 * Installs or removes a translation patch for a game, through a right-to-left WinForms window. On
 * startup, AutoFind searches registry install paths, the library list file under each, and common
 * folders on fixed drives until it finds the game's marker executable. Install and Remove run on a
 * background thread and post log and progress updates back through UI. Install unpacks an embedded
 * LZMS-compressed bundle into the english folder and points three Rofs entries in bio3.ini at the
 * extracted folders. Remove points those entries back at the .dat archives and deletes the
 * extracted content.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Reflection;

static class Program
{
    /// <summary>
    /// WinForms controls and the folder-browser dialog need a single-threaded apartment on the UI
    /// thread.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm());
    }
}

class SetupForm : Form
{
    /// <summary>
    /// Each library root is searched for this folder name, either under steamapps\common or
    /// directly under the root.
    /// </summary>
    const string GameFolder = "4249120_Biohazard3";
    /// <summary>
    /// A candidate folder counts as the game only if this file exists beneath it.
    /// </summary>
    const string Marker = @"english\ResidentEvil3.exe";
    static readonly Color Navy = Color.FromArgb(11, 20, 38);
    static readonly Color Panel2 = Color.FromArgb(18, 30, 56);
    static readonly Color Gold = Color.FromArgb(222, 178, 84);
    static readonly Color Gold2 = Color.FromArgb(160, 118, 40);
    static readonly Color Txt = Color.FromArgb(225, 230, 240);
    static readonly Color Red = Color.FromArgb(150, 40, 40);

    TextBox path;
    RichTextBox log;
    ProgressBar bar;
    Button bInstall, bRemove;

    public SetupForm()
    {
        Text = "تعريب Resident Evil 3 - سامر V1";
        ClientSize = new Size(760, 560);
        BackColor = Navy;
        ForeColor = Txt;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        Font = new Font("Segoe UI", 10f);
        // Res throws when no resource name matches, so a missing icon is silently skipped.
        try { Icon = new Icon(Res("app.ico")); } catch { }

        // Header
        var header = new Panel { Dock = DockStyle.Top, Height = 190, BackColor = Navy };
        // Draws a 3-pixel gradient strip at y=186, just inside the bottom of the 190-pixel header.
        header.Paint += (s, e) =>
        {
            using (var br = new LinearGradientBrush(new Rectangle(0, 186, Width, 3), Gold2, Gold, 0f))
                e.Graphics.FillRectangle(br, 0, 186, Width, 3);
        };
        var logo = new PictureBox { Size = new Size(150, 154), Location = new Point(18, 18), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        try { logo.Image = Image.FromStream(Res("logo.png")); } catch { }
        var title = new Label { Text = "تعريب Resident Evil 3", Font = new Font("Segoe UI", 24f, FontStyle.Bold), ForeColor = Gold, AutoSize = true, Location = new Point(190, 34), BackColor = Color.Transparent };
        var subtitle = new Label { Text = "Nemesis  •  القوائم والحوارات والرسائل", Font = new Font("Segoe UI", 12f), ForeColor = Txt, AutoSize = true, Location = new Point(192, 88), BackColor = Color.Transparent };
        var credit = new Label { Text = "تعريب: سامر  —  الإصدار V1  —  جميع الحقوق محفوظة", Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Gold, AutoSize = true, Location = new Point(192, 124), BackColor = Color.Transparent };
        header.Controls.AddRange(new Control[] { logo, title, subtitle, credit });

        // Path
        var lblPath = new Label { Text = "مجلد اللعبة:", AutoSize = true, Location = new Point(20, 208), ForeColor = Gold };
        // File paths are left-to-right text, so this box overrides the form's right-to-left
        // setting.
        path = new TextBox { Location = new Point(20, 234), Width = 480, BackColor = Panel2, ForeColor = Txt, BorderStyle = BorderStyle.FixedSingle, RightToLeft = RightToLeft.No };
        var browse = Btn("استعراض...", Panel2, Txt, new Point(512, 231), 110);
        var auto = Btn("بحث تلقائي", Panel2, Txt, new Point(630, 231), 110);

        // Buttons
        bInstall = Btn("ثبّت التعريب", Gold, Navy, new Point(20, 280), 350);
        bInstall.Height = 50; bInstall.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
        bRemove = Btn("إزالة التعريب", Red, Color.White, new Point(390, 280), 350);
        bRemove.Height = 50; bRemove.Font = new Font("Segoe UI", 14f, FontStyle.Bold);

        // Progress
        bar = new ProgressBar { Location = new Point(20, 342), Width = 720, Height = 10, Style = ProgressBarStyle.Continuous };

        // Log
        log = new RichTextBox { Location = new Point(20, 362), Size = new Size(720, 180), BackColor = Panel2, ForeColor = Txt, BorderStyle = BorderStyle.None, ReadOnly = true, Font = new Font("Segoe UI", 10f) };

        Controls.AddRange(new Control[] { header, lblPath, path, browse, auto, bInstall, bRemove, bar, log });

        browse.Click += (s, e) => { using (var f = new FolderBrowserDialog { Description = "اختر مجلد اللعبة (الذي يحتوي مجلد english)" }) if (f.ShowDialog(this) == DialogResult.OK) { path.Text = f.SelectedPath; Check(); } };
        auto.Click += (s, e) => AutoFind();
        bInstall.Click += (s, e) => Run(true);
        bRemove.Click += (s, e) => Run(false);

        // The search runs on Shown rather than in the constructor, so its log lines appear in a
        // visible window.
        Shown += (s, e) => { Log("مرحباً بك في مثبت تعريب سامر.", Gold); AutoFind(); };
    }

    Button Btn(string t, Color bg, Color fg, Point p, int w)
    {
        var b = new Button { Text = t, BackColor = bg, ForeColor = fg, FlatStyle = FlatStyle.Flat, Location = p, Width = w, Height = 30, Cursor = Cursors.Hand };
        b.FlatAppearance.BorderColor = Gold2;
        return b;
    }

    /// <summary>
    /// Manifest resource names carry a namespace prefix, so the first name ending with n is used;
    /// First throws if none matches.
    /// </summary>
    static Stream Res(string n)
    {
        var a = Assembly.GetExecutingAssembly();
        string name = a.GetManifestResourceNames().First(x => x.EndsWith(n));
        return a.GetManifestResourceStream(name);
    }

    void Log(string s, Color? c = null)
    {
        // Moving the caret to the end first makes SelectionColor apply only to the appended text,
        // not to earlier lines.
        log.SelectionStart = log.TextLength;
        log.SelectionColor = c ?? Txt;
        log.AppendText(s + "\n");
        log.ScrollToCaret();
    }

    // ------------- auto find -------------
    void AutoFind()
    {
        // Candidate roots are gathered in order: registry install paths, library paths listed
        // under them, then guessed folders on each fixed drive.
        var libs = new List<string>();
        string[] keys = { @"HKEY_CURRENT_USER\Software\Valve\Steam", @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam" };
        foreach (var k in keys)
            foreach (var v in new[] { "SteamPath", "InstallPath" })
                try { var o = Microsoft.Win32.Registry.GetValue(k, v, null) as string; if (o != null) libs.Add(o.Replace('/', '\\')); } catch { }
        // The loop iterates over a snapshot because it adds to libs, and changing a List while
        // enumerating it throws.
        foreach (var steam in libs.ToArray())
        {
            try
            {
                string vdf = Path.Combine(steam, @"steamapps\libraryfolders.vdf");
                if (File.Exists(vdf))
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                        libs.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
            }
            catch { }
        }
        foreach (var d in DriveInfo.GetDrives())
        {
            // Drives that are not ready (such as an empty optical drive) would throw on access, so
            // only ready fixed drives are guessed.
            if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
            libs.Add(Path.Combine(d.RootDirectory.FullName, "SteamLibrary"));
            libs.Add(Path.Combine(d.RootDirectory.FullName, @"Program Files (x86)\Steam"));
            libs.Add(Path.Combine(d.RootDirectory.FullName, "Games"));
        }
        // Duplicates from several sources are dropped case-insensitively; the first candidate
        // containing the marker wins and ends the search.
        foreach (var lib in libs.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (var cand in new[] { Path.Combine(lib, @"steamapps\common\" + GameFolder), Path.Combine(lib, GameFolder) })
                if (File.Exists(Path.Combine(cand, Marker))) { path.Text = cand; Log("تم العثور على اللعبة: " + cand, Color.LightGreen); Check(); return; }
        }
        Log("لم أجد اللعبة تلقائياً. اضغط \"استعراض\" واختر مجلدها.", Color.Orange);
    }

    /// <summary>
    /// Accepts either the english folder itself or its parent: if ResidentEvil3.exe is directly in
    /// the typed path that path is used, otherwise path\english.
    /// </summary>
    string English() { string p = path.Text.Trim(); return File.Exists(Path.Combine(p, "ResidentEvil3.exe")) ? p : Path.Combine(p, "english"); }
    /// <summary>
    /// A folder is only valid when both the executable and bio3.ini exist; Run and Check refuse to
    /// go further otherwise.
    /// </summary>
    bool Valid() { string e = English(); return File.Exists(Path.Combine(e, "ResidentEvil3.exe")) && File.Exists(Path.Combine(e, "bio3.ini")); }
    void Check()
    {
        if (!Valid()) { Log("هذا المجلد لا يحتوي على اللعبة.", Color.Orange); return; }
        // Reported as patched only when both the extracted RDT folder exists and the ini already
        // refers to it.
        bool patched = Directory.Exists(Path.Combine(English(), @"DATA_U\RDT")) && File.ReadAllText(Path.Combine(English(), "bio3.ini")).Contains("DATA_U\\RDT");
        Log(patched ? "الحالة: التعريب مثبت." : "الحالة: التعريب غير مثبت.");
    }

    // ------------- run -------------
    void Run(bool install)
    {
        if (!Valid()) { Log("اختر مجلد اللعبة أولاً.", Color.Orange); return; }
        // A running game or launcher may hold the files open, so both process names block the
        // operation.
        if (Process.GetProcessesByName("ResidentEvil3").Length > 0 || Process.GetProcessesByName("4249120_Launcher").Length > 0)
        { Log("أغلق اللعبة أولاً ثم أعد المحاولة.", Color.Orange); return; }
        // Both buttons stay disabled until the worker finishes, so only one install or removal
        // runs at a time.
        bInstall.Enabled = bRemove.Enabled = false;
        bar.Value = 0;
        // The folder is resolved here on the UI thread so the worker never reads the TextBox.
        string eng = English();
        new Thread(() =>
        {
            try { if (install) Install(eng); else Remove(eng); }
            catch (Exception ex) { UI(() => Log("خطأ: " + ex.Message + "\nلم يتضرر شيء، أعد المحاولة.", Color.Salmon)); }
            UI(() => { bInstall.Enabled = bRemove.Enabled = true; });
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// BeginInvoke queues the action on the UI thread and returns at once, so the worker never
    /// waits for the window.
    /// </summary>
    void UI(Action a) { BeginInvoke(a); }

    void Install(string eng)
    {
        string ini = Path.Combine(eng, "bio3.ini");
        string backup = ini + ".pelvolor_backup";
        // The backup is made only when none exists, so repeated installs keep the first copy of
        // the ini rather than an already patched one.
        if (!File.Exists(backup)) { File.Copy(ini, backup); UI(() => Log("تم حفظ نسخة احتياطية من الإعدادات.")); }
        UI(() => Log("جارٍ نسخ ملفات التعريب..."));

        byte[] packed;
        using (var s = Res("payload.lzms")) { var ms = new MemoryStream(); s.CopyTo(ms); packed = ms.ToArray(); }
        // The resource is decompressed first and then split into (relative path, bytes) pairs that
        // are written beneath eng.
        var files = Lzms.Unbundle(Lzms.Unpack(packed));
        int done = 0, total = files.Count;
        foreach (var kv in files)
        {
            string dst = Path.Combine(eng, kv.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            File.WriteAllBytes(dst, kv.Value);
            done++;
            // Integer percentage computed per file into a fresh local for the queued lambda; for
            // example, 3 of 12 files gives 25.
            int pct = done * 100 / total;
            UI(() => bar.Value = pct);
        }
        UI(() => Log("تم نسخ " + total + " ملف."));

        // Only lines starting with these three keys are replaced; every other ini line is written
        // back unchanged.
        var lines = File.ReadAllLines(ini).Select(l => l.StartsWith("Rofs2=") ? @"Rofs2=.\DATA_AU\ETC2"
            : l.StartsWith("Rofs4=") ? @"Rofs4=.\DATA_U\ETC2"
            : l.StartsWith("Rofs13=") ? @"Rofs13=.\DATA_U\RDT" : l).ToArray();
        File.WriteAllLines(ini, lines, Encoding.ASCII);

        UI(() => { bar.Value = 100; Log("تم تثبيت التعريب بنجاح! استمتع باللعبة.", Color.LightGreen); Log("تعريب: سامر V1", Gold); });
    }

    /// <summary>
    /// Undoes Install by rewriting the three Rofs entries to the .dat archives, deleting the
    /// extracted folders and extra files, and then deleting the backup.
    /// </summary>
    void Remove(string eng)
    {
        string ini = Path.Combine(eng, "bio3.ini");
        string backup = ini + ".pelvolor_backup";
        var lines = File.ReadAllLines(ini).Select(l => l.StartsWith("Rofs2=") ? @"Rofs2=.\rofs2.dat"
            : l.StartsWith("Rofs4=") ? @"Rofs4=.\rofs4.dat"
            : l.StartsWith("Rofs13=") ? @"Rofs13=.\rofs13.dat" : l).ToArray();
        File.WriteAllLines(ini, lines, Encoding.ASCII);
        string d = Path.Combine(eng, "DATA_U");
        // Recursive delete removes all extracted content, including any files placed there by
        // hand.
        if (Directory.Exists(d)) Directory.Delete(d, true);
        string d2 = Path.Combine(eng, "DATA_AU");
        if (Directory.Exists(d2)) Directory.Delete(d2, true);
        foreach (var n in new[] { "version.dll", "ar_log.txt" })
        { string p = Path.Combine(eng, n); if (File.Exists(p)) File.Delete(p); }
        if (File.Exists(backup)) File.Delete(backup);
        UI(() => { bar.Value = 100; Log("تمت إزالة التعريب. اللعبة عادت كما كانت.", Color.LightGreen); });
    }
}

/// <summary>
/// Wraps the Windows Compression API in cabinet.dll. Packed data is a 4-byte uncompressed length
/// followed by the compressed block, and Bundle/Unbundle define the multi-file container that gets
/// compressed.
/// </summary>
public static class Lzms
{
    const uint LZMS = 5;
    [DllImport("cabinet.dll", SetLastError = true)] static extern bool CreateCompressor(uint alg, IntPtr ar, out IntPtr h);
    [DllImport("cabinet.dll", SetLastError = true)] static extern bool Compress(IntPtr h, byte[] src, UIntPtr srcLen, byte[] dst, UIntPtr dstLen, out UIntPtr outLen);
    [DllImport("cabinet.dll")] static extern bool CloseCompressor(IntPtr h);
    [DllImport("cabinet.dll", SetLastError = true)] static extern bool CreateDecompressor(uint alg, IntPtr ar, out IntPtr h);
    [DllImport("cabinet.dll", SetLastError = true)] static extern bool Decompress(IntPtr h, byte[] src, UIntPtr srcLen, byte[] dst, UIntPtr dstLen, out UIntPtr outLen);
    [DllImport("cabinet.dll")] static extern bool CloseDecompressor(IntPtr h);

    public static byte[] Pack(byte[] data)
    {
        IntPtr c;
        // Each native failure is raised with the last Win32 error code, and the handle is closed
        // in finally.
        if (!CreateCompressor(LZMS, IntPtr.Zero, out c)) throw new Exception("compressor " + Marshal.GetLastWin32Error());
        try
        {
            // The output buffer is the input size plus 64 KiB of slack, to leave room in case the
            // data does not shrink.
            var outc = new byte[data.Length + 65536];
            UIntPtr n;
            if (!Compress(c, data, (UIntPtr)data.Length, outc, (UIntPtr)outc.Length, out n)) throw new Exception("compress " + Marshal.GetLastWin32Error());
            // The result is the 4-byte length prefix in machine byte order followed by exactly n
            // compressed bytes.
            var res = new byte[(int)n.ToUInt32() + 4];
            Buffer.BlockCopy(BitConverter.GetBytes(data.Length), 0, res, 0, 4);
            Buffer.BlockCopy(outc, 0, res, 4, (int)n.ToUInt32());
            return res;
        }
        finally { CloseCompressor(c); }
    }

    public static byte[] Unpack(byte[] packed)
    {
        // The stored raw length sizes the output buffer, and the rest of the input after the
        // prefix is passed as compressed data.
        int rawLen = BitConverter.ToInt32(packed, 0);
        var data = new byte[packed.Length - 4];
        Buffer.BlockCopy(packed, 4, data, 0, data.Length);
        IntPtr d;
        if (!CreateDecompressor(LZMS, IntPtr.Zero, out d)) throw new Exception("decompressor " + Marshal.GetLastWin32Error());
        try
        {
            var outb = new byte[rawLen];
            UIntPtr n;
            if (!Decompress(d, data, (UIntPtr)data.Length, outb, (UIntPtr)rawLen, out n)) throw new Exception("decompress " + Marshal.GetLastWin32Error());
            return outb;
        }
        finally { CloseDecompressor(d); }
    }

    /// <summary>
    /// Layout is an int32 file count, then for each file a ushort name length, UTF-8 relative path,
    /// int32 data length and the data.
    /// </summary>
    public static byte[] Bundle(string root)
    {
        var ms = new MemoryStream();
        var bw = new BinaryWriter(ms);
        var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
        bw.Write(files.Length);
        foreach (var f in files)
        {
            // Root C:\p and file C:\p\DATA_U\RDT\x give DATA_U\RDT\x; TrimStart works whether or
            // not root ends in a backslash.
            var rel = f.Substring(root.Length).TrimStart('\\');
            var nb = Encoding.UTF8.GetBytes(rel);
            bw.Write((ushort)nb.Length);
            bw.Write(nb);
            var data = File.ReadAllBytes(f);
            bw.Write(data.Length);
            bw.Write(data);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Reads the Bundle layout back in order; the names become the relative paths Install combines
    /// with the english folder.
    /// </summary>
    public static List<KeyValuePair<string, byte[]>> Unbundle(byte[] d)
    {
        var list = new List<KeyValuePair<string, byte[]>>();
        var br = new BinaryReader(new MemoryStream(d));
        int count = br.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            int nameLen = br.ReadUInt16();
            string name = Encoding.UTF8.GetString(br.ReadBytes(nameLen));
            int len = br.ReadInt32();
            byte[] data = br.ReadBytes(len);
            list.Add(new KeyValuePair<string, byte[]>(name, data));
        }
        return list;
    }
}
