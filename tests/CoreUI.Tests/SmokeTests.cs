using System.Drawing;
using Xunit;

namespace Sony.RaldaVo.TextGen.CoreUI.Tests
{
	public class SmokeTests
	{
		[Fact]
		public void ScrollBarPaints()
		{
			using (TestForm form = new TestForm())
			{
				ScrollBar sb = new ScrollBar("s", true);
				form.Host.Add(sb);
				form.Host.Refresh();
				using (Bitmap b = form.Paint())
					Assert.Equal(Color.FromArgb(0xB0, 0xB0, 0xB0).ToArgb(), b.GetPixel(5, 5).ToArgb());
			}
		}
	}
}
