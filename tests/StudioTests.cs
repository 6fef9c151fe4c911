using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Drives Studio as a user does, through its controls, with a data folder per test. The tests of
// one class run one at a time, so they can share port 8765.
public class StudioTests {
    static readonly string home = AppDomain.CurrentDomain.BaseDirectory;
    readonly string data = Path.Combine(Path.GetTempPath(), "useurgpu-" + Guid.NewGuid().ToString("N"));
    string runtime => Path.Combine(data, "runtime");
    string ready => Path.Combine(runtime, "ready.txt");
    string model => Path.Combine(runtime, "huggingface", "model", "model.bin");
    string asked;

    static StudioTests() {
        // The stand-ins for notepad.exe, explorer.exe and taskkill.exe.
        var bin = Path.GetFullPath(Path.Combine(home, "..", "..", "..", "..", "stubs", "bin"));
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public StudioTests() {
        Environment.SetEnvironmentVariable("USEURGPU_DATA_DIR", data);
        Environment.SetEnvironmentVariable("USEURGPU_PYTHON", null);
    }

    static Studio Open() { var studio = new Studio(); studio.Show(); return studio; }
    static Control Find(Form form, string text) { return form.Controls.Cast<Control>().Single(control => control.Text == text); }
    static void Click(Form form, string text) { ((Button)Find(form, text)).PerformClick(); }
    static string State(Form form) { return form.Controls[5].Text; }

    static void Until(Func<bool> done, int seconds = 60) {
        for (var end = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < end; Thread.Sleep(10)) Application.DoEvents();
        Assert.True(done());
    }

    string Log() {
        return string.Concat(Directory.GetFiles(Path.Combine(data, "logs")).OrderBy(name => name).Select(name => {
            using (var reader = new StreamReader(new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return reader.ReadToEnd();
        }));
    }

    // Answers the next message box with the given button and keeps its caption in asked.
    void Answer(string button) {
        asked = null; var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += delegate {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => !(form is Studio));
            if (box == null) return;
            timer.Dispose(); asked = box.Text; ((Button)Find(box, button)).PerformClick();
        };
        timer.Start();
    }

    // Clicks the button and waits until the work that it started has ended.
    static void Run(Form form, string button) {
        Click(form, button);
        Until(() => !Find(form, "Annuler").Enabled);
    }

    // A studio whose preparation has reached the model's download, which takes about three seconds.
    static Studio AtStepFive() {
        var studio = Open();
        Click(studio, "Préparer le studio");
        Until(() => State(studio).StartsWith("5 / 5"));
        return studio;
    }

    void MarkReady() { File.WriteAllText(ready, "NVIDIA\n" + DateTime.UtcNow.ToString("o")); }

    Studio Prepare(string engine = "NVIDIA") {
        var studio = Open();
        var gpu = studio.Controls.OfType<ComboBox>().Single();
        gpu.SelectedItem = gpu.Items.Cast<string>().First(item => item.StartsWith(engine));
        Run(studio, "Préparer le studio");
        return studio;
    }

    // A ready studio whose interpreter is the machine's python3, so that the engine starts at once.
    Studio Installed() {
        Directory.CreateDirectory(runtime); MarkReady();
        var python = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator).Select(folder => Path.Combine(folder, "python3")).First(File.Exists);
        Environment.SetEnvironmentVariable("USEURGPU_PYTHON", python);
        return Open();
    }

    static bool EngineListening() {
        try { using (new TcpClient("127.0.0.1", 8765)) return true; } catch (SocketException) { return false; }
    }

    // Holds port 8765 for another program: each connection gets the reply, if any, then is closed.
    static TcpListener Occupy(string reply) {
        var listener = new TcpListener(IPAddress.Loopback, 8765); listener.Start();
        new Thread(() => {
            try {
                while (true) using (var client = listener.AcceptTcpClient()) {
                    if (reply == null) continue;
                    var stream = client.GetStream(); stream.Read(new byte[4096], 0, 4096);
                    var bytes = Encoding.ASCII.GetBytes(reply); stream.Write(bytes, 0, bytes.Length);
                }
            } catch (Exception) { } // The listener was stopped.
        }) { IsBackground = true }.Start();
        return listener;
    }

    [Fact]
    public void OpensTheAssistant() {
        var studio = Open();
        Assert.Equal("UseUrGPU", studio.Text);
        var gpu = studio.Controls.OfType<ComboBox>().Single();
        Assert.Equal(new[] { "NVIDIA — choisir manuellement", "AMD — choisir manuellement" }, gpu.Items.Cast<string>());
        Assert.Equal(0, gpu.SelectedIndex);
        Assert.Equal("Prêt à préparer votre studio.", State(studio));
        Assert.False(Find(studio, "Ouvrir le studio").Enabled);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(data, "logs"), "session-*.log"));
        studio.Close();
        // ready.txt alone is not enough: the interpreter must be there too.
        Directory.CreateDirectory(Path.Combine(runtime, "venv", "Scripts")); MarkReady();
        studio = Open();
        Assert.Equal("Prêt à préparer votre studio.", State(studio));
        studio.Close();
        File.WriteAllText(Path.Combine(runtime, "venv", "Scripts", "python.exe"), "");
        studio = Open();
        Assert.Equal("Studio installé. Vous pouvez commencer à créer.", State(studio));
        Assert.True(Find(studio, "Vérifier / réparer").Enabled);
        Assert.True(Find(studio, "Ouvrir le studio").Enabled);
        studio.Close();
    }

    [Fact]
    public void RendersAPreview() {
        var file = Path.Combine(data, "preview.png"); Directory.CreateDirectory(data);
        using (var process = Process.Start(new ProcessStartInfo("mono", Studio.Quote(Path.Combine(home, "Studio.exe")) + " --render-preview " + Studio.Quote(file)) { UseShellExecute = false })) {
            Assert.True(process.WaitForExit(60000));
            Assert.Equal(0, process.ExitCode);
        }
        var studio = Open();
        using (var image = new Bitmap(file)) Assert.Equal(studio.Size, image.Size);
        studio.Close();
    }

    [Fact]
    public void PreparesTheStudio() {
        var studio = Prepare();
        Assert.Equal("Tout est prêt ! Cliquez sur « Ouvrir le studio ».", State(studio));
        var marker = File.ReadAllText(ready).Split('\n');
        Assert.Equal("NVIDIA", marker[0]);
        Assert.Equal(DateTimeKind.Utc, DateTime.Parse(marker[1], null, System.Globalization.DateTimeStyles.RoundtripKind).Kind);
        Assert.Equal("torch==2.13.0+cu130\ntorchvision==0.28.0+cu130\n", File.ReadAllText(Path.Combine(runtime, "engine-constraints.txt")));
        Assert.True(File.Exists(Path.Combine(runtime, "venv", "Scripts", "python.exe")));
        var log = Log(); var steps = Enumerable.Range(1, 5).Select(step => log.IndexOf(step + " / 5 — ")).ToList();
        Assert.DoesNotContain(-1, steps); Assert.Equal(steps.OrderBy(index => index), steps);
        Assert.True(Find(studio, "Ouvrir le studio").Enabled);
        studio.Close();
    }

    [Fact]
    public void RepairKeepsTheEngineAndTheVenv() {
        var studio = Prepare("AMD");
        Assert.Equal("torch==2.13.0+rocm10.0.0\ntorchvision==0.28.0+rocm10.0.0\n", File.ReadAllText(Path.Combine(runtime, "engine-constraints.txt")));
        var before = Log().Length;
        Run(studio, "Vérifier / réparer");
        Assert.Equal("Tout est prêt ! Cliquez sur « Ouvrir le studio ».", State(studio));
        var repair = Log().Substring(before);
        Assert.Contains("uv.exe python install", repair); Assert.DoesNotContain("uv.exe venv", repair);
        // The other engine is refused: a message box, and no step runs.
        var gpu = studio.Controls.OfType<ComboBox>().Single(); gpu.SelectedIndex = 0;
        Answer("OK"); Click(studio, "Vérifier / réparer");
        Assert.Equal("Choix du moteur", asked);
        Assert.StartsWith("AMD\n", File.ReadAllText(ready));
        // A repair stopped midway leaves the studio to prepare again.
        gpu.SelectedIndex = 1; File.Delete(model);
        Click(studio, "Vérifier / réparer"); Until(() => State(studio).StartsWith("5 / 5"));
        Run(studio, "Annuler"); studio.Close();
        studio = Open();
        Assert.Equal("Prêt à préparer votre studio.", State(studio));
        studio.Close();
    }

    [Fact]
    public void AFailedStepWritesNoReadyFile() {
        Environment.SetEnvironmentVariable("USEURGPU_PYTHON", Path.Combine(data, "missing", "python.exe"));
        var studio = Prepare();
        Assert.StartsWith("Une étape n’a pas abouti (code 1).", State(studio));
        Assert.False(File.Exists(ready));
        studio.Close();
    }

    [Fact]
    public void CancelsThePreparation() {
        var studio = AtStepFive();
        Click(studio, "Annuler");
        Until(() => State(studio) == "Préparation annulée. Vous pourrez reprendre en cliquant sur Préparer.");
        Assert.False(File.Exists(ready));
        // The download was ended before it finished the model.
        Assert.False(File.Exists(model));
        studio.Close();
    }

    [Fact]
    public void OpensTheStudio() {
        var studio = Prepare();
        Run(studio, "Ouvrir le studio");
        var log = Log();
        Assert.Contains("Engine stand-in listening", log); Assert.Contains("\"GET /api/status HTTP/1.1\" 200", log);
        // Under Mono opening the browser throws, and Launch then ends the engine (see the README).
        Until(() => !EngineListening());
        studio.Close();
    }

    // Opens the studio while another program holds port 8765, and tells the state it ends in.
    string LaunchBeside(string reply) {
        var listener = Occupy(reply);
        try {
            var studio = Installed();
            Run(studio, "Ouvrir le studio");
            var state = State(studio); studio.Close(); return state;
        } finally { listener.Stop(); }
    }

    [Fact]
    public void OpeningChecksWhatHoldsThePort() {
        const string answer = "HTTP/1.1 200 OK\r\nContent-Length: {0}\r\nConnection: close\r\n\r\n{1}";
        const string refused = "Le port du studio est utilisé par un autre programme.", failed = "Le moteur n’a pas démarré. Consultez le journal pour connaître la cause.";
        Assert.Equal(refused, LaunchBeside(string.Format(answer, 2, "{}")));
        Assert.DoesNotContain("Engine stand-in listening", Log());
        // An engine that answers as the studio is reused: no second one starts, so none fails to.
        Assert.DoesNotContain(LaunchBeside(string.Format(answer, 26, "{\"gpu\": \"AMD\", \"trial\": 3}")), new[] { refused, failed });
        // A program that takes the port without answering leaves the engine unable to start.
        Assert.Equal(failed, LaunchBeside(null));
    }

    [Fact]
    public void ShowsTheLog() {
        var studio = Open();
        Click(studio, "Voir le journal");
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(data, "logs"), "session-*.log"));
        studio.Close();
    }

    [Fact]
    public void ShowsMyImages() {
        var studio = Open();
        Click(studio, "Mes images");
        Assert.True(Directory.Exists(Path.Combine(data, "images")));
        studio.Close();
    }

    [Fact]
    public void QuitAsksWhileSomethingRuns() {
        var studio = Open();
        studio.Close();
        Assert.True(studio.IsDisposed);
        // No keeps the step running; Yes cancels it.
        studio = AtStepFive();
        Answer("No"); studio.Close();
        Assert.Equal("Quitter UseUrGPU", asked); Assert.False(studio.IsDisposed);
        Answer("Yes"); studio.Close();
        Assert.Equal("Quitter UseUrGPU", asked); Assert.True(studio.IsDisposed);
        // Left running, the download would have finished by now.
        Thread.Sleep(3500);
        Assert.False(File.Exists(model));
        // Yes also ends the engine.
        studio = Installed();
        Click(studio, "Ouvrir le studio");
        Until(() => Log().Contains("Engine stand-in listening"));
        Answer("Yes"); studio.Close();
        Assert.Equal("Quitter UseUrGPU", asked); Assert.True(studio.IsDisposed);
        Until(() => !EngineListening());
    }
}
