/*
 * Drives FrmMain as its entry point would: a shared file stream goes to the constructor, and the
 * form is shown so Load runs. Because nothing is public, the timer and tray handlers are invoked
 * by reflection. The tests then check private state such as the lines in artext, the off-screen
 * frame, the timer settings and disposal.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Console.Tests
{
	// FrmMain as Main joins it: the file opened shared, new FrmMain(fs), the form shown so that Load runs.
	// The form exposes nothing, so its fields and handlers are reached by reflection.
	public class FrmMainTests
	{
		static readonly Encoding sjis = Encoding.GetEncoding("Shift-JIS");
		const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

		static FrmMain Open(string path)
		{
			// FileShare.ReadWrite lets a test append through its own writer while the form keeps
			// the file open.
			FrmMain form = new FrmMain(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
			form.Show();
			return form;
		}

		static object Get(FrmMain form, string name)
		{
			return typeof(FrmMain).GetField(name, Private).GetValue(form);
		}

		static void Call(FrmMain form, string handler, object sender)
		{
			typeof(FrmMain).GetMethod(handler, Private).Invoke(form, new object[]{sender, EventArgs.Empty});
		}

		static void Append(FileStream writer, string text)
		{
			byte[] bytes = sjis.GetBytes(text);
			writer.Write(bytes, 0, bytes.Length);
			writer.Flush();
		}

		[Fact]
		public void FollowsAppendedLinesAndDrawsThem()
		{
			string path = Path.GetTempFileName();
			File.WriteAllBytes(path, sjis.GetBytes("一行目\r\n二行"));
			FrmMain form = Open(path);
			Assert.Equal(Screen.PrimaryScreen.Bounds, form.Bounds);
			Assert.True(((Timer)Get(form, "tmrMain")).Enabled);
			int maxline = (int)Get(form, "maxline");
			using(FileStream writer = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
			{
				Call(form, "tmrMain_Tick", null);
				// 目 finishes the unterminated 二行 into 二行目, so both LF and CR LF end a line, and
				// the text after the last break shows up as the empty final entry.
				Append(writer, "目\n三行目\r\n");
				Call(form, "tmrMain_Tick", null);
				Assert.Equal(new object[]{"一行目", "二行目", "三行目", ""}, ((ArrayList)Get(form, "artext")).ToArray());

				StringBuilder lines = new StringBuilder();
				// maxline + 3 extra lines overflow the buffer, so the oldest lines drop and the
				// count stays at maxline; the last full line, 行(maxline+2), sits just before the
				// empty tail.
				for(int i=0; i<maxline+3; i++)
				{
					lines.Append("行" + i + "\n");
				}
				Append(writer, lines.ToString());
				Call(form, "tmrMain_Tick", null);
			}
			ArrayList artext = (ArrayList)Get(form, "artext");
			Assert.Equal(maxline, artext.Count);
			Assert.Equal("行" + (maxline+2), artext[artext.Count-2]);

			Bitmap frame = (Bitmap)Get(form, "offBmp");
			// Nothing is drawn in the bottom-right corner, so it stays fully transparent, while
			// the first text row within 100 columns must contain an opaque, strongly green pixel.
			Assert.Equal(0, frame.GetPixel(frame.Width-1, frame.Height-1).A);
			float fontHeight = (float)Get(form, "fontHeight");
			bool lime = false;
			for(int x=0; x<100 && !lime; x++)
			{
				for(int y=0; y<fontHeight && !lime; y++)
				{
					Color c = frame.GetPixel(x, y);
					lime = c.A == 255 && c.G > 200;
				}
			}
			Assert.True(lime);
			form.Close();
			File.Delete(path);
		}

		[Fact]
		public void LongFileOpensOnItsEnd()
		{
			string path = Path.GetTempFileName();
			File.WriteAllText(path, "START\n" + new string('x', 10000) + "\nEND");
			FrmMain form = Open(path);
			Call(form, "tmrMain_Tick", null);

			ArrayList artext = (ArrayList)Get(form, "artext");
			// The expected result is the last rewindsize bytes: the trailing LF plus END take 4
			// bytes, leaving rewindsize − 4 x's as a cut first line, and START never appears.
			Assert.Equal(new object[]{new string('x', (int)Get(form, "rewindsize") - 4), "END"}, artext.ToArray());
			form.Close();
			File.Delete(path);
		}

		[Fact]
		public void TrayMenuSetsOpacityAndPeriodTogglesAndExits()
		{
			string path = Path.GetTempFileName();
			FrmMain form = Open(path);

			Call(form, "menuT_Click", Get(form, "menuT50"));
			Assert.Equal(0.5, (double)Get(form, "op"));
			Call(form, "menuP_Click", Get(form, "menuP100"));
			Assert.Equal(100, ((Timer)Get(form, "tmrMain")).Interval);

			Call(form, "nIconMain_DoubleClick", null);
			Assert.False(form.Visible);
			Call(form, "nIconMain_DoubleClick", null);
			Assert.True(form.Visible);

			// The reader and icon are taken before exit so they can still be checked after the
			// form is disposed.
			StreamReader reader = (StreamReader)Get(form, "m_sr");
			NotifyIcon icon = (NotifyIcon)Get(form, "nIconMain");
			Call(form, "menuExit_Click", Get(form, "menuExit"));
			Assert.True(form.IsDisposed);
			Assert.Throws<ObjectDisposedException>(() => reader.ReadToEnd());
			Assert.False(icon.Visible);
			File.Delete(path);
		}
	}
}
