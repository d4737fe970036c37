/*
 * Checks that SetAlphaKey rewrites only the alpha of pixels exactly matching a key colour and
 * leaves other pixels untouched.
 */
using System.Drawing;
using System.Drawing.Imaging;
using ULWLib;
using Xunit;

namespace Console.Tests
{
	public class SetPerPixelAlphaFormTests
	{
		[Fact]
		public void SetAlphaKeyChangesOnlyTheKeyedColour()
		{
			Bitmap bmp = new Bitmap(2, 1, PixelFormat.Format32bppArgb);
			bmp.SetPixel(0, 0, Color.Blue);
			bmp.SetPixel(1, 0, Color.Red);

			SetPerPixelAlphaForm.SetAlphaKey(bmp, new uint[]{0xff0000ff}, new byte[]{0});

			// Opaque blue 0xff0000ff with alpha 0 keeps its RGB and becomes 0x000000ff.
			Assert.Equal(0x000000ff, bmp.GetPixel(0, 0).ToArgb());
			Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(1, 0).ToArgb());
		}
	}
}
