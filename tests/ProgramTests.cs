/*
 * Integration tests that drive TalsaDex's Program through reflection: they call its private static
 * methods, read its static fields and click its tray-menu items. They then check the HTTP server
 * on port 8000 and a chrome.log kept beside the Chrome executable. UI work is queued to one STA
 * background thread, where OnUiThread runs a body while a timer closes message boxes into the
 * boxes list. The constructor resets the working folder and log before each test, and Dispose
 * stops the server and waits until the port goes quiet.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using TalsaDex;
using Xunit;

// One class: every test shares port 8000, the output folder and Program's static fields.
public class ProgramTests : IDisposable
{
    const string Url = "http://127.0.0.1:8000/";
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string ChromeLog = Path.Combine(Dir, "Google", "Chrome", "Application", "chrome.log");
    readonly List<string> boxes = new List<string>();

    public ProgramTests()
    {
        // OpenBrowserWindow finds Chrome by its Windows path, taken from the working folder under Mono.
        Environment.CurrentDirectory = Dir;
        // On a non-Windows file system the backslash path is a single literal file name in the
        // working folder, so the copy is made once and then kept for later tests.
        if (!File.Exists(@"Google\Chrome\Application\chrome.exe"))
            File.Copy("Google/Chrome/Application/chrome.exe", @"Google\Chrome\Application\chrome.exe");
        // Clears the log so that Log() sees only this test's launches.
        File.Delete(ChromeLog);
    }

    public void Dispose()
    {
        Call("StopPhpServer");
        // The null-conditional covers tests that never call SetupTrayIcon.
        Field<NotifyIcon>("_trayIcon")?.Dispose();
        // Without this wait, the next test could find the previous engine still answering.
        Assert.True(Wait(() => Get(Url) == null));
    }

    /// <summary>
    /// GetField returns null for an unknown name, so a renamed field fails here with a
    /// NullReferenceException.
    /// </summary>
    static T Field<T>(string name) => (T)typeof(Program).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    static object Call(string name) => typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
    /// <summary>
    /// Single throws if no item, or more than one item, has that exact text.
    /// </summary>
    static void Click(string text) => Field<ContextMenuStrip>("_trayMenu").Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick();

    // Main keeps its single-instance mutex owned by the UI thread: let it go, so that the next Main is a first launch again.
    static void RunMain()
    {
        Program.Main(new string[0]);
        // ReleaseMutex throws unless it is called on the owning thread, so RunMain only works as
        // an OnUiThread body.
        using (var mutex = Mutex.OpenExisting("TalsaDex_BeautySoft_SingleInstance")) mutex.ReleaseMutex();
    }

    static bool Wait(Func<bool> ok)
    {
        // Polls up to 60 times at 250 ms, about 15 seconds, then checks once more. It returns true
        // as soon as ok holds.
        for (int i = 0; i < 60 && !ok(); i++) Thread.Sleep(250);
        return ok();
    }

    static string Get(string url)
    {
        // A refused connection or an HTTP error status both give null, which the tests read as no
        // server answering.
        try { using (var web = new WebClient()) return web.DownloadString(url); }
        catch (WebException) { return null; }
    }

    static string Log() => File.Exists(ChromeLog) ? File.ReadAllText(ChromeLog) : "";

    // Mono's WinForms runs a message loop once per thread only: every UI step goes through this one thread.
    static readonly BlockingCollection<Action> UiSteps = new BlockingCollection<Action>();

    static ProgramTests()
    {
        // The consuming loop blocks until a step is added. Being a background thread, it does not
        // keep the test process alive.
        var thread = new Thread(() => { foreach (var step in UiSteps.GetConsumingEnumerable()) step(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    // Runs body on the UI thread with a timer that closes each open form (message box), noting its caption and text,
    // and runs inLoop once inside body's message loop.
    void OnUiThread(Action body, Action inLoop = null)
    {
        Exception error = null;
        var done = new ManualResetEventSlim();
        UiSteps.Add(() =>
        {
            // A Forms timer ticks only while this thread pumps messages, such as inside Main's
            // loop or a modal message box shown by body.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // The list is copied first because Close changes OpenForms while it is being
                // iterated.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Non-string private fields give null, which Join renders as an empty piece.
                    boxes.Add(form.Text + ": " + string.Join(" ", form.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                        .Select(f => f.GetValue(form) as string)));
                    form.Close();
                }
                var run = inLoop;
                // Clearing inLoop before invoking it makes it run once, even though the timer
                // keeps ticking.
                inLoop = null;
                try { run?.Invoke(); }
                catch (Exception ex) { error = ex; Click("Keluar Aplikasi"); }
            };
            timer.Start();
            try { body(); }
            catch (Exception ex) { error = error ?? ex; }
            timer.Dispose();
            done.Set();
        });
        done.Wait();
        if (error != null) throw error;
    }

    [Fact]
    public void Launch_ServesApp_OpensChromeInAppMode_AndExitStopsServer()
    {
        string page = null;
        OnUiThread(RunMain, () =>
        {
            // The log gaining "<h1>" shows Chrome has fetched the page. Clicking exit then lets
            // Main return.
            Assert.True(Wait(() => Log().Contains("<h1>")));
            page = Get(Url);
            Click("Keluar Aplikasi");
        });
        Assert.Contains("TalsaDex BeautySoft", page);
        // The trailing space checks that the argument ends exactly at the address.
        Assert.Contains("--app=" + Url + " ", Log());
        Assert.Matches(@"--user-data-dir=\S*TalsaDex/AppData ", Log());
        Assert.Contains(page, Log());
        Assert.True(Wait(() => Get(Url) == null));
    }

    [Fact]
    public void TrayOpen_StartsChromeWithAppAddress()
    {
        OnUiThread(() => { Call("SetupTrayIcon"); Click("Buka TalsaDex BeautySoft"); });
        Assert.True(Wait(() => Log().Contains("--app=" + Url + " ")));
    }

    [Fact]
    public void TrayRestart_ReplacesEngine_AndConfirms()
    {
        OnUiThread(() => Call("SetupTrayIcon"));
        Call("StartPhpServer");
        int old = Field<Process>("_phpProcess").Id;
        Assert.True(Wait(() => Get(Url) != null));

        OnUiThread(() => Click("Restart Server Engine"));

        // GetProcessById throws ArgumentException when no process has that id, proving the old
        // engine ended.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(old));
        Assert.NotEqual(old, Field<Process>("_phpProcess").Id);
        Assert.True(Wait(() => Get(Url + "dashboard")?.Contains("/dashboard") == true));
        Assert.StartsWith("TalsaDex: ", Assert.Single(boxes));
    }

    [Fact]
    public void TrayLan_ShowsThisMachinesAddress()
    {
        OnUiThread(() => { Call("SetupTrayIcon"); Click("Buka via Jaringan LAN..."); });

        string box = Assert.Single(boxes);
        Assert.StartsWith("Akses Jaringan LAN TalsaDex: ", box);
        // Group 1 is the dotted address, or empty when there is no match, which then fails
        // Contains.
        string shown = Regex.Match(box, @"http://([\d.]+):8000/dashboard").Groups[1].Value;
        var lan = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
            .Select(a => a.ToString()).DefaultIfEmpty("127.0.0.1");
        Assert.Contains(shown, lan);
    }

    [Theory]
    [InlineData("php")]
    [InlineData("app")]
    public void MissingEngineOrApp_FailsIntegrity_AndMainEndsWithoutPhp(string part)
    {
        string path = Path.Combine(Dir, part), aside = path + ".aside";
        // The folder is restored in finally even when an assertion or Main fails.
        Directory.Move(path, aside);
        try
        {
            Assert.False((bool)Call("VerifyAppIntegrity"));
            OnUiThread(RunMain);
        }
        finally { Directory.Move(aside, path); }

        Assert.StartsWith("TalsaDex Security Protection: ", Assert.Single(boxes));
        Assert.Null(Field<Process>("_phpProcess"));
        Assert.Null(Get(Url));
    }

    [Fact]
    public void EngineThatCannotStart_ShowsError_AndNoServer()
    {
        string php = Path.Combine(Dir, "php", "php.exe");
        // Removing the execute bit makes starting php.exe fail.
        Process.Start("chmod", "-x " + php).WaitForExit();
        try { OnUiThread(() => Call("StartPhpServer")); }
        finally { Process.Start("chmod", "+x " + php).WaitForExit(); }

        Assert.StartsWith("TalsaDex Error: ", Assert.Single(boxes));
        Assert.Null(Get(Url));
    }

    [Fact]
    public void StartWhileServerAnswers_StartsNoSecondEngine()
    {
        Call("StartPhpServer");
        var first = Field<Process>("_phpProcess");
        Assert.True(Wait(() => Get(Url) != null));

        Call("StartPhpServer");

        // Assert.Same compares references, so a replaced Process object fails even with an equal
        // id.
        Assert.Same(first, Field<Process>("_phpProcess"));
    }
}
