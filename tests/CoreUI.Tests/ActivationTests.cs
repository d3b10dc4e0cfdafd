/*
 * Drives a skinned widget through activation-tag toggles, mouse moves and a direct visibility
 * animation, and checks node visibility and painted pixels on a test form. Each test builds a
 * fresh form and loads the same skin through Skinned. Timed fades are awaited with Soon, which
 * pumps the message loop, so a hide is only asserted after the host's timer has advanced the
 * timeline. Pixel paints the whole form and reads one ARGB value, so colour checks follow the
 * rendering rather than the node flags.
 */
using System;
using System.Drawing;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CoreGraphics.Timeline;
using Xunit;

namespace Sony.RaldaVo.TextGen.CoreUI.Tests
{
	/// <summary>
	/// Skin nodes shown and hidden by activation tags on the host's timeline (Data/tags.xml:
	/// a red "a" and a delayed blue "d" tagged x, "b" tagged y, "h" tagged w_hover, "p" pressed).
	/// </summary>
	public class ActivationTests
	{
		/// <summary>
		/// Color.ToArgb returns a signed int, so unchecked lets the 0xFF alpha byte wrap into the
		/// sign bit for the comparison.
		/// </summary>
		private const int Red = unchecked((int)0xFFFF0000);
		private const int Blue = unchecked((int)0xFF0000FF);
		private const int White = unchecked((int)0xFFFFFFFF);

		/// <summary>
		/// Adding the widget to the host and refreshing before returning means the skin's nodes are
		/// laid out and paintable by the time a test first toggles tags.
		/// </summary>
		private static Widget Skinned(TestForm form)
		{
			Widget w = new Widget();
			w.Id = "w";
			w.LoadSkin(typeof(ActivationTests), "Data.tags.xml", "skin");
			form.Host.Add(w);
			form.Host.Refresh();
			return w;
		}

		private static bool Shown(Widget w, string id)
		{
			return w.Skin.FindChildById(id).Visible;
		}

		// Runs the message loop (the host's timer ticks the timeline) until the condition holds.
		private static bool Soon(Func<bool> condition)
		{
			// This runs at most 200 pumps of 10 ms, about two seconds; the final re-check lets a
			// condition that turns true on the last pump still pass.
			for (int i = 0; i < 200 && !condition(); i++)
				TestForm.Pump(10);
			return condition();
		}

		private static int Pixel(TestForm form, int x, int y)
		{
			using (Bitmap b = form.Paint())
				return b.GetPixel(x, y).ToArgb();
		}

		[Fact]
		public void ToggleShowsTaggedNodesAtOnceAndHidesThemAfterFadeOut()
		{
			using (TestForm form = new TestForm())
			{
				Widget w = Skinned(form);
				// Showing is immediate: the red node paints at (5,5) with no pumping, while "b",
				// tagged y, stays hidden.
				w.ToggleActivationTags("x", true);
				Assert.Equal(Red, Pixel(form, 5, 5));
				Assert.False(Shown(w, "b"));

				// Hiding is not immediate: "a" stays visible right after the toggle and only goes
				// once the fade has run.
				w.ToggleActivationTags("x", false);
				Assert.True(Shown(w, "a"));
				Assert.True(Soon(() => !Shown(w, "a")));
				Assert.Equal(White, Pixel(form, 5, 5));
			}
		}

		[Fact]
		public void HoverDelayAndPersistDelayTheChange()
		{
			using (TestForm form = new TestForm())
			{
				Widget w = Skinned(form);
				w.ToggleActivationTags("x", true);
				// The delayed "d" is still white at (25,5) at once, and is blue only after 250 ms
				// of pumping.
				Assert.Equal(White, Pixel(form, 25, 5));
				TestForm.Pump(250);
				Assert.Equal(Blue, Pixel(form, 25, 5));

				// The hide is delayed as well, so blue remains right after the toggle.
				w.ToggleActivationTags("x", false);
				Assert.Equal(Blue, Pixel(form, 25, 5));
				Assert.True(Soon(() => !Shown(w, "d")));
			}
		}

		[Fact]
		public void NestedWidgetsKeepTheirTagsAndDisabledAnimationsSwitchAtOnce()
		{
			using (TestForm form = new TestForm())
			{
				Widget w = Skinned(form);
				Widget inner = new Widget();
				inner.LoadSkin(typeof(ActivationTests), "Data.tags.xml", "skin");
				w.Skin.Add(inner);

				// Tags toggled on the outer widget do not reach the nested widget's node with the
				// same id.
				w.ToggleActivationTags("x", true);
				Assert.True(Shown(w, "a"));
				Assert.False(Shown(inner, "a"));

				// With animations disabled, both "a" and "d" are hidden at once, with no pumping
				// before the asserts.
				w.DisableAnimations(true);
				w.ToggleActivationTags("x", false);
				Assert.False(Shown(w, "a"));
				Assert.False(Shown(w, "d"));
			}
		}

		[Fact]
		public void AutoHoverAndAutoPressTagsFollowTheMouse()
		{
			using (TestForm form = new TestForm())
			{
				Widget w = Skinned(form);
				// The skin is expected to yield three matches for the string "x.w_hover".
				Assert.Equal(3, w.CountTagMatches("x.w_hover"));

				form.Move(100, 100);
				Assert.True(Shown(w, "h"));
				// Pressing shows "p"; on release "p" fades while hover "h" remains, and only the
				// mouse leave fades "h".
				form.Down(100, 100);
				Assert.True(Shown(w, "p"));
				form.Up(100, 100);
				Assert.True(Soon(() => !Shown(w, "p")));
				Assert.True(Shown(w, "h"));

				form.RaiseMouseLeave();
				Assert.True(Soon(() => !Shown(w, "h")));
			}
		}

		[Fact]
		public void ScrollBarHighlightsTheHoveredPart()
		{
			using (TestForm form = new TestForm())
			{
				ScrollBar sb = new ScrollBar("s", true);
				form.Host.Add(sb);
				form.Host.Refresh();

				// Hovering (5,50) paints the bar 0xFF606060; (5,5) and (5,195) then light the
				// up-arrow and down-arrow hover nodes.
				form.Move(5, 50);
				Assert.Equal(unchecked((int)0xFF606060), Pixel(form, 5, 50));
				form.Move(5, 5);
				Assert.True(sb.Skin.FindChildById("uparrowhover").Visible);
				form.Move(5, 195);
				Assert.True(sb.Skin.FindChildById("downarrowhover").Visible);
				// Moving on lets the earlier bar and up-arrow highlights fade, while the down
				// arrow stays lit until the mouse leaves.
				Assert.True(Soon(() => !sb.Skin.FindChildById("barhover").Visible && !sb.Skin.FindChildById("uparrowhover").Visible));

				form.RaiseMouseLeave();
				Assert.True(Soon(() => !sb.Skin.FindChildById("downarrowhover").Visible));
			}
		}

		[Fact]
		public void ShowingAgainCancelsTheHideAndASlideNotifiesItsEnd()
		{
			using (TestForm form = new TestForm())
			{
				Widget w = Skinned(form);
				// Showing again before the fade ends keeps "a": after 350 ms of pumping it still
				// paints red.
				w.ToggleActivationTags("x", true);
				w.ToggleActivationTags("x", false);
				w.ToggleActivationTags("x", true);
				TestForm.Pump(350);
				Assert.Equal(Red, Pixel(form, 5, 5));

				CanvasNode a = (CanvasNode)w.Skin.FindChildById("a");
				Row ended = null;
				// Hides "a" through an animation with an end callback; once the row is reported,
				// the offset must be y -10 and the node invisible.
				Widget.AnimateVisibilityChange(a, false, 1, 0, 0.05, 0, 10, 0, delegate(Row row) { ended = row; });
				Assert.True(Soon(() => ended != null));
				Assert.Equal(-10f, a.AnimationTransform.Offset.Y);
				Assert.False(a.Visible);
			}
		}
	}
}
