using System;
using System.IO;
using System.Windows.Forms;
using boostpiano7.codes;

namespace boostpiano7
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// 다운로드 진행 표시 라벨, 비어있으면 Upgraderoutine 의 진행 표시가 만든다
        /// </summary>
        public Label progresslabel;
        internal Upgraderoutine upgraderoutine;

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 업그레이드 확인 후 광고 표시
        /// </summary>
        private async void Form1_Load(object sender, EventArgs e)
        {
            upgraderoutine = new Upgraderoutine(this);
            await upgraderoutine.Versioncheck("jaltafen", "boostpiano7", "");
            upgraderoutine.adwebload();
        }

        /// <summary>
        /// 작업 폴더의 로그 파일에 시간과 함께 기록
        /// </summary>
        public void errorlog(string text)
        {
            File.AppendAllText("errorlog.txt", DateTime.Now.ToString() + " : " + text + Environment.NewLine);
        }
    }
}
