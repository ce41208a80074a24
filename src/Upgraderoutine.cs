/*
 * Checks a web server for newer versions of this program and of downloadable sound sets, downloads
 * them with WebClient or HttpClient, and fetches a randomly chosen ad image for a picture box on
 * the main form. Before a download starts, the existing exe is moved to a "_b.exe" backup. The
 * target path and launch argument go into fields that the completion handlers later read to
 * restore the backup on error or to start the new file. A shared progress handler draws a centered
 * progress bar and kilobyte label on the form. The isdown flag is true while progress events
 * arrive and false once a completion handler runs. Separate helpers check for a Windows Firewall
 * rule named after the exe and, when elevated, recreate inbound and outbound rules through netsh,
 * or offer to restart the program with administrator rights.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace boostpiano7.codes
{
    /// <summary>
    /// All UI work goes through the Form1 instance given to the constructor, so its progress bar,
    /// labels and ad picture box must exist before downloads or ad checks run.
    /// </summary>
    internal class Upgraderoutine
    {
        private Form1 forminstance;
        /// <summary>
        /// Guard that makes the progress handler skip an event while an earlier one is still
        /// updating the form; it is set back to true after each update, including after a failure.
        /// </summary>
        private bool progressdrawbool = true;
        /// <summary>
        /// Set true by each progress event and false by the completion handlers, so callers can
        /// tell whether a download is running.
        /// </summary>
        public bool isdown = false;
        /// <summary>
        /// Relative exe name of the last download started by Fileupdate or fileupdate; the
        /// completion handlers delete, restore or launch this path.
        /// </summary>
        private string prfilepath = "null";
        /// <summary>
        /// Command-line argument for launching the downloaded exe; an empty value marks a
        /// self-update, which WebClient_DownloadFileCompleted handles by closing the form.
        /// </summary>
        private string prlocation = "null";
        /// <summary>
        /// Full path of the running exe, refreshed from the current process module by most methods;
        /// Versioncheck_old replaces it with the path of a sibling exe.
        /// </summary>
        public string currentFilePath = "null";
        /// <summary>
        /// Only read in the error message written by adwebload.
        /// </summary>
        private int adtrycnt = 0;
        /// <summary>
        /// Set true when Versioncheck starts a soundset download; nothing here reads it.
        /// </summary>
        private bool issoundsetdown = false;
        /// <summary>
        /// Default ad target, overwritten by adcheck and adcheck_old with a value derived from the
        /// chosen ad file name.
        /// </summary>
        public string adlink = "www.jaltafen.com";
        /// <summary>
        /// Name of the ad file picked by adcheck or adcheck_old; WebClient_ADCompleted loads it
        /// from the "ad/" folder.
        /// </summary>
        private string adfilename = "null";
        /// <summary>
        /// Most recent WebClient started by Fileupdate, fileupdate or downloadsoundset, kept so
        /// abortdownload can cancel it.
        /// </summary>
        public WebClient downloadweb = null;


        /// <summary>
        /// Stores the form whose controls and errorlog method every other method uses.
        /// </summary>
        public Upgraderoutine(Form1 form1)
        {
            forminstance = form1;
        }

        /// <summary>
        /// 다운로드 진행 중
        /// </summary>
        private void WebClient_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            // Shared progress handler for all downloads here. Invoke runs the control changes on
            // the form's thread, and errors go to the form's log instead of being thrown.
            try
            {
                // If the previous update has not finished, this event is dropped and the bar
                // simply shows the next value.
                if (!progressdrawbool) return;
                progressdrawbool = false;

                if (forminstance.progressBar1 != null)
                {

                    forminstance.Invoke(new Action(() =>
                    {
                        forminstance.progressBar1.Visible = true;
                        // TotalBytesToReceive is -1 when the server sends no length, so taking the
                        // larger value keeps Value within Maximum; for example, a total of -1 with
                        // 4096 received gives Maximum 4096 and a full bar.
                        forminstance.progressBar1.Maximum = (int)Math.Max(e.TotalBytesToReceive, e.BytesReceived);
                        forminstance.progressBar1.Value = (int)e.BytesReceived;

                        // The bar is half the form's width and centered horizontally, and its top
                        // is at a quarter of the form height; a 600-pixel-tall form gives (600 -
                        // 300) / 2 = 150.
                        int barwidth = forminstance.Width / 2;
                        forminstance.progressBar1.Width = barwidth;
                        forminstance.progressBar1.Height = 50;
                        forminstance.progressBar1.Location =
                            new System.Drawing.Point((forminstance.Width - barwidth) / 2,
                            (forminstance.Height - forminstance.Height / 2) / 2);
                        forminstance.progressBar1.BringToFront();

                        // A label is created here only when the form has none; it sits 55 pixels
                        // under the bar top, just below the 50-pixel-high bar.
                        if (forminstance.progresslabel == null)
                        {
                            forminstance.progresslabel = new Label();
                            forminstance.progresslabel.Location = new System.Drawing.Point(forminstance.progressBar1.Left, forminstance.progressBar1.Top + 55);
                            forminstance.progresslabel.BringToFront();
                        }

                        forminstance.progressBarlabel.Visible = true;
                        forminstance.progressBarlabel.Font = new System.Drawing.Font(forminstance.progressBarlabel.Font.FontFamily, 17, forminstance.progressBarlabel.Font.Style);
                        forminstance.progressBarlabel.Location = new System.Drawing.Point(forminstance.progressBar1.Left, forminstance.progressBar1.Top + 55);
                        // Integer division by 1000 shows whole kilobytes, so 2,345,678 of
                        // 5,000,000 bytes displays "2345kbyte /5000kbyte".
                        forminstance.progressBarlabel.Text = ((int)e.BytesReceived / 1000).ToString() + "kbyte /" + ((int)e.TotalBytesToReceive / 1000).ToString() + "kbyte";
                        forminstance.progressBarlabel.BringToFront();
                    }));



                }
                isdown = true;
                progressdrawbool = true;
            }
            catch (Exception x)
            {
                // The guard is reopened on failure too, otherwise no later progress event would
                // ever redraw.
                progressdrawbool = true;
                forminstance.errorlog("progress kind error : " + x.ToString());
            }
        }


        /// <summary>
        /// 다운로드 완료 프로그램 실행
        /// </summary>
        private void WebClient_DownloadStringCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Completion handler for Fileupdate; Versioncheck_old also attaches it to
            // DownloadStringCompleted, which its signature accepts because those event arguments
            // derive from AsyncCompletedEventArgs. On error it rolls back, and on success it
            // launches the downloaded exe.
            try
            {
                if (e.Error != null)
                {
                    // 받다 만 파일을 지우고 _b 로 옮겨 둔 원래 파일을 되돌림
                    File.Delete(prfilepath);
                    // The backup name is built the same way the download methods built it, by
                    // replacing ".exe" with "_b.exe", so the original file returns under its own
                    // name.
                    if (File.Exists(prfilepath.Replace(".exe", "_b.exe")))
                        File.Move(prfilepath.Replace(".exe", "_b.exe"), prfilepath);
                    System.Windows.Forms.MessageBox.Show($"다운로드 완료 (오류 발생): {e.Error.Message}");

                }

                // The bar is hidden and the separate progress label set to "ok." whatever the
                // outcome of the download.
                if (forminstance.progressBar1 != null)
                {

                    forminstance.Invoke(new Action(() =>
                    {
                        forminstance.progressBar1.Visible = false;
                        forminstance.progresslabel.Text = "ok.";
                    }));



                }
                // The exe starts only when the download succeeded and the file is on disk. With no
                // location it runs without arguments; otherwise the location is passed and then
                // cleared, so a later launch does not reuse it.
                if (e.Error == null && File.Exists(prfilepath))
                {
                    if (prlocation.Trim() == "")
                    {
                        Process.Start(prfilepath);
                    }
                    else
                    {
                        Process.Start(prfilepath, prlocation);
                        prlocation = "";
                    }
                }

                // isdown is cleared even after a failed download.
                isdown = false;

            }
            catch (Exception x)
            {
                forminstance.errorlog("download complete kind error : " + x.ToString());
            }
        }
        /// <summary>
        /// Completion handler for downloads started by adcheck_old and downloadsoundset. After
        /// hiding the progress controls, it loads "ad/" plus the adfilename field into the ad
        /// picture box if that file exists, stretched to fit.
        /// </summary>
        private async void WebClient_ADCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {

            try
            {
                if (e.Error != null)
                {
                    System.Windows.Forms.MessageBox.Show($"다운로드 완료 (오류 발생): {e.Error.Message}");

                }

                if (forminstance.progressBar1 != null)
                {

                    forminstance.Invoke(new Action(() =>
                    {
                        forminstance.progressBar1.Visible = false;
                        forminstance.progresslabel.Visible = false;
                    }));



                }
                if (File.Exists("ad/" + adfilename))
                {
                    // A file that cannot be decoded as an image is only logged, so the handler
                    // still reaches the line that clears isdown.
                    try
                    {
                        forminstance.Invoke(new Action(() =>
                        {
                            forminstance.adpictureBox2.Image = new System.Drawing.Bitmap("ad/" + adfilename);
                            forminstance.adpictureBox2.SizeMode = PictureBoxSizeMode.StretchImage;
                        }));
                    }
                    catch (Exception x)
                    {
                        forminstance.errorlog("adfilename : " + x.ToString());
                    }

                }

                isdown = false;

            }
            catch (Exception x)
            {
                forminstance.errorlog("download complete kind error : " + x.ToString());
            }
        }
        /// <summary>
        /// Starts the ad check without the caller awaiting it; exceptions reaching this point are
        /// logged instead of escaping the async void method.
        /// </summary>
        public async void adwebload()
        {

            try
            {
                await adcheck("jaltafen");
            }
            catch (Exception x)
            {
                forminstance.errorlog($"ad system error cnt:{adtrycnt}/5 : {x.ToString()}");
            }
        }
        /// <summary>
        /// 파일을 다운로드 받아서 실행시키기
        /// 파일에 경로 정보도 같이 처리가 되어야 함
        /// server : 서버 www.
        /// 이후 com 까지 테이터베이스에서 다운로드 
        /// progname : 다운로드 받을 프로그램명
        /// location : 프로그램 실행에 필요한 데이터 위치
        /// recvpath : 서버로부터 받을 정보의 경로
        /// </summary>
        public Task Fileupdate(string server, string progname, string location, string recvpath)
        {
            // Downloads progname.exe from the server folder named by recvpath into the working
            // directory, and WebClient_DownloadStringCompleted then launches it with location as
            // argument. The returned task is already complete; the download itself finishes later
            // through the event.
            WebClient web = downloadweb = new WebClient();
            try
            {
                string filename = progname + ".exe";
                // The current file is moved to the "_b.exe" name first, after deleting an older
                // backup, because File.Move fails when the target exists and the download needs
                // the original name free. On error the completion handler moves the backup back.
                string backupfilename = Path.GetFileName(filename.Replace(".exe", "_b.exe"));
                if (System.IO.File.Exists(backupfilename))
                {
                    System.IO.File.Delete(backupfilename);
                }
                if (System.IO.File.Exists(filename))  // 현재 폴더의 존재하는 파일명과 만들 파일명이 일치할시 예외처리
                {
                    System.IO.File.Move(filename, backupfilename);
                }



                string address = "http://www." + server + ".com/";
                address += recvpath + "/";
                address = address + filename;

                web.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebClient_DownloadProgressChanged);
                web.DownloadFileCompleted += new AsyncCompletedEventHandler(WebClient_DownloadStringCompleted);
                web.DownloadFileAsync(new Uri(address), filename);

                prlocation = location;
                prfilepath = filename;

            }
            catch (Exception x)
            {
                forminstance.errorlog("soundset down error : " + x.ToString());
            }
            finally
            { web.Dispose(); }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Asks the server for the ad list for this program and the picture box size, then picks
        /// one entry at random and derives adlink from its file name. If the server's version
        /// number is greater than the local file's date, it downloads the image into memory and
        /// shows it in the picture box.
        /// </summary>
        public async Task adcheck(string server)
        {
            Image image;
            Stream stream;
            try
            {
                Process currentProcess = Process.GetCurrentProcess();
                currentFilePath = currentProcess.MainModule.FileName;
                FileInfo fileinfo = new FileInfo(currentFilePath);
                string pro = Path.GetFileNameWithoutExtension(currentFilePath);
                int awidth = forminstance.adpictureBox2.Width;
                int aheight = forminstance.adpictureBox2.Height;
                string addpath = "/image/AD/adforprogram.php?prog=" +
                    pro + "&adwidth=" + awidth + "&adheight=" + aheight;
                string address = "http://www." + server + ".com" + addpath;



                using (HttpClient client = new HttpClient())
                {
                    // 데이터 읽기
                    string adss = await client.GetStringAsync(address);


                    // The response is a list of entries joined by '&'; each entry holds a file
                    // name and a version number separated by a comma.
                    string[] s = adss.Split('&');
                    Random rand = new Random();
                    int num = rand.Next(s.Length - 1);
                    this.adfilename = s[num].Split(',')[0];
                    // adlink is built from two '_'-separated parts of the file name. The second
                    // part is taken up to its first dot with '-' turned into '.', and the third
                    // part is appended; "ab_cd-ef_gh.jpg" gives "cd.ef" plus "gh.jpg", that is
                    // "cd.efgh.jpg".
                    adlink = this.adfilename.Split('_')[1].Split('.')[0].Replace("-", ".");
                    adlink += this.adfilename.Split('_')[2];
                    forminstance.errorlog("adlink : " + adlink + " ");
                    // With no local file the version stays "0", so any positive server version
                    // starts a download; otherwise the file's last write date as yyyyMMdd is
                    // compared numerically with the server's value.
                    string vers = "0";
                    if (File.Exists(adfilename))
                    {
                        fileinfo = new FileInfo(adfilename);

                        vers = fileinfo.LastWriteTime.ToString("yyyyMMdd");
                    }
                    string saddress = "http://www." + server + ".com/image/AD/image/" + this.adfilename;
                    if (int.Parse(vers) < int.Parse(s[num].Split(',')[1]))
                    {
                        try
                        {
                            stream = await client.GetStreamAsync(saddress);
                            using (stream)
                            using (MemoryStream ms = new MemoryStream())
                            {
                                await stream.CopyToAsync(ms);

                                // Copying leaves the memory stream at its end, so it is rewound
                                // before Image.FromStream reads it.
                                ms.Position = 0; // Stream 위치 초기화

                                image = Image.FromStream(ms);
                                forminstance.Invoke(new Action(() =>
                                {

                                    // The picture box gets a clone of the decoded image, and the
                                    // progress bar and label are hidden in the same UI-thread
                                    // call.
                                    forminstance.adpictureBox2.Image = (Image)image.Clone();
                                    forminstance.adpictureBox2.SizeMode = PictureBoxSizeMode.StretchImage;

                                    forminstance.progressBar1.Visible = false;
                                    forminstance.progressBarlabel.Visible = false;
                                }));



                            }
                        }
                        catch (HttpRequestException ex)
                        {
                            // Failures of the image request are only written to the console;
                            // failures of the list request or its parsing go to the form's log
                            // through the outer catch.
                            Console.WriteLine("HTTP 요청 중 오류 발생: " + ex.Message);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("다운로드 중 예기치 않은 오류 발생: " + ex.Message);
                        }
                    }
                }


            }
            catch (Exception x)
            {
                forminstance.errorlog("add check error : " + x.ToString());
            }
        }
        /// <summary>
        /// Synchronous variant of adcheck. It reads the list with WebClient.DownloadString, derives
        /// adlink from the second name part only and compares against the local file's creation
        /// date. It then starts an asynchronous download into the "ad/" folder, whose completion
        /// shows the image. It returns the chosen file name, or "null" after a logged error.
        /// </summary>
        private string adcheck_old(string server)
        {
            WebClient web = new WebClient();
            try
            {
                web.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebClient_DownloadProgressChanged);
                web.DownloadFileCompleted += new AsyncCompletedEventHandler(WebClient_ADCompleted);

                Process currentProcess = Process.GetCurrentProcess();
                currentFilePath = currentProcess.MainModule.FileName;
                FileInfo fileinfo = new FileInfo(currentFilePath);
                // The program name sent to the server is the exe file name with its extension text
                // removed.
                string pro = fileinfo.Name.Replace(fileinfo.Extension, "");
                int awidth = forminstance.adpictureBox2.Width;
                int aheight = forminstance.adpictureBox2.Height;
                string addpath = "/image/AD/adforprogram.php?prog=" +
                    pro + "&adwidth=" + awidth + "&adheight=" + aheight;
                string address = "http://www." + server + ".com" + addpath;
                string adss = web.DownloadString(address);
                string[] s = adss.Split('&');
                Random rand = new Random();
                int num = rand.Next(s.Length - 1);
                this.adfilename = s[num].Split(',')[0];
                adlink = this.adfilename.Split('_')[1].Split('.')[0].Replace("-", ".");
                forminstance.errorlog("adlink : " + adlink + " ");
                string vers = "0";
                if (File.Exists(adfilename))
                {
                    fileinfo = new FileInfo(adfilename);

                    vers = fileinfo.CreationTime.ToString("yyyyMMdd");
                }
                string saddress = "http://www." + server + ".com/image/AD/image/" + this.adfilename;
                if (int.Parse(vers) < int.Parse(s[num].Split(',')[1]))
                {
                    web.DownloadFileAsync(new Uri(saddress), "ad/" + this.adfilename);

                }
                return this.adfilename;
            }
            catch (Exception x)
            {
                forminstance.errorlog("adcheck error : " + x.ToString());
            }
            finally
            { web.Dispose(); }
            return "null";
        }


        /// <summary>
        /// 프로그램 버전 체크
        /// 파일을 가져와서 시간정보를 비교해서 버전 업그레이드 여부를 결정
        /// 또는 새로 업그레이드한 소리등을 다운받는 루틴으로 넘어감
        /// 경로가 비어있는지에 따른 로직 추가
        /// 경로가 비어있으면 프로그램 업그레이드
        /// 경로가 비어있지 않으면 소리 추가나 다른 없뎅이트를 넘김
        /// </summary>
        /// <param name="server"></param>
        /// <param name="progname"></param>
        /// <param name="location"></param>
        public async Task Versioncheck(string server, string progname, string location)
        {
            // Compares the running exe's last write time with a timestamp from the server and,
            // when the server's is newer and no location is given, starts a self-update through
            // fileupdate. For progname "soundset" with a non-empty location, it downloads that
            // sound set regardless of the timestamps.
            try
            {



                Process currentProcess = Process.GetCurrentProcess();
                currentFilePath = currentProcess.MainModule.FileName;
                // An empty progname stands for the running program itself, named after its exe.
                if (progname == "")
                {
                    progname = Path.GetFileName(currentFilePath).Replace(".exe", "");
                }
                FileInfo fileinfo = new FileInfo(currentFilePath);
                // The local time is formatted as yyyyMMddHHmmss, a fourteen-digit number, so the
                // comparison below parses to long; that value would overflow int.
                string currentTime = fileinfo.LastWriteTime.ToString("yyyyMMddHHmmss");

                // The query always names the "boostpiano7" directory, with the location appended
                // as a subfolder when one is given.
                string addpath = "/upgrader.php?program=" + progname + "&upgraderversion=2";
                addpath += "&directory=" + "boostpiano7";
                if (location != "")
                    addpath += "/" + location;


                string address = "http://www." + server + ".com" + addpath;


                using (HttpClient client = new HttpClient())
                {
                    // The server answers with a Base64 string whose UTF-8 text is its timestamp; a
                    // malformed reply throws and is logged by the outer catch.
                    string base64String = await client.GetStringAsync(address);
                    byte[] data = Convert.FromBase64String(base64String);
                    string serverDate = Encoding.UTF8.GetString(data);
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine($"\r\ncurrentTime : {currentTime}");
                    sb.AppendLine($"serverDate : {serverDate}");
                    sb.AppendLine($"System.DateTime.Now : {DateTime.Now}");
                    forminstance.errorlog(sb.ToString());
                    if (long.Parse(currentTime) < long.Parse(serverDate) && location == "")
                    {
                        forminstance.errorlog("서버파일이 최신입니다.");

                        await fileupdate(server, progname, "");



                    }

                    if (progname == "soundset" && location != "")
                    {
                        issoundsetdown = true;
                        await fileupdate(server, progname, location);
                    }
                }
            }
            catch (Exception x)
            {
                forminstance.errorlog("server version check error : " + x?.ToString());
            }
        }

        /// <summary>
        /// 파일을 다운로드 받아서 실행시키기
        /// 파일에 경로 정보도 같이 처리가 되어야 함
        /// server : 서버 www.
        /// 이후 com 까지 테이터베이스에서 다운로드 
        /// progname : 다운로드 받을 프로그램명
        /// location : 프로그램 실행에 필요한 데이터 위치
        /// </summary>
        public async Task fileupdate(string server, string progname, string location)
        {
            // Downloads progname.exe into the working directory from the server's data/boostpiano7
            // folder, with location as an optional subfolder. WebClient_DownloadFileCompleted then
            // launches the file or replaces the running program with it.
            WebClient web = downloadweb = new WebClient();
            try
            {
                string filename = progname + ".exe";
                // As in Fileupdate, the existing file is moved to its "_b.exe" backup, after
                // deleting an older backup, so the download can use the original name and an error
                // can restore it.
                string backupfilename = Path.GetFileName(filename.Replace(".exe", "_b.exe"));
                if (System.IO.File.Exists(backupfilename))
                {
                    System.IO.File.Delete(backupfilename);
                }
                if (System.IO.File.Exists(filename))  // 현재 폴더의 존재하는 파일명과 만들 파일명이 일치할시 예외처리
                {
                    System.IO.File.Move(filename, backupfilename);
                }


                // The completion handler reads these fields, so they are set before the download
                // is started.
                prlocation = location;
                prfilepath = filename;
                string address = "http://www." + server + ".com/data/boostpiano7";
                if (location != "")
                    address += "/" + location;
                address = address + "/" + filename;

                web.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebClient_DownloadProgressChanged);
                web.DownloadFileCompleted += new AsyncCompletedEventHandler(WebClient_DownloadFileCompleted);
                web.DownloadFileAsync(new Uri(address), filename);
            }
            catch (Exception x)
            {
                forminstance.errorlog("soundset down error : " + x.ToString());
            }
            finally
            {
                web.Dispose();
                web = null;
            }
        }
        /// <summary>
        /// Completion handler for fileupdate. It rolls back to the "_b.exe" backup on error, hides
        /// the progress controls and then launches the new exe.
        /// </summary>
        private async void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    // 받다 만 파일을 지우고 _b 로 옮겨 둔 원래 파일을 되돌림
                    File.Delete(prfilepath);
                    if (File.Exists(prfilepath.Replace(".exe", "_b.exe")))
                        File.Move(prfilepath.Replace(".exe", "_b.exe"), prfilepath);
                    System.Windows.Forms.MessageBox.Show($"다운로드 완료 (오류 발생): {e.Error.Message}");

                }

                if (forminstance.progressBar1 != null)
                {

                    forminstance.Invoke(new Action(() =>
                    {
                        forminstance.progressBar1.Visible = false;
                        forminstance.progressBarlabel.Visible = false;
                    }));



                }
                if (e.Error == null && File.Exists(prfilepath))
                {
                    // An empty location marks a self-update: the new exe is started and, after two
                    // seconds, this form closes. With a location, the exe gets it as its argument
                    // and the field is cleared.
                    if (prlocation.Trim() == "")
                    {
                        Process.Start(prfilepath);
                        await Task.Delay(2000); //2초 대기
                        forminstance.Close();

                    }
                    else
                    {

                        Process.Start(prfilepath, prlocation);
                        prlocation = "";
                    }
                }

                isdown = false;

            }
            catch (Exception x)
            {
                forminstance.errorlog("download complete kind error : " + x.ToString());
            }
        }

        /// <summary>
        /// Version check for a named program in the running exe's folder. It compares that file's
        /// creation date as yyyyMMdd with the server's decoded date. When the server date is newer,
        /// it asks the user before calling Fileupdate with serverfolder as the download path.
        /// </summary>
        public void Versioncheck_old(string server, string progname, string location, string serverfolder)
        {
            WebClient web = new WebClient();
            try
            {
                Process currentProcess = Process.GetCurrentProcess();
                if (currentProcess.MainModule != null)
                {
                    currentFilePath = currentProcess.MainModule.FileName;
                    // The check is made against progname.exe beside the running exe, not against
                    // the running exe itself.
                    currentFilePath = Path.Combine(Path.GetDirectoryName(currentFilePath), progname + ".exe");
                    FileInfo fileinfo = new FileInfo(currentFilePath);
                    string vers = fileinfo.CreationTime.ToString("yyyyMMdd");
                    web.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebClient_DownloadProgressChanged);
                    web.DownloadStringCompleted += new DownloadStringCompletedEventHandler(WebClient_DownloadStringCompleted);
                    string addpath = "/upgrader.php?program=" + progname + "&directory='" + serverfolder + "'";
                    string address = "http://www." + server + ".com" + addpath;
                    string verserver = web.DownloadString(address);

                    StringBuilder sb = new StringBuilder();
                    byte[] data = Convert.FromBase64String(verserver);
                    string serverDate = Encoding.UTF8.GetString(data);
                    sb.Append("System.DateTime.Now :" + System.DateTime.Now.ToString() + "\r\n");
                    sb.Append("currentTime : " + vers + "\r\n");
                    sb.Append("serverDate : " + serverDate + "\r\n");

                    forminstance.errorlog(sb.ToString());
                    // Eight-digit dates fit in int here, unlike the fourteen-digit times compared
                    // in Versioncheck.
                    if (int.Parse(vers) < int.Parse(serverDate))
                    {
                        forminstance.errorlog("서버파일이 최신입니다.");

                        if (System.Windows.Forms.MessageBox.Show("프로그램 " + currentFilePath + "의 버전 채크결과 \r\n 서버파일이 최신입니다 \r\n 업그레이드 하시겠습니까?", "업그레이드 알림", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                        {
                            Fileupdate(server, progname, location, serverfolder);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                forminstance.errorlog("server version check error : " + x.ToString());
            }

            web.Dispose();
        }


        /// <summary>
        /// Fetches the sound set list text from the server synchronously and returns it, or "null"
        /// when the request fails; the failure is logged.
        /// </summary>
        public string soundsetlist(string server)
        {
            WebClient web = new WebClient();
            string retstr = "null";
            try
            {
                web.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebClient_DownloadProgressChanged);
                web.DownloadFileCompleted += new AsyncCompletedEventHandler(WebClient_ADCompleted);

                Process currentProcess = Process.GetCurrentProcess();
                currentFilePath = currentProcess.MainModule.FileName;
                FileInfo fileinfo = new FileInfo(currentFilePath);
                string pro = Path.GetFileNameWithoutExtension(currentFilePath);
                int awidth = forminstance.adpictureBox2.Width;
                int aheight = forminstance.adpictureBox2.Height;
                string addpath = "/soundsetlist.php";
                string address = "http://www." + server + ".com" + addpath;
                retstr = web.DownloadString(address);
            }
            catch (Exception x)
            {
                forminstance.errorlog("adcheck error : " + x.ToString());
            }

            web.Dispose();
            return retstr;
        }

        /// <summary>
        /// Downloads one sound sample, named after the last segment of path, into the "ad/" folder.
        /// This happens when a same-named file is absent from the working directory or when version
        /// is greater than that file's yyyyMMdd creation date.
        /// </summary>
        public void downloadsoundset(string server, string path, string version)
        {
            WebClient web = downloadweb = new WebClient();
            try
            {
                web.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebClient_DownloadProgressChanged);
                web.DownloadFileCompleted += new AsyncCompletedEventHandler(WebClient_ADCompleted);



                // This local variable is separate from the adfilename field, which is what
                // WebClient_ADCompleted reads when the download ends.
                string adfilename = Path.GetFileName(path);
                string vers = "0";
                if (File.Exists(adfilename))
                {
                    var fileinfo = new FileInfo(adfilename);

                    vers = fileinfo.CreationTime.ToString("yyyyMMdd");
                }
                string saddress = "http://www." + server + ".com/data/instruments/soundsample/" + adfilename;
                // int.Parse throws on a non-numeric version, which lands in the catch below and is
                // logged.
                if (int.Parse(vers) < int.Parse(version))
                {
                    web.DownloadFileAsync(new Uri(saddress), "ad/" + adfilename);

                }

            }
            catch (Exception x)
            {
                forminstance.errorlog("Upgrade_routine_error : " + x.ToString());
            }

            web.Dispose();
        }
        /// <summary>
        /// Cancels only the client most recently stored in downloadweb; if none was ever started,
        /// the null check makes this do nothing.
        /// </summary>
        public void abortdownload()
        {
            downloadweb?.CancelAsync();
        }

        /// <summary>
        /// Asks netsh whether an outbound firewall rule named after this exe exists. If the rule is
        /// missing and the process is not elevated, it offers an elevated restart and returns
        /// false; if elevated, it recreates the rules through RequestAdminAccess. Otherwise it
        /// returns true, and it returns false when netsh cannot be run.
        /// </summary>
        private bool AllowPortInFirewall() //Allows Ports in Windows Firewall
        {

            string exePath = Process.GetCurrentProcess().MainModule.FileName;
            string filename = Path.GetFileName(exePath);
            string result = "null";

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "netsh";

                psi.Arguments = "advfirewall firewall show rule name=\"Allow " + filename + " Outbound\"";
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                using (Process process = new Process())
                {
                    process.StartInfo = psi;
                    process.Start();

                    // Standard output is read to its end before WaitForExit, so the child is not
                    // left waiting on a full pipe.
                    result = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();

                    process.WaitForExit();
                    int exitCode = process.ExitCode;


                }
            }
            catch (Exception x)
            {
                forminstance.errorlog("오류 발생: " + x.Message);
                return false;
            }

            // netsh prints the rule name in its listing, so output without the exe name means no
            // such rule exists.
            if (!result.Contains(filename))
            {

                try
                {
                    if (IsAdministrator() != true)
                    {
                        // Both answers return false: yes restarts the program elevated through
                        // RestartAsAdministrator, and no leaves the firewall unchanged.
                        if (System.Windows.Forms.MessageBox.Show(filename + " 프로그램이 초기 설정을 위해서 \r\n관리자 권한으로 한번 재실행 해야합니다 \r\n관리자 권한으로 재실행 동의하시겠습니까? \r\nprogram need admin permision for first setting...\r\nwould you like to agree with admin restart once ? \r\n\r\n", "please agree first setting", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                        {
                            RestartAsAdministrator();
                            return false;
                        }
                        else
                        {
                            return false;
                        }

                    }
                    else
                    {
                        // Port 0 tells RequestAdminAccess to skip adding a URL reservation.
                        RequestAdminAccess(filename, exePath, 0);


                    }

                }
                catch (Exception x)
                {
                    forminstance.errorlog("오류 발생: " + x.Message);
                }
            }



            return true;


        }

        private bool RequestAdminAccess(string filename, string exePath, int port)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "netsh";
                psi.Arguments = "advfirewall firewall delete rule name=\"Allow " + filename + " Outbound\"";
                psi.UseShellExecute = true;
                psi.CreateNoWindow = true;


                ProcessStartInfo psi1 = new ProcessStartInfo();
                psi1.FileName = "netsh";
                psi1.Arguments = "advfirewall firewall delete rule name=\"Allow " + filename + " Inbound\"";
                psi1.UseShellExecute = true;
                psi1.CreateNoWindow = true;


                ProcessStartInfo psi2 = new ProcessStartInfo();
                psi2.FileName = "netsh";
                psi2.Arguments = "advfirewall firewall add rule name=\"Allow " + filename + " Inbound\" dir=in action=allow program=\"" + exePath + "\"";
                psi2.Verb = "runas";
                psi2.UseShellExecute = true;
                psi2.CreateNoWindow = true;


                ProcessStartInfo psi3 = new ProcessStartInfo();
                psi3.FileName = "netsh";
                psi3.Arguments = "advfirewall firewall add rule name=\"Allow " + filename + " Outbound\" dir=out action=allow program=\"" + exePath + "\"";
                psi3.Verb = "runas";
                psi3.UseShellExecute = true;
                psi3.CreateNoWindow = true;



                ProcessStartInfo sessionPsi = new ProcessStartInfo();

                sessionPsi.FileName = "cmd.exe";
                sessionPsi.WindowStyle = ProcessWindowStyle.Hidden;
                sessionPsi.Verb = "runas";
                sessionPsi.CreateNoWindow = true;
                sessionPsi.UseShellExecute = false;
                sessionPsi.RedirectStandardOutput = true;
                sessionPsi.RedirectStandardInput = true;
                sessionPsi.RedirectStandardError = true;


                Process sessionProcess = new Process();
                sessionProcess.EnableRaisingEvents = false;
                // 명령줄 세션을 실행할 프로세스의 시작 정보를 설정
                sessionProcess.StartInfo = sessionPsi;
                // 프로세스를 시작합니다
                sessionProcess.Start();

                // Deleting each rule before adding it keeps a single rule of each name when this
                // runs more than once.
                string s1 = "netsh advfirewall firewall delete rule name=\"Allow " + filename + " Outbound\"";
                sessionProcess.StandardInput.WriteLine(s1);

                s1 = "netsh advfirewall firewall delete rule name=\"Allow " + filename + " Inbound\"";
                sessionProcess.StandardInput.WriteLine(s1);

                s1 = "netsh advfirewall firewall add rule name=\"Allow " + filename + " Outbound\" dir=out action=allow program=\"" + exePath + "\"";
                sessionProcess.StandardInput.WriteLine(s1);

                s1 = "netsh advfirewall firewall add rule name=\"Allow " + filename + " Inbound\" dir=in action=allow program=\"" + exePath + "\"";
                sessionProcess.StandardInput.WriteLine(s1);

                s1 = "netsh http delete urlacl url = http://+:8888/";
                sessionProcess.StandardInput.WriteLine(s1);

                s1 = "netsh http delete urlacl url = http://+:15099/";
                sessionProcess.StandardInput.WriteLine(s1);

                s1 = "netsh http delete urlacl url = http://+:80/";
                sessionProcess.StandardInput.WriteLine(s1);

                if (port != 0)
                {
                    string url = "http://+:" + port.ToString() + "/";
                    string user = "Everyone";

                    s1 = "netsh http add urlacl url=" + url + " user=" + user;
                    sessionProcess.StandardInput.WriteLine(s1);
                }


                // 세션 실행
                sessionProcess.StandardInput.Close();
                if (sessionProcess != null)
                {
                    // Standard input was closed above, so cmd exits after the queued commands and
                    // these reads reach the end of their streams.
                    string result = sessionProcess.StandardOutput.ReadToEnd();
                    string error = sessionProcess.StandardError.ReadToEnd();

                    sessionProcess.WaitForExit();
                    sessionProcess.Close();

                    forminstance.errorlog(result);

                }
            }
            catch (Exception x)
            {
                forminstance.errorlog("오류 발생: " + x.Message);
                return false;
            }
            return true;


        }

        // 관리자 권한으로 다시 실행하는 함수
        static bool IsAdministrator()
        {
            // Returns whether the current Windows identity belongs to the built-in Administrators
            // role.
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        /// <summary>
        /// Starts this exe again through the shell with the "runas" verb, which prompts for
        /// elevation, and then exits the application whether or not the new process started; a
        /// canceled prompt raises Win32Exception, which is ignored.
        /// </summary>
        static void RestartAsAdministrator_old()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.UseShellExecute = true;
            startInfo.WorkingDirectory = Environment.CurrentDirectory;
            startInfo.FileName = System.Windows.Forms.Application.ExecutablePath;
            startInfo.Verb = "runas"; // Request administrator privileges

            var PFhandle = Process.GetCurrentProcess().MainWindowHandle;
            System.Windows.Forms.Screen currentScreen = System.Windows.Forms.Screen.FromHandle(PFhandle);
            System.Drawing.Point windowPoint = new System.Drawing.Point(currentScreen.WorkingArea.Left, currentScreen.WorkingArea.Top);

            try
            {
                Process.Start(startInfo);
            }
            catch (Win32Exception)
            {
                //Do nothing. Probably the user canceled the UAC window
            }

            System.Windows.Forms.Application.Exit();
        }
        /// <summary>
        /// Same elevated restart, but the application exits only when Process.Start returns a
        /// process. A canceled elevation prompt is shown in a message box, and the current instance
        /// keeps running.
        /// </summary>
        static void RestartAsAdministrator()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                UseShellExecute = true,
                WorkingDirectory = Environment.CurrentDirectory,
                FileName = System.Windows.Forms.Application.ExecutablePath,
                Verb = "runas" // Request administrator privileges
            };

            try
            {
                var process = Process.Start(startInfo);
                if (process != null)
                {
                    System.Windows.Forms.Application.Exit();
                }
            }
            catch (Win32Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("관리자 권한 실행이 취소되었습니다.\n" + ex.Message);
            }
        }
    }
}
