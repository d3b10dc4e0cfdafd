/*
 * Tests auto-scrolling canvases from an embedded skin, skin loading from a file and its errors,
 * and the ScrollBar widget's own painting and input. In the first test a "list" canvas sits inside
 * a "page" canvas, and each has a child ScrollBar whose Range and Coverage follow content and view
 * size. Position is a fraction from 0 to 1, and the wheel moves the innermost scrolling canvas
 * under the pointer. The last test works from a 176-pixel track: a thumb covering a quarter of it
 * is 44 pixels tall, which leaves 132 pixels of travel.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Xunit;

namespace Sony.RaldaVo.TextGen.CoreUI.Tests
{
	public class ScrollTests
	{
		[Fact]
		public void AutoScrollSkin()
		{
			using (TestForm form = new TestForm())
			{
				Probe w = new Probe("w", 20, 20, 150, 160, String.Empty);
				// The resource is named relative to the ScrollTests type; SkinFromFile passes null
				// to read from a path instead.
				w.LoadSkin(typeof(ScrollTests), "Data.scroll.xml", "skin");
				form.Host.Add(w);
				using (Bitmap b = form.Paint())
				{
					Assert.Equal(Color.Red.ToArgb(), b.GetPixel(30, 40).ToArgb());
					Assert.Equal(Color.Green.ToArgb(), b.GetPixel(30, 100).ToArgb());
				}
				CanvasNode list = (CanvasNode)w.Skin.FindChildById("list");
				CanvasNode page = (CanvasNode)w.Skin.FindChildById("page");
				ScrollBar listBar = (ScrollBar)list.FindChildById("scrollbar");
				ScrollBar pageBar = (ScrollBar)page.Children.Find(n => n.Id == "scrollbar");
				Assert.True(listBar.Visible);
				Assert.True(pageBar.Visible);
				// The list's content is 200 high in a view of 100, and the page's is 220 in 160.
				Assert.Equal(200, listBar.Range);
				Assert.Equal(100, listBar.Coverage);
				Assert.Equal(220, pageBar.Range);
				Assert.Equal(160, pageBar.Coverage);

				// the wheel goes to the innermost scrolling canvas under the pointer, or a ScrollBar
				form.Down(30, 100);
				form.Wheel(30, 100, -120);
				form.Up(30, 100);
				Assert.Equal(0, listBar.Position);
				form.Wheel(30, 100, -120);
				double at = listBar.Position;
				Assert.True(at > 0.2);
				// items scrolled out of the list are clipped away
				Assert.Same(w, form.Host.FindWidget(30, 25));
				using (Bitmap b = form.Paint())
					Assert.Equal(Color.White.ToArgb(), b.GetPixel(30, 25).ToArgb());
				// A turn over the list's bar scrolls the list further and leaves the page alone.
				form.Wheel(114, 60, -120);
				Assert.True(listBar.Position > at);
				Assert.Equal(0, pageBar.Position);

				// Showing the last item scrolls the list to its end, where i3 lies at 30,90.
				Widget.ScrollToShow(list.FindChildById("i3"));
				Assert.Equal(1, listBar.Position);
				Assert.Equal("i3", form.Host.FindWidget(30, 90).Id);

				// 30,170 lies in the page below the list, so the page scrolls while the list stays
				// at 1.
				form.Wheel(30, 170, -120);
				Assert.True(pageBar.Position > 0);
				Assert.Equal(1, listBar.Position);

				// content that fits hides the bar; a frozen canvas keeps still
				list.FindChildById("i3").Parent.RemoveChildById("i3");
				list.FindChildById("i2").Parent.RemoveChildById("i2");
				form.Paint();
				Assert.False(listBar.Visible);
				// i0 sits at y 40, shifted up by Position times the page's scroll span, 220 - 160
				// = 60.
				Assert.Equal("i0", form.Host.FindWidget(30, 40 - (int)(pageBar.Position * 60)).Id);
				// Freezing hides the page's bar, and later wheel turns leave its position
				// unchanged.
				Widget.FreezeAutoScroll(page);
				Assert.False(pageBar.Visible);
				at = pageBar.Position;
				form.Wheel(30, 170, -120);
				Assert.Equal(at, pageBar.Position);
			}
		}

		[Fact]
		public void SkinFromFile()
		{
			string path = Path.GetTempFileName();
			try
			{
				File.WriteAllText(path, "<CanvasNode Fill=\"Navy\" />");
				using (TestForm form = new TestForm())
				{
					Probe w = new Probe("w", 20, 20, 50, 50, String.Empty);
					w.LoadSkin(null, path, "skin");
					form.Host.Add(w);
					using (Bitmap b = form.Paint())
						Assert.Equal(Color.Navy.ToArgb(), b.GetPixel(30, 30).ToArgb());

					// A missing path throws and leaves the loaded skin unchanged for the next
					// check.
					Assert.Throws<FileNotFoundException>(() => w.LoadSkin(null, path + ".none", "skin"));
					File.WriteAllText(path, "<CanvasNode><CanvasNode AutoScroll=\"true\"><Box><ContentRectangle /></Box></CanvasNode></CanvasNode>");
					// An auto-scroll canvas with an empty content rectangle is rejected with this
					// message.
					Assert.Equal("Autoscroll canvases must have defined widths", Assert.Throws<Exception>(() => w.LoadSkin(null, path, "skin")).Message);
				}
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void ScrollBarInput()
		{
			using (TestForm form = new TestForm())
			{
				ScrollBar sb = new ScrollBar("s", true);
				int changes = 0;
				// Setting Range, Coverage and Position each raise Changed once, 3 in all.
				sb.Changed += s => changes++;
				form.Host.Add(sb);
				sb.Range = 400;
				sb.Coverage = 100;
				sb.Position = 0.5;
				Assert.Equal(3, changes);
				// the bar covers a quarter of the 176-pixel track, halfway down
				using (Bitmap b = form.Paint())
				{
					// The arrow at the top, the track at 76 and 124, and the thumb at 80 and 120,
					// a thumb 44 pixels tall around the middle.
					Assert.Equal(Color.FromArgb(0xB0, 0xB0, 0xB0).ToArgb(), b.GetPixel(5, 5).ToArgb());
					Assert.Equal(Color.FromArgb(0xE4, 0xE4, 0xE4).ToArgb(), b.GetPixel(5, 76).ToArgb());
					Assert.Equal(Color.FromArgb(0x99, 0x99, 0x99).ToArgb(), b.GetPixel(5, 80).ToArgb());
					Assert.Equal(Color.FromArgb(0x99, 0x99, 0x99).ToArgb(), b.GetPixel(5, 120).ToArgb());
					Assert.Equal(Color.FromArgb(0xE4, 0xE4, 0xE4).ToArgb(), b.GetPixel(5, 124).ToArgb());
				}

				// an arrow moves 20 pixels, and again while held
				form.Move(5, 5);
				form.Down(5, 5);
				// A press on the top arrow steps back 20 of the 132 pixels of travel: 0.5 - 20/132
				// ≈ 0.348.
				Assert.Equal(0.5 - 20 / 132.0, sb.Position, 6);
				TestForm.Pump(600);
				double held = sb.Position;
				// Held for 600 ms, the arrow repeats, moving beyond a second 20-pixel step.
				Assert.True(held < 0.5 - 40 / 132.0);
				form.Up(5, 5);
				TestForm.Pump(300);
				// After the release the position no longer changes.
				Assert.Equal(held, sb.Position);

				// the track pages by the bar's height
				sb.Position = 0;
				form.Down(5, 150);
				form.Up(5, 150);
				// A press on the track below the thumb pages by the thumb's 44 pixels: 0 becomes
				// 44/132 = 1/3.
				Assert.Equal(44 / 132.0, sb.Position, 6);

				// the thumb follows a drag; Escape puts it back
				form.Down(5, 80);
				form.Move(5, 90);
				form.Move(5, 113);
				// A drag from 80 to 113 is 33 pixels, so the thumb moves from 44 to 77 pixels:
				// 77/132.
				Assert.Equal(77 / 132.0, sb.Position, 6);
				form.Key(Keys.Escape);
				// Escape restores the position the drag started from.
				Assert.Equal(44 / 132.0, sb.Position, 6);
				form.Up(5, 113);

				// more content keeps the view where it was
				sb.Range = 500;
				// The offset 44/132 × (400 - 100) = 100 pixels is kept, and 100 / (500 - 100)
				// gives 0.25.
				Assert.Equal(0.25, sb.Position, 6);

				// a range equal to the coverage leaves nothing to scroll, and the bar still paints
				sb.Position = 0;
				sb.Coverage = 400;
				sb.Range = 400;
				// With coverage equal to range there is no travel, and the position stays at 0.
				Assert.Equal(0, sb.Position);
				form.Paint().Dispose();
			}
		}
	}
}
