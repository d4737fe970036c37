/*
 * Follows a text file decoded as Shift-JIS and draws its newest lines as a borderless,
 * always-on-top overlay that covers the primary screen. Main takes the path from the first
 * command-line argument or from a file dialog, then hands the open stream to the form. On load the
 * form fills the screen, seeks near the end of the file and starts the timer. Each tick reads any
 * appended text into the line list artext, redraws the off-screen bitmap and passes it with the
 * current opacity to ULWLib.SetPerPixelAlphaForm.SetBitmap. The tray icon's menu sets the opacity
 * and the poll interval, or exits.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Text;

namespace Console
{
	public partial class FrmMain : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Timer tmrMain;
		private System.Windows.Forms.NotifyIcon nIconMain;
		private System.Windows.Forms.ContextMenu cMenuMain;
		private System.Windows.Forms.MenuItem menuExit;
		private System.Windows.Forms.OpenFileDialog oFDMain;
		private System.Windows.Forms.MenuItem menuSeparator;
		private System.Windows.Forms.MenuItem menuPeriod;
		private System.Windows.Forms.MenuItem menuP1000;
		private System.Windows.Forms.MenuItem menuP500;
		private System.Windows.Forms.MenuItem menuP100;
		private System.Windows.Forms.MenuItem menuTrans;
		private System.Windows.Forms.MenuItem menuT100;
		private System.Windows.Forms.MenuItem menuT75;
		private System.Windows.Forms.MenuItem menuT50;
		private System.Windows.Forms.MenuItem menuT25;

		/// <summary>
		/// The reader keeps its position between ticks, so each ReadToEnd returns only text added
		/// since the previous call.
		/// </summary>
		private StreamReader m_sr;
		private int rewindsize;
		private Encoding sjis;

		//////////表示用

		private int maxline;
		private float fontHeight;
		/// <summary>
		/// Lines on screen. The last entry is the open line that later text continues, and Load
		/// seeds it so the list is never empty.
		/// </summary>
		private ArrayList artext;

		private Bitmap offBmp;		//オフスクリーンビットマップ
		private Graphics offG;		//そのグラフィックス

		/// <summary>
		/// Opacity from 0 to 1, sent as a byte via op * 255; for example, 0.75 gives 191.
		/// </summary>
		private double op;			//不透明度

		private Rectangle fullRect;	//ディスプレイ全体

		public FrmMain(FileStream fs)
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();

			sjis = Encoding.GetEncoding("Shift-JIS");
			m_sr = new StreamReader(fs, sjis);

		}


		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FrmMain));
			this.tmrMain = new System.Windows.Forms.Timer(this.components);
			this.nIconMain = new System.Windows.Forms.NotifyIcon(this.components);
			this.cMenuMain = new System.Windows.Forms.ContextMenu();
			this.menuTrans = new System.Windows.Forms.MenuItem();
			this.menuT100 = new System.Windows.Forms.MenuItem();
			this.menuT75 = new System.Windows.Forms.MenuItem();
			this.menuT50 = new System.Windows.Forms.MenuItem();
			this.menuT25 = new System.Windows.Forms.MenuItem();
			this.menuPeriod = new System.Windows.Forms.MenuItem();
			this.menuP1000 = new System.Windows.Forms.MenuItem();
			this.menuP500 = new System.Windows.Forms.MenuItem();
			this.menuP100 = new System.Windows.Forms.MenuItem();
			this.menuSeparator = new System.Windows.Forms.MenuItem();
			this.menuExit = new System.Windows.Forms.MenuItem();
			this.oFDMain = new System.Windows.Forms.OpenFileDialog();
			// 
			// tmrMain
			// 
			this.tmrMain.Interval = 1000;
			this.tmrMain.Tick += new System.EventHandler(this.tmrMain_Tick);
			// 
			// nIconMain
			// 
			this.nIconMain.ContextMenu = this.cMenuMain;
			this.nIconMain.Icon = ((System.Drawing.Icon)(resources.GetObject("nIconMain.Icon")));
			this.nIconMain.Text = "Console";
			this.nIconMain.Visible = true;
			this.nIconMain.DoubleClick += new System.EventHandler(this.nIconMain_DoubleClick);
			// 
			// cMenuMain
			// 
			this.cMenuMain.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.menuTrans,
																					   this.menuPeriod,
																					   this.menuSeparator,
																					   this.menuExit});
			// 
			// menuTrans
			// 
			this.menuTrans.Index = 0;
			this.menuTrans.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.menuT100,
																					   this.menuT75,
																					   this.menuT50,
																					   this.menuT25});
			this.menuTrans.Text = "透明度(&T)";
			// 
			// menuT100
			// 
			this.menuT100.Index = 0;
			this.menuT100.Text = "100%(&1)";
			this.menuT100.Click += new System.EventHandler(this.menuT_Click);
			// 
			// menuT75
			// 
			this.menuT75.Index = 1;
			this.menuT75.Text = "75%(&2)";
			this.menuT75.Click += new System.EventHandler(this.menuT_Click);
			// 
			// menuT50
			// 
			this.menuT50.Index = 2;
			this.menuT50.Text = "50%(&3)";
			this.menuT50.Click += new System.EventHandler(this.menuT_Click);
			// 
			// menuT25
			// 
			this.menuT25.Index = 3;
			this.menuT25.Text = "25%(&4)";
			this.menuT25.Click += new System.EventHandler(this.menuT_Click);
			// 
			// menuPeriod
			// 
			this.menuPeriod.Index = 1;
			this.menuPeriod.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						this.menuP1000,
																						this.menuP500,
																						this.menuP100});
			this.menuPeriod.Text = "更新間隔(&P)";
			// 
			// menuP1000
			// 
			this.menuP1000.Index = 0;
			this.menuP1000.Text = "1000[ms](&1)";
			this.menuP1000.Click += new System.EventHandler(this.menuP_Click);
			// 
			// menuP500
			// 
			this.menuP500.Index = 1;
			this.menuP500.Text = "500[ms](&2)";
			this.menuP500.Click += new System.EventHandler(this.menuP_Click);
			// 
			// menuP100
			// 
			this.menuP100.Index = 2;
			this.menuP100.Text = "100[ms](&3)";
			this.menuP100.Click += new System.EventHandler(this.menuP_Click);
			// 
			// menuSeparator
			// 
			this.menuSeparator.Index = 2;
			this.menuSeparator.Text = "-";
			// 
			// menuExit
			// 
			this.menuExit.Index = 3;
			this.menuExit.Text = "終了(&X)";
			this.menuExit.Click += new System.EventHandler(this.menuExit_Click);
			// 
			// oFDMain
			// 
			this.oFDMain.RestoreDirectory = true;
			this.oFDMain.Title = "ファイルを指定";
			// 
			// FrmMain
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(7, 13);
			this.BackColor = System.Drawing.SystemColors.Control;
			this.ClientSize = new System.Drawing.Size(40, 32);
			this.ControlBox = false;
			this.Font = new System.Drawing.Font("ＭＳ ゴシック", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FrmMain";
			this.ShowInTaskbar = false;
			this.Text = "FrmMain";
			this.TopMost = true;
			this.Load += new System.EventHandler(this.FrmMain_Load);
			this.Closed += new System.EventHandler(this.FrmMain_Closed);

		}
		#endregion

		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main()
		{
			/////comman line
			string[] args = System.Environment.GetCommandLineArgs();
			string fname;
			if(args.Length < 2){
				OpenFileDialog dlg = new OpenFileDialog();
				dlg.RestoreDirectory = true;
				DialogResult result = dlg.ShowDialog();
				if(result != DialogResult.OK)return;

				fname = dlg.FileName;
			}
			else
			{
				fname = args[1];
			}

			FileStream fs;
			try{
				// FileShare.ReadWrite lets another process keep writing the file while it is read
				// here.
				fs = File.Open(fname, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			}
			catch(Exception ex){
				System.Windows.Forms.MessageBox.Show(null, "ファイルオープンに失敗しました\r\n" + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			FrmMain mainform = new FrmMain(fs);
			Application.Run(mainform);
		}

		private void FrmMain_Load(object sender, System.EventArgs e)
		{
			fullRect = Screen.PrimaryScreen.Bounds;
			Bounds = fullRect;

			fontHeight = Font.GetHeight();
			// For example, a screen 1080 pixels high with a 13-pixel font holds 83 lines.
			maxline = (int)(fullRect.Height / fontHeight);

			artext = new ArrayList();
			artext.Add("");

			offBmp = new Bitmap(fullRect.Width, fullRect.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			offG = Graphics.FromImage(offBmp);

			op = 1.0;

			// A long log opens on its newest text.
			rewindsize = 4096;
			if(m_sr.BaseStream.Length > rewindsize)
			{
				// Starts rewindsize bytes before the end; a file of that size or smaller is read
				// from its start.
				m_sr.BaseStream.Seek(-rewindsize, SeekOrigin.End);
			}

			tmrMain.Start();
		}

		void AddString(string text)
		{
			// For example, with artext ["x"], the text "a\r\nb\r\n" splits into "a", "b", "" and
			// leaves ["xa", "b", ""]; the trailing empty entry becomes the new open line.
			string[] atext = text.Replace("\r\n", "\n").Split(new char[]{'\n'});
			
			string s = artext[artext.Count-1].ToString();
			artext[artext.Count-1] = s + atext[0];

			for(int i=1; i<atext.Length; i++)
			{
				artext.Add(atext[i]);
			}

			// Drops the oldest lines until the rest fit the screen height.
			while(artext.Count > maxline)
			{
				artext.RemoveAt(0);
			}

			RebuildBMP();

			ULWLib.SetPerPixelAlphaForm.SetBitmap(this, offBmp, (byte)(op * 255));
		}


		void RebuildBMP()
		{
			offG.FillRectangle(Brushes.Blue, 0, 0, offBmp.Width, offBmp.Height);
			for(int i=0; i<artext.Count; i++)
			{
				// Draws black copies at the nine offsets around each line, giving the green text
				// an outline that stays readable over any background.
				for(int j=-1; j<2; j++)
				{
					for(int k=-1; k<2; k++)
					{
						offG.DrawString(artext[i].ToString(), Font, Brushes.Black, j, i*fontHeight+k);
					}
				}
				offG.DrawString(artext[i].ToString(), Font, Brushes.Lime, 0, i*fontHeight);
			}

			// 0xff0000ff is opaque blue in ARGB, the same color as the background fill, so it is
			// that fill which is given alpha 0.
			uint[] colors = {0xff0000ff};
			byte[] alphas = {0};
			ULWLib.SetPerPixelAlphaForm.SetAlphaKey(offBmp, colors, alphas);
		}

		private void tmrMain_Tick(object sender, System.EventArgs e)
		{
			string s = m_sr.ReadToEnd();
			// An empty read means nothing was appended, so the redraw is skipped.
			if(s != "")
			{
				AddString(s);
			}

		}

		private void menuExit_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void FrmMain_Closed(object sender, System.EventArgs e)
		{
			m_sr.Close();
			// Hiding the tray icon keeps it from lingering after exit.
			nIconMain.Visible = false;
		}

		private void menuP_Click(object sender, System.EventArgs e)
		{
			if(sender == menuP1000)tmrMain.Interval = 1000;
			else if( sender == menuP500) tmrMain.Interval = 500;
			else if( sender == menuP100) tmrMain.Interval = 100;
		}

		private void nIconMain_DoubleClick(object sender, System.EventArgs e)
		{
			Visible = !Visible;
		}

		private void menuT_Click(object sender, System.EventArgs e)
		{
			if(sender == menuT100) op = 1.0;
			else if(sender == menuT75) op = 0.75;
			else if(sender == menuT50) op = 0.5;
			else if(sender == menuT25) op = 0.25;

			// Applies the new opacity at once rather than waiting for the next text.
			ULWLib.SetPerPixelAlphaForm.SetBitmap(this, offBmp, (byte)(op * 255));
		}

		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams cp = base.CreateParams;
				// The transparent style lets mouse input pass through to the windows below, and
				// the layered style allows per-pixel alpha.
				cp.ExStyle |= 0x00000020;	//WS_EX_TRANSPARENT
				cp.ExStyle |= 0x00080000;	//WS_EX_LAYERED
				return cp;
			}
		}


	}
}
