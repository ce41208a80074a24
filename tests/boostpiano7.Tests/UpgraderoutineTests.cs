/*
 * Integration tests that drive Form1 and its Upgraderoutine against a local Python HTTP server,
 * checking what gets downloaded, started, logged and shown. The StandIn fixture is built once for
 * the class: it starts server.py, compiles a small program for the server to hand out, and starts
 * one UI thread. Each test constructor empties Root and Work and makes Work the current directory,
 * so relative files such as errorlog.txt, started.txt and the downloaded programs land there.
 * Tests lay out server files with ServerFile, show the form with Open, run calls on the form
 * thread with On, and poll for results with Until.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.CSharp;
using Xunit;

namespace boostpiano7.Tests
{
    /// <summary>
    /// stubs/server.py 를 빈 루트로 한 번 띄우고 http_proxy 를 그쪽으로 돌린다.
    /// 다운로드해서 실행할 작은 프로그램(started.txt 에 인자를 쓰고 끝남)도 한 번 만든다.
    /// Mono 의 WindowsFormsSynchronizationContext 는 처음 만든 UI 스레드로만 보내므로 UI 스레드도 하나다.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Root is the folder the server serves, Work is the program's working folder, and Program
        /// is where the compiled test program is written.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "boostpiano7-root");
        public readonly string Work = Path.Combine(Path.GetTempPath(), "boostpiano7-work");
        public readonly string Program = Path.Combine(Path.GetTempPath(), "boostpiano7-started.exe");
        /// <summary>
        /// Ui is created on the UI thread, and its Invoke is used to create forms on that same
        /// thread.
        /// </summary>
        public Control Ui;
        private readonly Process server;

        public StandIn()
        {
            // Korean culture for new threads makes DateTime.Now.ToString() in errorlog start with
            // a yyyy-MM-dd date, which Errorlog_keeps_message_with_time relies on.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("ko-KR");
            // Binding to port 0 lets the OS pick a free port, which is released again so the
            // server can take it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.py");
            server = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" \"{Root}\" {port}") { UseShellExecute = false });
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);
            // Connects until the server answers: tries 0 to 99 sleep 100 ms on failure, and when
            // try 100 fails the filter is false, so the SocketException escapes and the fixture
            // fails after about 10 seconds.
            for (int i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) when (i < 100) { Thread.Sleep(100); }
            }
            // The compiled program writes its arguments, joined by spaces, to started.txt in its
            // current folder, so with no arguments the file holds an empty string.
            var options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Program };
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(options,
                "class P { static void Main(string[] a) { System.IO.File.WriteAllText(\"started.txt\", string.Join(\" \", a)); } }");
            Assert.False(result.Errors.HasErrors);
            // Background STA thread whose Application.Run() has no form and keeps pumping
            // messages, and ready waits until the control's handle exists so Invoke on it works.
            var ready = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                Ui = new Control();
                Ui.CreateControl();
                ready.Set();
                Application.Run();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            ready.Wait();
        }

        public void Dispose()
        {
            server.Kill();
        }
    }

    /// <summary>
    /// 각 테스트는 빈 루트와 빈 작업 폴더(ad/ 포함)에서 Form1 을 UI 스레드에 띄우고,
    /// 폼의 Upgraderoutine 을 폼 스레드에서 부른다.
    /// </summary>
    public class UpgraderoutineTests : IClassFixture<StandIn>, IDisposable
    {
        /// <summary>
        /// Passed as the first argument to every Upgraderoutine method the tests call directly.
        /// </summary>
        private const string Server = "jaltafen";
        private readonly StandIn standIn;
        private Form1 form;

        public UpgraderoutineTests(StandIn standIn)
        {
            this.standIn = standIn;
            // Both folders are recreated empty for each test, and ad/ is made beforehand because
            // downloaded samples are expected under it.
            foreach (string folder in new[] { standIn.Root, standIn.Work })
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                Directory.CreateDirectory(folder);
            }
            Directory.CreateDirectory(Path.Combine(standIn.Work, "ad"));
            Environment.CurrentDirectory = standIn.Work;
        }

        /// <summary>
        /// Closing goes through BeginInvoke, without waiting, and is skipped once the form has
        /// already closed itself, as it does after a self-update.
        /// </summary>
        public void Dispose()
        {
            if (form != null && !form.IsDisposed) form.BeginInvoke(new Action(form.Close));
        }

        /// <summary>
        /// Puts a file under Root at the relative path: with no content it copies the compiled
        /// program, so a downloaded copy writes started.txt when run; the full path is returned so
        /// callers can set its timestamp.
        /// </summary>
        private string ServerFile(string path, byte[] content = null)
        {
            string file = Path.Combine(standIn.Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            if (content == null) File.Copy(standIn.Program, file);
            else File.WriteAllBytes(file, content);
            return file;
        }

        /// <summary>
        /// A 60 by 20 PNG; the width 60 is what the ad test checks after loading.
        /// </summary>
        private static byte[] Picture()
        {
            using (var bitmap = new Bitmap(60, 20))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Creating the form on the UI thread runs Form1_Load when the form is shown, and the test
        /// fails if Shown does not arrive within 20 seconds.
        /// </summary>
        private void Open()
        {
            var shown = new ManualResetEventSlim();
            standIn.Ui.Invoke(new Action(() =>
            {
                form = new Form1();
                form.Shown += (s, e) => shown.Set();
                form.Show();
            }));
            Assert.True(shown.Wait(20000));
        }

        private T On<T>(Func<T> call) => (T)form.Invoke(call);

        private void On(Action call) => form.Invoke(call);

        /// <summary>
        /// Checks every 100 ms and fails after 200 unsuccessful checks, about 20 seconds.
        /// </summary>
        private static void Until(Func<bool> condition)
        {
            for (int i = 0; !condition(); i++)
            {
                Assert.True(i < 200, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Reads with FileShare.ReadWrite so another writer is not blocked, and returns an empty
        /// string before anything has been logged.
        /// </summary>
        private static string Log()
        {
            if (!File.Exists("errorlog.txt")) return "";
            using (var reader = new StreamReader(new FileStream("errorlog.txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Null means no downloaded program has run yet.
        /// </summary>
        private static string Started() => File.Exists("started.txt") ? File.ReadAllText("started.txt") : null;

        /// <summary>
        /// MessageBox 가 뜨면 answer 로 닫는다
        /// </summary>
        private void Answer(DialogResult answer)
        {
            // Any open form other than the test form is taken as the message box, and setting its
            // DialogResult closes it; this runs on the form thread and repeats until a box
            // appears.
            Until(() => On(() =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != form);
                if (box != null) box.DialogResult = answer;
                return box != null;
            }));
        }

        [Fact]
        public void Start_checks_for_update_then_shows_ad()
        {
            ServerFile("image/AD/image/banner_www-jaltafen-com_1.png", Picture());
            Open();

            // The ad image must be stretched and be the 60-pixel picture, and the version check
            // error must be logged before the ad link, matching the order in Form1_Load.
            Until(() => On(() => form.adpictureBox2.Image != null));
            Assert.Equal(PictureBoxSizeMode.StretchImage, On(() => form.adpictureBox2.SizeMode));
            Assert.Equal(60, On(() => form.adpictureBox2.Image.Width));
            Assert.Equal("www.jaltafen.com1.png", form.upgraderoutine.adlink);
            string log = Log();
            int check = log.IndexOf("server version check error");
            Assert.True(check >= 0 && check < log.IndexOf("adlink : www.jaltafen.com1.png"));
        }

        [Fact]
        public void Start_with_newer_server_file_updates_itself_and_closes()
        {
            // The local program is the test assembly while the server copy is the freshly compiled
            // program; after the update the server copy replaces it, was started with no
            // arguments, and the old bytes are kept as boostpiano7_b.exe.
            byte[] current = File.ReadAllBytes(typeof(Form1).Assembly.Location);
            File.WriteAllBytes("boostpiano7.exe", current);
            ServerFile("data/boostpiano7/boostpiano7.exe");
            Open();

            Until(() => form.IsDisposed);
            Assert.Equal("", Started());
            Assert.Equal(File.ReadAllBytes(standIn.Program), File.ReadAllBytes("boostpiano7.exe"));
            Assert.Equal(current, File.ReadAllBytes("boostpiano7_b.exe"));
            Assert.EndsWith("kbyte", form.progressBarlabel.Text);
            Assert.Contains("서버파일이 최신입니다.", Log());
        }

        [Fact]
        public void Failed_update_download_puts_the_program_back()
        {
            // The server has no boostpiano7.exe, so the download fails; after the box is dismissed
            // and a 2.5-second wait, the local file must hold its old content, no backup must
            // remain, and the form must stay open.
            File.WriteAllText("boostpiano7.exe", "current");
            Open();

            On(() => form.upgraderoutine.fileupdate(Server, "boostpiano7", ""));
            Answer(DialogResult.OK);
            Thread.Sleep(2500);
            Assert.Equal("current", File.ReadAllText("boostpiano7.exe"));
            Assert.False(File.Exists("boostpiano7_b.exe"));
            Assert.False(form.IsDisposed);
        }

        [Fact]
        public void Nothing_newer_on_server_downloads_nothing()
        {
            // The server program is dated 2000-01-01 and a local grand.wav exists; once the server
            // date is logged and 1.5 seconds pass, nothing may have been written locally.
            File.SetLastWriteTime(ServerFile("data/boostpiano7/boostpiano7.exe"), new DateTime(2000, 1, 1));
            ServerFile("data/instruments/soundsample/grand.wav", new byte[] { 1 });
            File.WriteAllText("grand.wav", "local");
            Open();

            On(() => form.upgraderoutine.downloadsoundset(Server, "piano/grand.wav", "20000101"));
            Until(() => Log().Contains("serverDate : 20000101000000"));
            Thread.Sleep(1500);
            Assert.False(File.Exists("boostpiano7.exe"));
            Assert.False(File.Exists("ad/grand.wav"));
            Assert.DoesNotContain("서버파일이 최신입니다.", Log());
        }

        [Fact]
        public void Soundset_is_downloaded_from_its_location_and_started_with_it()
        {
            // Unlike the self-update, running a soundset program passes the location as its
            // argument and leaves the form open.
            ServerFile("data/boostpiano7/piano/soundset.exe");
            Open();

            On(() => form.upgraderoutine.Versioncheck(Server, "soundset", "piano"));
            Until(() => Started() == "piano");
            Assert.Equal(File.ReadAllBytes(standIn.Program), File.ReadAllBytes("soundset.exe"));
            Thread.Sleep(2500);
            Assert.False(form.IsDisposed);
        }

        [Fact]
        public void Soundsetlist_returns_the_servers_list()
        {
            // Expected format traced from this file: the name, a comma, the server date as
            // yyyyMMdd, then an ampersand.
            File.SetLastWriteTime(ServerFile("data/instruments/soundsample/grand.wav", new byte[] { 1 }), new DateTime(2026, 12, 1));
            Open();

            Assert.Equal("grand.wav,20261201&", On(() => form.upgraderoutine.soundsetlist(Server)));
        }

        [Fact]
        public void Downloadsoundset_puts_a_newer_sample_under_ad()
        {
            ServerFile("data/instruments/soundsample/grand.wav", new byte[] { 1, 2, 3 });
            Open();

            On(() => form.upgraderoutine.downloadsoundset(Server, "piano/grand.wav", "20000101"));
            Until(() => File.Exists("ad/grand.wav") && new FileInfo("ad/grand.wav").Length == 3);
        }

        [Fact]
        public void Fileupdate_downloads_and_starts_with_location()
        {
            ServerFile("apps/tool.exe");
            Open();

            On(() => form.upgraderoutine.Fileupdate(Server, "tool", "piano", "apps"));
            Until(() => Started() == "piano");
            Assert.Equal(File.ReadAllBytes(standIn.Program), File.ReadAllBytes("tool.exe"));
        }

        [Fact]
        public void Versioncheck_old_answered_yes_downloads_from_server_folder()
        {
            ServerFile("old/tool.exe");
            Open();

            // BeginInvoke is used because the method shows a modal box that holds the form thread
            // until Answer closes it with Yes.
            form.BeginInvoke(new Action(() => form.upgraderoutine.Versioncheck_old(Server, "tool", "piano", "old")));
            Answer(DialogResult.Yes);
            Until(() => Started() == "piano");
            Assert.Equal(File.ReadAllBytes(standIn.Program), File.ReadAllBytes("tool.exe"));
            // tool.exe is absent locally, and the logged current time is expected to start with
            // 16010101.
            Assert.Contains("currentTime : 16010101", Log());
        }

        [Fact]
        public void Abortdownload_cancels_the_running_download()
        {
            // A 20 MB sample keeps the download running when the abort comes, and the completion
            // handler is attached inside the same Invoke, while the form thread is busy, so the
            // event cannot be handled before the subscription.
            ServerFile("data/instruments/soundsample/big.wav", new byte[20000000]);
            Open();
            bool? cancelled = null;

            On(() =>
            {
                form.upgraderoutine.downloadsoundset(Server, "big.wav", "20000101");
                form.upgraderoutine.downloadweb.DownloadFileCompleted += (s, e) => cancelled = e.Cancelled;
                form.upgraderoutine.abortdownload();
            });
            Answer(DialogResult.OK);
            Until(() => cancelled != null);
            Assert.True(cancelled);
            // A cancelled download may leave no file or a partial one, but never the whole
            // 20,000,000 bytes.
            Assert.True(!File.Exists("ad/big.wav") || new FileInfo("ad/big.wav").Length < 20000000);
        }

        [Fact]
        public void Errorlog_keeps_message_with_time()
        {
            Open();

            On(() => form.errorlog("기록 시험"));
            // Each log line starts with the current date in yyyy-MM-dd form and ends with " : "
            // followed by the message.
            Assert.Contains(File.ReadAllLines("errorlog.txt"), line => line.StartsWith(DateTime.Now.ToString("yyyy-MM-dd")) && line.EndsWith(" : 기록 시험"));
        }

        [Fact]
        public void Missing_server_file_or_unusable_ad_list_is_logged()
        {
            // The server's only ad image is not named like a banner, so an ad error is logged and
            // no image is shown; with no old/tool.exe on the server, the old check logs a
            // WebException and downloads nothing.
            ServerFile("image/AD/image/plain.png", Picture());
            Open();

            Until(() => Log().Contains("add check error"));
            form.BeginInvoke(new Action(() => form.upgraderoutine.Versioncheck_old(Server, "tool", "piano", "old")));
            Until(() => Log().Contains("server version check error : System.Net.WebException"));
            Assert.Null(On(() => form.adpictureBox2.Image));
            Assert.False(File.Exists("tool.exe"));
            Assert.False(form.IsDisposed);
        }
    }
}
