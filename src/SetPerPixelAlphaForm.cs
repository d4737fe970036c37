/*
 * Puts a 32-bit ARGB bitmap on screen as a layered form's whole image, so each pixel's own alpha
 * decides how much of the desktop shows through. SetAlphaKey changes the bitmap in place by giving
 * exact key colours a new alpha. SetBitmap then passes the bitmap to UpdateLayeredWindow through a
 * memory device context and releases the GDI handles it created. The two methods share no state,
 * so SetAlphaKey must run before SetBitmap for its change to appear.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ULWLib
{
	/// <summary>
	/// UpdateLayeredWindow lib: shows a per-pixel-alpha bitmap on a WS_EX_LAYERED form.
	/// </summary>
	public class SetPerPixelAlphaForm
	{
		/// <summary>
		/// The blend uses source-over, takes alpha per pixel from the source, and ULW_ALPHA selects
		/// the blend function instead of a colour key.
		/// </summary>
		private const byte AC_SRC_OVER = 0x00;
		private const byte AC_SRC_ALPHA = 0x01;
		private const int ULW_ALPHA = 0x00000002;

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		private struct BLENDFUNCTION
		{
			public byte BlendOp;
			public byte BlendFlags;
			public byte SourceConstantAlpha;
			public byte AlphaFormat;
		}

		[DllImport("user32.dll")]
		private static extern IntPtr GetDC(IntPtr hWnd);
		[DllImport("user32.dll")]
		private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
		[DllImport("user32.dll")]
		private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref Point pptDst, ref Size psize, IntPtr hdcSrc, ref Point pptSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);
		[DllImport("gdi32.dll")]
		private static extern IntPtr CreateCompatibleDC(IntPtr hDC);
		[DllImport("gdi32.dll")]
		private static extern bool DeleteDC(IntPtr hdc);
		[DllImport("gdi32.dll")]
		private static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);
		[DllImport("gdi32.dll")]
		private static extern bool DeleteObject(IntPtr hObject);

		/// <summary>
		/// Pixels whose ARGB value equals colors[i] get the alpha alphas[i]; the others stay as they are.
		/// </summary>
		public static void SetAlphaKey(Bitmap bmp, uint[] colors, byte[] alphas)
		{
			BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
			// Format32bppArgb has four bytes per pixel, so one int holds one pixel as 0xAARRGGBB.
			int[] pixels = new int[bmp.Width * bmp.Height];
			Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
			for(int p=0; p<pixels.Length; p++)
			{
				// The first matching key wins, and alphas is read at the same index: key
				// 0xff0000ff with alpha 0 gives 0x000000ff.
				for(int i=0; i<colors.Length; i++)
				{
					if((uint)pixels[p] == colors[i])
					{
						pixels[p] = (int)((colors[i] & 0x00ffffff) | ((uint)alphas[i] << 24));
						break;
					}
				}
			}
			Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
			bmp.UnlockBits(data);
		}

		/// <summary>
		/// Shows bitmap as the layered form's image, its whole alpha scaled by opacity.
		/// </summary>
		public static void SetBitmap(Form form, Bitmap bitmap, byte opacity)
		{
			IntPtr screenDc = GetDC(IntPtr.Zero);
			IntPtr memDc = CreateCompatibleDC(screenDc);
			IntPtr hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
			IntPtr oldBitmap = SelectObject(memDc, hBitmap);

			Size size = bitmap.Size;
			Point pointSource = new Point(0, 0);
			Point topPos = new Point(form.Left, form.Top);
			BLENDFUNCTION blend = new BLENDFUNCTION();
			blend.BlendOp = AC_SRC_OVER;
			blend.BlendFlags = 0;
			// This scales every pixel's alpha: 255 keeps the bitmap's own alpha, and 128 halves
			// it.
			blend.SourceConstantAlpha = opacity;
			blend.AlphaFormat = AC_SRC_ALPHA;

			// The window stays at its current top-left corner and takes the bitmap's size; colour
			// key 0 is ignored under ULW_ALPHA.
			UpdateLayeredWindow(form.Handle, screenDc, ref topPos, ref size, memDc, ref pointSource, 0, ref blend, ULW_ALPHA);

			ReleaseDC(IntPtr.Zero, screenDc);
			// The old bitmap is selected back first, because a bitmap still selected into a DC
			// should not be deleted.
			SelectObject(memDc, oldBitmap);
			DeleteObject(hBitmap);
			DeleteDC(memDc);
		}
	}
}
