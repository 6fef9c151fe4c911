/*
 * A Windows Forms installer and launcher that prepares a per-user Python runtime for a local image
 * studio, then starts its server and opens it in the browser. The constructor detects graphics
 * cards and decides from the files on disk whether the runtime is ready. Prepare drives five
 * external steps through Run, which logs each child process's output and turns a non-zero exit
 * code or a cancel into an exception. Launch starts the server script and polls its local status
 * endpoint until it answers. The shared flags working, cancelled and ready, plus the child and
 * server process fields, link these flows to Cancel and to the close handler.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

class Studio : Form {
    private const string PythonVersion = "3.13";
    private const string TorchVersion = "2.13.0";
    private const string TorchvisionVersion = "0.28.0";
    private const string TorchRocm = "+rocm10.0.0";
    private const string TorchCuda = "+cu130";
    private const string TorchIndexAmd = "https://stable.repo.amd.com/rocm/whl-next/";
    private const string TorchIndexNvidia = "https://download.pytorch.org/whl/cu130";
    /// <summary>
    /// Both install arguments use --index-url, so torch and torchvision come only from that
    /// vendor's index, and the local version suffix picks the matching GPU build.
    /// </summary>
    private const string PytorchAmd = "--index-url " + TorchIndexAmd + " \"torch[device-all]==" + TorchVersion + TorchRocm + "\" \"torchvision[device-all]==" + TorchvisionVersion + TorchRocm + "\"";
    private const string PytorchNvidia = "--index-url " + TorchIndexNvidia + " torch==" + TorchVersion + TorchCuda + " torchvision==" + TorchvisionVersion + TorchCuda;

    private readonly string home = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// The data folder can be moved with an environment variable; otherwise it sits under the
    /// per-user local application data directory. Runtime, logs and images all live below it.
    /// </summary>
    private readonly string data = Environment.GetEnvironmentVariable("USEURGPU_DATA_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UseUrGPU");
    private string runtime;
    private string python;
    private string logFile;
    private readonly object logLock = new object();
    private Process child, server;
    private bool working, cancelled, ready, closing;
    private Label title, subtitle, state, explanation;
    private ComboBox gpu;
    private Button install, launch, cancel, logs;
    private ProgressBar progress;

    [STAThread]
    static void Main(string[] args) {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // A preview run needs exactly two arguments, the switch and the output path. The form is
        // shown at zero opacity and pumped once so its controls exist before DrawToBitmap.
        if (args.Length == 2 && args[0] == "--render-preview") {
            using (var preview = new Studio()) {
                preview.ShowInTaskbar = false;
                preview.Opacity = 0.0;
                preview.Show();
                Application.DoEvents();
                using (var image = new Bitmap(preview.Width, preview.Height)) { preview.DrawToBitmap(image, new Rectangle(0, 0, image.Width, image.Height)); image.Save(args[1]); }
            }
            return;
        }
        // When this process created the named mutex, single is true. The using block keeps the
        // mutex alive for the whole Application.Run. A second copy in the same session sees false,
        // shows a message and exits.
        bool single; using (new System.Threading.Mutex(true, @"Local\UseUrGPU-Launcher", out single)) { if (!single) { MessageBox.Show("L’assistant UseUrGPU est déjà ouvert.", "UseUrGPU"); return; } Application.Run(new Studio()); }
    }

    public Studio() {
        // The marker check later in the constructor reads runtime and python, so both must be set
        // before it.
        runtime = Path.Combine(data, "runtime");
        // An environment variable can point to another interpreter. Otherwise the interpreter
        // inside the runtime's virtual environment is used.
        python = Environment.GetEnvironmentVariable("USEURGPU_PYTHON") ?? Path.Combine(runtime, "venv", "Scripts", "python.exe");
        // The logs folder and logFile must exist before the card detection below, because it
        // already calls Log.
        Directory.CreateDirectory(Path.Combine(data, "logs"));
        // Each session writes its own log, named after the local start time to the second.
        logFile = Path.Combine(data, "logs", "session-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
        Text = "UseUrGPU"; ClientSize = new Size(700, 565); MinimumSize = new Size(716, 604); StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(16, 18, 19); ForeColor = Color.FromArgb(242, 243, 239);
        Font = new Font("Segoe UI", 10.0f); AutoScaleMode = AutoScaleMode.Dpi;
        title = new Label { Text = "UseUrGPU", Font = new Font("Segoe UI", 28, FontStyle.Bold), Location = new Point(32, 22), Size = new Size(630, 54) };
        subtitle = new Label { Text = "Moins de limites. Plus de vous.", ForeColor = Color.FromArgb(208, 245, 138), Font = new Font("Segoe UI", 15), Location = new Point(35, 84), Size = new Size(625, 32) };
        explanation = new Label { Text = "Préparez votre studio une seule fois. L’assistant installe les composants\net télécharge le modèle pour créer ensuite sur votre ordinateur.\nConnexion Internet et environ 25 Go libres recommandés.", Location = new Point(35, 132), Size = new Size(625, 78) };
        var gpuLabel = new Label { Text = "Carte graphique à utiliser", Location = new Point(35, 219), Size = new Size(620, 26) };
        gpu = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(35, 250), Size = new Size(625, 30) };
        // nvidia and amd record whether any matching card was detected. They decide which "choose
        // manually" entries are added and which entry is preselected.
        bool nvidia = false, amd = false;
        try {
            // The WMI query lists every video controller. Cards whose name contains neither vendor
            // keyword are only logged, and a query failure is logged rather than stopping the
            // form.
            using (var cards = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController")) foreach (ManagementObject card in cards.Get()) {
                var name = Convert.ToString(card["Name"]); Log("Carte détectée : " + name);
                if (name.ToUpperInvariant().Contains("NVIDIA")) { gpu.Items.Add("NVIDIA — " + name); nvidia = true; }
                else if (name.ToUpperInvariant().Contains("AMD") || name.ToUpperInvariant().Contains("RADEON")) { gpu.Items.Add("AMD — " + name); amd = true; }
            }
        } catch (Exception error) { Log(error.Message); }
        // Each vendor without a detected card gets a manual entry, so the list is never empty and
        // index 0 is always valid.
        if (!nvidia) gpu.Items.Add("NVIDIA — choisir manuellement");
        if (!amd) gpu.Items.Add("AMD — choisir manuellement");
        gpu.SelectedIndex = 0;
        // The first entry of the first vendor is preferred only when such a card was really
        // detected. Example: one card of the other vendor gives [that card, first-vendor manual
        // entry], and index 0 keeps that card selected.
        for (int gpuIndex = 0; gpuIndex < gpu.Items.Count; gpuIndex++) if (gpu.Items[gpuIndex].ToString().StartsWith("NVIDIA") && nvidia) { gpu.SelectedIndex = gpuIndex; break; }
        state = new Label { Text = "Prêt à préparer votre studio.", Location = new Point(35, 299), Size = new Size(625, 45) };
        progress = new ProgressBar { Location = new Point(35, 352), Size = new Size(625, 10), Style = ProgressBarStyle.Continuous };
        install = Button("Préparer le studio", 35, 385, 220, true);
        launch = Button("Ouvrir le studio", 270, 385, 190, true);
        cancel = Button("Annuler", 475, 385, 185, false);
        logs = Button("Voir le journal", 35, 459, 185, false);
        var images = Button("Mes images", 235, 459, 185, false);
        var help = Button("Aide", 435, 459, 225, false);
        var footer = new Label { Text = "Version de test · 3 créations offertes · licence à achat unique en préparation", ForeColor = Color.Silver, Location = new Point(35, 523), Size = new Size(625, 25), Font = new Font("Segoe UI", 9) };
        Controls.AddRange(new Control[] { title, subtitle, explanation, gpuLabel, gpu, state, progress, install, launch, cancel, logs, images, help, footer });
        install.Click += async delegate { await Prepare(); };
        launch.Click += async delegate { await Launch(); };
        cancel.Click += delegate { Cancel(); };
        // The log file is created if no line has been written yet, so the editor always has a file
        // to open.
        logs.Click += delegate { if (!File.Exists(logFile)) File.WriteAllText(logFile, "UseUrGPU\r\n"); Process.Start("notepad.exe", Quote(logFile)); };
        images.Click += delegate { Directory.CreateDirectory(Path.Combine(data, "images")); Process.Start("explorer.exe", Quote(Path.Combine(data, "images"))); };
        help.Click += delegate { Process.Start("https://studio.example/#faq-depannage"); };
        // The runtime counts as ready only when the marker file and the interpreter both exist.
        ready = File.Exists(Path.Combine(runtime, "ready.txt")) && File.Exists(python); RefreshButtons();
        if (ready) state.Text = "Studio installé. Vous pouvez commencer à créer.";
        FormClosing += CloseStudio;
    }

    /// <summary>
    /// Builds the flat, borderless buttons, 46 pixels high. Primary buttons get the light accent
    /// background with dark text; the others get a dark background with white text.
    /// </summary>
    private Button Button(string text, int x, int y, int w, bool primary) {
        var button = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, 46), FlatStyle = FlatStyle.Flat, BackColor = primary ? Color.FromArgb(208, 245, 138) : Color.FromArgb(32, 38, 32), ForeColor = primary ? Color.FromArgb(24, 32, 20) : Color.White };
        button.FlatAppearance.BorderSize = 0; return button;
    }

    /// <summary>
    /// The lock is needed because stdout and stderr handlers of child processes run on thread-pool
    /// threads and can append at the same time.
    /// </summary>
    private void Log(string line) { lock (logLock) File.AppendAllText(logFile, DateTime.Now.ToString("HH:mm:ss") + " " + line + Environment.NewLine); }
    /// <summary>
    /// BeginInvoke posts the label update to the UI thread, so SetState also works from a worker
    /// thread. The line is logged at once either way.
    /// </summary>
    private void SetState(string text) { if (!IsDisposed) BeginInvoke(new Action(() => state.Text = text)); Log(text); }

    /// <summary>
    /// Launch is enabled only when idle and ready, and Cancel only while an operation runs. The
    /// marquee style shows indeterminate progress during work.
    /// </summary>
    private void RefreshButtons() {
        install.Enabled = !working; gpu.Enabled = !working; launch.Enabled = !working && ready; cancel.Enabled = working;
        install.Text = ready ? "Vérifier / réparer" : "Préparer le studio";
        progress.Style = working ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
    }

    /// <summary>
    /// Every child process runs hidden from the app's folder with both output streams redirected.
    /// The environment keeps the tool's Python installs, package cache and model cache inside the
    /// runtime folder and turns off telemetry.
    /// </summary>
    private ProcessStartInfo Info(string exe, string arguments) {
        var info = new ProcessStartInfo(exe, arguments) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = home,
        };
        info.EnvironmentVariables["UV_PYTHON_INSTALL_DIR"] = Path.Combine(runtime, "python");
        info.EnvironmentVariables["UV_CACHE_DIR"] = Path.Combine(runtime, "cache");
        info.EnvironmentVariables["UV_NO_MODIFY_PATH"] = "1";
        info.EnvironmentVariables["PYTHONUTF8"] = "1";
        // Unbuffered Python output sends lines to the log as they are printed rather than at exit.
        info.EnvironmentVariables["PYTHONUNBUFFERED"] = "1";
        info.EnvironmentVariables["USEURGPU_RUNTIME"] = runtime;
        info.EnvironmentVariables["USEURGPU_IMAGES"] = Path.Combine(data, "images");
        info.EnvironmentVariables["HF_HOME"] = Path.Combine(runtime, "huggingface");
        info.EnvironmentVariables["HF_HUB_DISABLE_TELEMETRY"] = "1";
        info.EnvironmentVariables["DO_NOT_TRACK"] = "1";
        return info;
    }

    /// <summary>
    /// Runs one step and completes only on a zero exit code. child is published so Cancel can find
    /// its process ID while it runs.
    /// </summary>
    private async Task Run(string exe, string args) {
        if (cancelled) throw new OperationCanceledException();
        var process = new Process();
        process.StartInfo = Info(exe, args); child = process;
        process.OutputDataReceived += (s, e) => { if (e.Data != null) Log(e.Data); };
        process.ErrorDataReceived += (s, e) => { if (e.Data != null) Log(e.Data); };
        Log("Exécution : " + Path.GetFileName(exe) + " " + args);
        process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
        // Waiting on a thread-pool thread keeps the UI responsive. Output handlers may still be
        // logging while this resumes.
        await Task.Run(() => process.WaitForExit());
        // The cancel check comes before the exit-code check, so a process killed by Cancel is
        // reported as a cancellation rather than as a failed step.
        int code = process.ExitCode; process.Dispose(); child = null; if (cancelled) throw new OperationCanceledException();
        if (code != 0) throw new Exception("Une étape n’a pas abouti (code " + code + "). Consultez le journal, vérifiez Internet et le pilote graphique, puis réessayez.");
    }

    /// <summary>
    /// Re-entry is blocked by working. A repair is refused while the launched server is still
    /// running, and the engine written in the marker's first line cannot be switched.
    /// </summary>
    private async Task Prepare() {
        if (working) return;
        if (server != null && !server.HasExited) { MessageBox.Show("Fermez le studio en quittant l’application avant une réparation.", "Studio en cours"); return; }
        var engine = gpu.SelectedItem.ToString().StartsWith("NVIDIA") ? "NVIDIA" : "AMD";
        var readyPath = Path.Combine(runtime, "ready.txt");
        if (File.Exists(readyPath) && !File.ReadAllText(readyPath).StartsWith(engine)) { MessageBox.Show("Cette installation utilise déjà un autre moteur. Gardez le choix initial pour cette version de test.", "Choix du moteur"); return; }
        working = true; cancelled = false; ready = false; RefreshButtons();
        try {
            Directory.CreateDirectory(runtime);
            var info = new DriveInfo(Path.GetPathRoot(runtime));
            // 25 GiB is 26,843,545,600 bytes, checked on the drive that holds the runtime.
            if (info.AvailableFreeSpace < 25L * 1024 * 1024 * 1024) throw new Exception("Libérez environ 25 Go sur le disque avant de préparer le studio.");
            // A repair drops the old marker first, so a run stopped midway leaves the runtime unready.
            File.Delete(readyPath);
            var uv = Path.Combine(home, "tools", "uv.exe");
            SetState("1 / 5 — Préparation de Python…");
            await Run(uv, "python install " + PythonVersion + " --no-bin");
            // The virtual environment is created only when the interpreter is missing, so a repair
            // reuses the existing one.
            if (!File.Exists(python)) await Run(uv, "venv --managed-python --python " + PythonVersion + " " + Quote(Path.Combine(runtime, "venv")));
            SetState("2 / 5 — Installation du moteur " + engine + "… Cela peut prendre plusieurs minutes.");
            var pytorch = engine == "AMD" ? PytorchAmd : PytorchNvidia;
            await Run(uv, "pip install --python " + Quote(python) + " " + pytorch);
            var constraints = Path.Combine(runtime, "engine-constraints.txt");
            var suffix = engine == "AMD" ? TorchRocm : TorchCuda;
            // The constraints file pins torch and torchvision to the build installed in step 2.
            // This keeps the requirements install from replacing them with another build.
            File.WriteAllText(constraints, "torch==" + TorchVersion + suffix + "\ntorchvision==" + TorchvisionVersion + suffix + "\n");
            var indexes = engine == "AMD" ? ("--extra-index-url " + TorchIndexAmd) : ("--extra-index-url " + TorchIndexNvidia);
            SetState("3 / 5 — Installation des composants du studio…");
            // The vendor index is added as an extra index, and unsafe-best-match lets the resolver
            // choose versions across all indexes instead of stopping at the first one that has a
            // package.
            await Run(uv, "pip install --python " + Quote(python) + " -r " + Quote(Path.Combine(home, "module", "requirements.txt")) + " -c " + Quote(constraints) + " " + indexes + " --index-strategy unsafe-best-match");
            SetState("4 / 5 — Vérification du calcul sur votre carte graphique…");
            await Run(python, Quote(Path.Combine(home, "prepare.py")) + " --probe");
            SetState("5 / 5 — Téléchargement et vérification du modèle (plusieurs Go)…");
            await Run(python, Quote(Path.Combine(home, "prepare.py")));
            // The marker is written only after every step succeeds: the engine name on line one,
            // then a round-trip UTC timestamp.
            File.WriteAllText(readyPath, engine + "\n" + DateTime.UtcNow.ToString("o")); ready = true; state.Text = "Tout est prêt ! Cliquez sur « Ouvrir le studio ».";
        } catch (OperationCanceledException) { state.Text = "Préparation annulée. Vous pourrez reprendre en cliquant sur Préparer."; }
        catch (Exception error) { Log(error.ToString()); state.Text = error.Message; }
        finally { working = false; RefreshButtons(); }
    }

    /// <summary>
    /// Returns the status body from the local server, or null on any failure, including refused
    /// connections, a timeout after 1.5 seconds and error responses.
    /// </summary>
    private async Task<string> Status() {
        return await Task.Run(delegate {
            try {
                var request = WebRequest.Create("http://127.0.0.1:8765/api/status");
                // Clearing the proxy keeps the loopback request from going through a system proxy.
                request.Timeout = 1500; request.Proxy = null;
                using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
            } catch { return null; }
        });
    }

    private async Task Launch() {
        if (working) return; working = true; cancelled = false; RefreshButtons();
        try {
            var existing = await Status();
            // A server that already answers must include both the "gpu" and "trial" keys to be
            // accepted as this studio. Otherwise the port is treated as taken by another program.
            // working is reset here before the early return; finally then refreshes the buttons.
            if (existing != null) { if (!existing.Contains("\"gpu\"") || !existing.Contains("\"trial\"")) throw new Exception("Le port du studio est utilisé par un autre programme."); state.Text = "Un studio UseUrGPU est déjà ouvert sur cet ordinateur."; Process.Start("http://127.0.0.1:8765/"); working = false; return; }
            state.Text = "Démarrage du moteur local…";
            server = new Process(); server.StartInfo = Info(python, Quote(Path.Combine(home, "module", "server.py")));
            server.OutputDataReceived += (s, e) => { if (e.Data != null) Log(e.Data); };
            server.ErrorDataReceived += (s, e) => { if (e.Data != null) Log(e.Data); };
            server.Start(); server.BeginOutputReadLine(); server.BeginErrorReadLine();
            // Polls up to 90 times, about one second apart plus up to 1.5 seconds per request, so
            // the wait lasts about 90 to 225 seconds. The loop stops early if the process exits or
            // the user cancels.
            for (int attempt = 0; attempt < 90; attempt++) {
                if (cancelled) throw new OperationCanceledException();
                if (server.HasExited) throw new Exception("Le moteur n’a pas démarré. Consultez le journal pour connaître la cause.");
                var current = await Status();
                if (current != null && current.Contains("\"gpu\"")) { state.Text = "Studio ouvert. Gardez cette application ouverte pendant vos créations."; Process.Start("http://127.0.0.1:8765/"); return; }
                await Task.Delay(1000);
            }
            throw new Exception("Le démarrage prend trop de temps. Consultez le journal, puis réessayez.");
        } catch (Exception error) { Log(error.ToString()); if (server != null && !server.HasExited) server.Kill(); state.Text = cancelled ? "Démarrage annulé." : error.Message; }
        finally { working = false; RefreshButtons(); }
    }

    /// <summary>
    /// Cancel sets the flag that Run and the Launch loop check. taskkill /T /F ends the current
    /// child together with any processes it started.
    /// </summary>
    private void Cancel() { cancelled = true; state.Text = "Annulation en cours…"; if (child != null) { try { using (Process.Start(new ProcessStartInfo("taskkill.exe", "/PID " + child.Id + " /T /F") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden })) { } } catch (Exception error) { Log(error.Message); } } }

    /// <summary>
    /// When work or the server is running, closing must be confirmed. Confirming cancels the
    /// current step and kills the server; declining sets e.Cancel to keep the form open.
    /// </summary>
    private void CloseStudio(object sender, FormClosingEventArgs e) {
        if (closing) return;
        if (working || (server != null && !server.HasExited)) {
            if (MessageBox.Show("Quitter arrêtera le module et toute opération en cours. Voulez-vous quitter ?", "Quitter UseUrGPU", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { e.Cancel = true; return; }
            Cancel(); if (server != null && !server.HasExited) server.Kill();
        }
        closing = true;
    }
    /// <summary>
    /// Wraps a value in double quotes and escapes embedded quotes with a backslash, for example
    /// C:\My Data becomes "C:\My Data".
    /// </summary>
    public static string Quote(string value) { return "\"" + value.Replace("\"", "\\\"") + "\""; }
}
