/*
 * Runs a product uninstall from a branded window: a survey screen records a reason, then a
 * background thread runs the installed uninstaller silently and polls the install folder's size to
 * drive a progress bar. The form moves between the Screen states through Go, which picks the
 * window height and repaints. Button ids from Buttons come back through OnButton, and the reason
 * rows are hit-tested through HitExtra and OnExtraDown. Worker results reach the UI only through
 * BeginInvoke in SetPercent and Finish. Starting the uninstall also sends a feedback POST, and a
 * self-deleting copy schedules PowerShell cleanup of its temp files on close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/*
 * Formulário do Desinstalar o SelneTia. Coleta o motivo em uma pesquisa e
 * acompanha o progresso do desinstalador.
 */

static class BuildInfo
{
    public const string Version     = "1.7.24";
    public const string Arch        = "x64";
    public const string ProductName = "SelneTia";
    public const string PackageName = "selnetia";
    public const long   ExpectedBytes = 0;
    public const string FeedbackUrl   = "https://uninstall-feedback.example/api/desinstalacao";
}

/// <summary>
/// Screens in the order the flow uses them; AppRunning is entered only when the app is found
/// running, and Error can follow any failed step.
/// </summary>
internal enum Screen { Survey, AppRunning, Uninstalling, Done, Error }

internal sealed class UninstallerForm : BrandForm
{
    readonly string installDir;
    readonly bool selfDelete;   // copiado para o temp: remove o próprio executável ao sair
    Screen screen = Screen.Survey;
    double percent;
    bool deleting;

    // pesquisa
    static readonly string[][] Reasons = {
        new[] { "nao-uso-mais", "Não uso mais o SelneTia" },
        new[] { "problemas",    "Tive problemas ou erros" },
        new[] { "faltou-recurso", "Faltou algum recurso que eu precisava" },
        new[] { "outra-ferramenta", "Vou usar outra ferramenta" },
        new[] { "outro", "Outro motivo" },
    };
    /// <summary>
    /// Index into Reasons; -1 means no row is selected yet, which also makes StartUninstall return
    /// without doing anything.
    /// </summary>
    int reason = -1;

    string errorMessage = "";

    public UninstallerForm(string installDir, bool selfDelete)
        : base("Desinstalar o " + BuildInfo.ProductName)
    {
        this.installDir = installDir;
        this.selfDelete = selfDelete;
    }

    /// <summary>
    /// Returns false only while the worker is running, so the base form treats the window as not
    /// closable during that screen.
    /// </summary>
    protected override bool Closable { get { return screen != Screen.Uninstalling; } }
    protected override bool ShowCloseButton { get { return false; } }

    /* ------------------------------------------------------------ */
    void Go(Screen next)
    {
        screen = next;
        // AppRunning and Done use COMPACT_H and every other screen uses DEFAULT_H.
        SetHeight(next == Screen.AppRunning || next == Screen.Done ? COMPACT_H : DEFAULT_H);
        Redraw(true);
    }

    /// <summary>
    /// Rows are 36 px apart with 28 px height, so row 2 spans y 236 to 264.
    /// </summary>
    RectangleF ReasonRect(int i) { return new RectangleF(32, 164 + i * 36, 416, 28); }

    protected override List<Btn> Buttons()
    {
        var b = new List<Btn>();
        var f = new Footer(b, H);
        switch (screen)
        {
            case Screen.Survey:
                // The fifth argument depends on whether a reason is selected.
                f.Add("uninstall", "Desinstalar", 136, true, reason >= 0, true);
                f.Add("cancel", "Cancelar", 104, false, true, false);
                break;
            case Screen.AppRunning:
                f.Add("close-app", "Fechar e desinstalar", 206, true, true, true);
                f.Add("back", "Voltar", 104, false, true, false);
                break;
            case Screen.Done:
            case Screen.Error:
                f.Add("close", "Fechar", 104, true, true, false);
                break;
        }
        return b;
    }

    protected override void DrawBody(Graphics g)
    {
        switch (screen)
        {
            case Screen.Survey:
                Title(g, "Desinstalar o " + BuildInfo.ProductName);
                Muted(g, "Por que está desinstalando? Isso nos ajuda a melhorar.", 132);
                for (int i = 0; i < Reasons.Length; i++)
                    DrawCheck(g, ReasonRect(i), Reasons[i][1], reason == i, hover == "r" + i, true);
                break;

            case Screen.AppRunning:
                DrawAppRunning(g);
                break;

            case Screen.Uninstalling:
                CenteredTitle(g, "Desinstalando o " + BuildInfo.ProductName, 164);
                DrawProgress(g, deleting ? "Desinstalando…" : "Preparando…", percent, deleting);
                break;

            case Screen.Done:
                CenteredTitle(g, BuildInfo.ProductName + " desinstalado", 122);
                break;

            case Screen.Error:
                CenteredTitle(g, "Não foi possível desinstalar", 150);
                CenteredText(g, errorMessage, 192, Danger);
                break;
        }
    }

    protected override string HitExtra(PointF p)
    {
        if (screen == Screen.Survey)
            for (int i = 0; i < Reasons.Length; i++)
                if (ReasonRect(i).Contains(p)) return "r" + i;
        return null;
    }

    protected override bool OnExtraDown(string id, PointF p)
    {
        if (id.StartsWith("r"))
        {
            // "r3" yields reason 3.
            reason = int.Parse(id.Substring(1));
            Invalidate();
            return true;
        }
        return false;
    }

    protected override void OnButton(string id)
    {
        switch (id)
        {
            case "uninstall":
                if (IsAppRunning(installDir)) { Go(Screen.AppRunning); return; }
                StartUninstall();
                break;
            case "close-app":
                CloseApp(installDir);
                // If the app survives CloseApp, the form stays on this screen and repaints, so the
                // user can press the button again.
                if (IsAppRunning(installDir))
                {
                    Invalidate();
                    return;
                }
                StartUninstall();
                break;
            case "back": Go(Screen.Survey); break;
            case "cancel":
            case "close": Close(); break;
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        if (!selfDelete) return;
        try
        {
            // remove as fontes extraídas e a própria cópia do
            // desinstalador do temp, quando este processo encerrar
            string tmp = Path.GetTempPath();
            // Waits up to 60 seconds for this process to exit before deleting the temp copies of
            // the uninstaller and the extracted fonts folder, since a running executable's file
            // can't be removed.
            string script =
                "Wait-Process -Id " + Process.GetCurrentProcess().Id + " -Timeout 60 -ErrorAction SilentlyContinue; " +
                "Remove-Item -Force -ErrorAction SilentlyContinue " + PsQuote(Path.Combine(tmp, "SelneTia-Desinstalar-*.exe")) + "; " +
                "Remove-Item -Recurse -Force -ErrorAction SilentlyContinue " + PsQuote(Path.Combine(tmp, "SelneTia-Installer-Fonts"));
            // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces.
            string enc = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            Process.Start(new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " + enc)
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        }
        catch { }
    }

    /// <summary>
    /// Builds a PowerShell single-quoted literal, doubling embedded quotes, so a'b becomes 'a''b'.
    /// </summary>
    static string PsQuote(string s) { return "'" + s.Replace("'", "''") + "'"; }

    /* ------------------------------------------------------------ */
    void StartUninstall()
    {
        if (reason < 0) return;
        // Feedback is sent before the worker starts, on its own thread, so a slow server does not
        // delay the uninstall.
        SendFeedback(Reasons[reason][0]);
        percent = 0;
        deleting = false;
        Go(Screen.Uninstalling);
        new Thread(UninstallWorker) { IsBackground = true }.Start();
    }

    void SetPercent(double p)
    {
        // Runs on the UI thread and ignores values not above the current percent, so the bar never
        // moves backwards.
        BeginInvoke((Action)(() => { if (p > percent) { percent = p; Invalidate(); } }));
    }

    void Finish(Screen next, string message)
    {
        BeginInvoke((Action)(() =>
        {
            errorMessage = message ?? "";
            // The worker caps progress at 99, so only a successful finish shows 100.
            if (next == Screen.Done) percent = 100;
            Go(next);
            Activate();
        }));
    }

    void UninstallWorker()
    {
        try
        {
            string uninst = Path.Combine(installDir ?? "", "Uninstall " + BuildInfo.ProductName + ".exe");
            if (installDir == null || !File.Exists(uninst))
            {
                Finish(Screen.Error, "O " + BuildInfo.ProductName + " não foi encontrado neste computador.");
                return;
            }

            // Progress is measured as bytes removed from this starting size; when the folder is
            // empty, total is 0 and no progress updates are sent.
            long total = DirSize(installDir);          // tamanho antes de apagar
            // /S = silencioso, /currentuser = desinstalação por usuário.
            var psi = new ProcessStartInfo(uninst, "/S /currentuser _?=" + installDir)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath()
            };
            using (var proc = Process.Start(psi))
            {
                while (!proc.WaitForExit(150))
                {
                    if (total > 0)
                    {
                        long remaining = DirSize(installDir);
                        // With 200 MB at start and 150 MB left, p is 0.25 and the bar shows 25.
                        double p = 1.0 - (double)remaining / total;
                        // The label changes to "Desinstalando…" only after more than 1% of the
                        // bytes are gone.
                        if (!deleting && p > 0.01)
                            BeginInvoke((Action)(() => { deleting = true; Invalidate(); }));
                        SetPercent(Math.Min(99, 100 * p));
                    }
                }

                // A non-zero exit code goes straight to Error and skips the folder removal below.
                if (proc.ExitCode != 0)
                {
                    Finish(Screen.Error, "O desinstalador terminou com erro (código " + proc.ExitCode + ").");
                    return;
                }
            }

            // garante a remoção da pasta
            for (int i = 0; i < 10 && Directory.Exists(installDir); i++)
            {
                // Up to ten attempts with a 300 ms pause after each failure, since files can still
                // be locked right after the uninstaller exits; Done is reported afterwards whether
                // or not the folder is gone.
                try { Directory.Delete(installDir, true); } catch { Thread.Sleep(300); }
            }
            Finish(Screen.Done, null);
        }
        catch (Exception ex)
        {
            // Any unexpected exception is shown to the user as the error screen's message.
            Finish(Screen.Error, ex.Message);
        }
    }

    static long DirSize(string dir)
    {
        long s = 0;
        try
        {
            foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                // Files that vanish or can't be read mid-scan are skipped, and a missing folder
                // yields 0.
                try { s += f.Length; } catch { }
            }
        }
        catch { }
        return s;
    }

    // feedback de desinstalação: envio best-effort, em segundo plano, sem esperar resposta
    static void SendFeedback(string reasonId)
    {
        // The environment variable, when set, replaces the built-in endpoint.
        string url = Environment.GetEnvironmentVariable("SELNETIA_FEEDBACK_URL") ?? BuildInfo.FeedbackUrl;
        if (string.IsNullOrEmpty(url)) return;
        new Thread(() =>
        {
            try
            {
                // Adds TLS 1.2 to the enabled protocols without removing the existing ones.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                string json = "{\"motivo\":\"" + reasonId + "\",\"versao\":\"" + BuildInfo.Version + "\",\"arquitetura\":\"" + BuildInfo.Arch + "\"}";
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json";
                // Each phase of the request is limited to five seconds, bounding how long this
                // thread can run.
                req.Timeout = 5000;
                req.ReadWriteTimeout = 5000;
                byte[] data = Encoding.UTF8.GetBytes(json);
                req.ContentLength = data.Length;
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                // The response is only disposed, never read; any failure is swallowed.
                using (req.GetResponse()) { }
            }
            catch { }
        }) { IsBackground = false }.Start();
    }
}
