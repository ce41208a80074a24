namespace boostpiano7
{
    partial class Form1
    {
        /// <summary>
        /// 필수 디자이너 변수입니다.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 사용 중인 모든 리소스를 정리합니다.
        /// </summary>
        /// <param name="disposing">관리되는 리소스를 삭제해야 하면 true이고, 그렇지 않으면 false입니다.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form 디자이너에서 생성한 코드

        /// <summary>
        /// 디자이너 지원에 필요한 메서드입니다.
        /// 이 메서드의 내용을 코드 편집기로 수정하지 마세요.
        /// </summary>
        private void InitializeComponent()
        {
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.progressBarlabel = new System.Windows.Forms.Label();
            this.adpictureBox2 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.adpictureBox2)).BeginInit();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(200, 150);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(400, 50);
            this.progressBar1.TabIndex = 0;
            this.progressBar1.Visible = false;
            // 
            // progressBarlabel
            // 
            this.progressBarlabel.AutoSize = true;
            this.progressBarlabel.Location = new System.Drawing.Point(200, 205);
            this.progressBarlabel.Name = "progressBarlabel";
            this.progressBarlabel.Size = new System.Drawing.Size(0, 12);
            this.progressBarlabel.TabIndex = 1;
            this.progressBarlabel.Visible = false;
            // 
            // adpictureBox2
            // 
            this.adpictureBox2.Location = new System.Drawing.Point(36, 360);
            this.adpictureBox2.Name = "adpictureBox2";
            this.adpictureBox2.Size = new System.Drawing.Size(728, 90);
            this.adpictureBox2.TabIndex = 2;
            this.adpictureBox2.TabStop = false;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 470);
            this.Controls.Add(this.adpictureBox2);
            this.Controls.Add(this.progressBarlabel);
            this.Controls.Add(this.progressBar1);
            this.Name = "Form1";
            this.Text = "boostpiano7";
            this.Load += new System.EventHandler(this.Form1_Load);
            ((System.ComponentModel.ISupportInitialize)(this.adpictureBox2)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        public System.Windows.Forms.ProgressBar progressBar1;
        public System.Windows.Forms.Label progressBarlabel;
        public System.Windows.Forms.PictureBox adpictureBox2;
    }
}
