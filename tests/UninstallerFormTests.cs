/*
 * Drives the real UninstallerForm through its protected mouse handlers, called by reflection, and
 * reads its private state fields the same way. Each test builds a fake install in a fresh temp
 * folder, sometimes with a stub uninstaller script or a running process named after the product.
 * The tests then check the survey, app-running, progress, error and self-delete flows. The
 * feedback URL and PATH are process-wide environment variables, so tests run one at a time and
 * restore the default feedback URL.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A janela real, mostrada sob o Xvfb e clicada pelos seus próprios handlers de mouse.
public class UninstallerFormTests
{
    static UninstallerFormTests()
    {
        // o feedback vai para esta máquina, a uma porta que recusa a conexão
        Feedback("http://127.0.0.1:9/");
    }

    static void Feedback(string url) { Environment.SetEnvironmentVariable("SELNETIA_FEEDBACK_URL", url); }

    /// <summary>
    /// The stubs folder sits four levels above the test output directory.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

    // pontos dos botões e das linhas (janela de 480, rodapé a 60 px da borda de baixo)
    const int Row0 = 178, Footer = 378, CompactFooter = 198;

    static UninstallerForm Open(string dir, bool selfDelete = false)
    {
        var f = new UninstallerForm(dir, selfDelete);
        f.Show();
        // Pumps messages so the handle exists and the first paint runs before the test clicks.
        Application.DoEvents();
        return f;
    }

    static void Mouse(Form f, string handler, int x, int y)
    {
        // The handlers are protected, so they are looked up on Control, and the invocation
        // dispatches to the form's overrides.
        typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(f, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        Application.DoEvents();
    }

    static void Click(Form f, int x, int y)
    {
        // Moves first, as a real pointer would, so hover is set before the press.
        Mouse(f, "OnMouseMove", x, y);
        Mouse(f, "OnMouseDown", x, y);
    }

    static object Get(Form f, string field)
    {
        // Walks up the base types because GetField does not return private fields declared on a
        // base class.
        for (var t = f.GetType(); ; t = t.BaseType)
        {
            var fi = t.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);
            if (fi != null) return fi.GetValue(f);
        }
    }

    static void Until(Func<bool> done)
    {
        var sw = Stopwatch.StartNew();
        // Polls for up to 20 s, pumping messages so the form's background updates reach the UI.
        while (!done() && sw.Elapsed.TotalSeconds < 20) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.True(done());
    }

    static string NewDir()
    {
        string d = Path.Combine(Path.GetTempPath(), "selnetia-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    static void Executable(string path, string text)
    {
        File.WriteAllText(path, text);
        // Marks the script executable, as the tests run on a Unix system.
        Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
    }

    static string Uninstaller(string dir) { return Path.Combine(dir, "Uninstall SelneTia.exe"); }

    static void StartUninstall(Form f, int row)
    {
        // x = 100 lands on reason row number row; x = 380 lands on the rightmost footer button.
        Click(f, 100, Row0 + 36 * row);
        Click(f, 380, Footer);
    }

    [Fact]
    public void StartsOnTheSurveyWithDesinstalarDisabled()
    {
        using (var f = Open(NewDir()))
        {
            Assert.Equal("Desinstalar o SelneTia", f.Text);
            // Desinstalar is disabled, so this click does nothing and leaves nothing hovered.
            Click(f, 380, Footer);
            Assert.Equal(Screen.Survey, Get(f, "screen"));
            Assert.Null(Get(f, "hover"));
        }
    }

    [Fact]
    public void ReasonClickMarksOnlyThatRowAndEnablesDesinstalar()
    {
        using (var f = Open(NewDir()))
        {
            // Row0 + 72 is two rows down, which the form reports as "r2".
            Mouse(f, "OnMouseMove", 100, Row0 + 72);
            Assert.Equal("r2", Get(f, "hover"));
            Click(f, 100, Row0);
            // A second reason click replaces the first, leaving only row 2 chosen.
            Click(f, 100, Row0 + 72);
            Assert.Equal(2, Get(f, "reason"));
            Mouse(f, "OnMouseMove", 380, Footer);
            Assert.Equal("uninstall", Get(f, "hover"));
        }
    }

    [Fact]
    public void CancelarClosesTheWindow()
    {
        var f = Open(NewDir());
        // x = 250 falls on Cancelar, to the left of Desinstalar.
        Click(f, 250, Footer);
        Assert.True(f.IsDisposed);
    }

    [Fact]
    public void RunningAppAsksToCloseItThenGoesOn()
    {
        string dir = NewDir(), app = Path.Combine(dir, "SelneTia");
        // A copy of sleep named after the product, inside the install folder, is what AppProcesses
        // looks for.
        File.Copy("/bin/sleep", app);
        using (var proc = Process.Start(app, "60"))
        using (var f = Open(dir))
        {
            StartUninstall(f, 0);
            Assert.Equal(Screen.AppRunning, Get(f, "screen"));
            Click(f, 180, CompactFooter);
            Assert.Equal(Screen.Survey, Get(f, "screen"));
            Click(f, 380, Footer);
            // Closing the app lets the uninstall go on, and with no uninstaller in the folder it
            // ends on the error screen.
            Click(f, 340, CompactFooter);
            Assert.True(proc.HasExited);
            Until(() => Screen.Error.Equals(Get(f, "screen")));
        }
    }

    [Fact]
    public void UninstallFollowsTheBarToDoneAndRemovesTheFolder()
    {
        string dir = NewDir();
        for (int i = 0; i < 12; i++)
        {
            // Twelve 100 kB files spread over three subfolders give the progress bar something to
            // follow.
            Directory.CreateDirectory(Path.Combine(dir, "res" + i % 3));
            File.WriteAllBytes(Path.Combine(dir, "res" + i % 3, i + ".bin"), new byte[100000]);
        }
        Executable(Uninstaller(dir), File.ReadAllText(Path.Combine(Stubs, "uninstaller.sh")));
        using (var f = Open(dir))
        {
            StartUninstall(f, 0);
            Assert.Equal(Screen.Uninstalling, Get(f, "screen"));
            // A close request during the uninstall is cancelled, so the form stays alive.
            f.Close();
            Assert.False(f.IsDisposed);
            Until(() => Screen.Done.Equals(Get(f, "screen")));
            Assert.True((bool)Get(f, "deleting"));
            Assert.False(Directory.Exists(dir));
        }
    }

    [Theory]
    [InlineData(false, "O SelneTia não foi encontrado neste computador.")]
    [InlineData(true, "O desinstalador terminou com erro (código 3).")]
    public void FailedUninstallEndsOnTheErrorScreen(bool failingUninstaller, string message)
    {
        // This subfolder is only created for the failing-uninstaller case, giving the not-found
        // message otherwise.
        string dir = Path.Combine(NewDir(), "selnetia");
        if (failingUninstaller)
        {
            Directory.CreateDirectory(dir);
            Executable(Uninstaller(dir), "#!/bin/sh\nexit 3\n");
        }
        using (var f = Open(dir))
        {
            StartUninstall(f, 0);
            Until(() => Screen.Error.Equals(Get(f, "screen")));
            Assert.Equal(message, Get(f, "errorMessage"));
        }
    }

    [Fact]
    public void UninstallPostsTheChosenReasonToTheFeedbackUrl()
    {
        // Binds port 0 to get a free port, then releases it for the HttpListener.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        Feedback(url + "api/desinstalacao");
        try
        {
            var post = server.GetContextAsync();
            using (var f = Open(Path.Combine(NewDir(), "selnetia")))
            {
                StartUninstall(f, 1);
                Until(() => post.IsCompleted && Screen.Error.Equals(Get(f, "screen")));
            }
            Assert.Equal("POST /api/desinstalacao", post.Result.Request.HttpMethod + " " + post.Result.Request.Url.AbsolutePath);
            Assert.Equal("{\"motivo\":\"problemas\",\"versao\":\"1.7.24\",\"arquitetura\":\"x64\"}",
                new StreamReader(post.Result.Request.InputStream).ReadToEnd());
            // Closing the response lets the form's request finish.
            post.Result.Response.Close();
        }
        finally
        {
            Feedback("http://127.0.0.1:9/");
            server.Close();
        }
    }

    [Fact]
    public void SelfDeletingCopyStartsTheCleanupScriptOnClose()
    {
        string tmp = Path.GetTempPath(), log = Path.Combine(tmp, "powershell.log");
        File.Delete(log);
        // Stubs go first on PATH so the stub powershell runs and logs the script it receives.
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // With selfDelete set, closing the form starts the cleanup script.
        Open(NewDir(), true).Close();
        Until(() => File.Exists(log) && File.ReadAllText(log).Contains("SelneTia-Installer-Fonts"));
        string script = File.ReadAllText(log);
        Assert.Contains("Wait-Process -Id " + Process.GetCurrentProcess().Id + " ", script);
        Assert.Contains("'" + Path.Combine(tmp, "SelneTia-Desinstalar-*.exe") + "'", script);
        Assert.Contains("'" + Path.Combine(tmp, "SelneTia-Installer-Fonts") + "'", script);
    }
}
