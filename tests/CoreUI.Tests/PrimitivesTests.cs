using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CorePrimitives;
using Xunit;

namespace Sony.RaldaVo.TextGen.CoreUI.Tests
{
	public class PrimitivesTests
	{
		[Fact]
		public void DataBindingPathFormsAndConversion()
		{
			CanvasNode c = new CanvasNode();
			c.AddEffect("Opacity", null);
			bool failed;
			DataBinding.SetProperty(c, "Visible", 0.0, out failed);
			Assert.False(c.Visible);
			DataBinding.SetProperty(c, "AnimationTransform.Offset.Y", 5.0, out failed);
			Assert.Equal(5f, c.AnimationTransform.Offset.Y);
			DataBinding.SetProperty(c, "Effects.[\"Opacity\"].Value", "0.25", out failed);
			Assert.Equal(0.25, DataBinding.GetProperty(c, "Effects[\"Opacity\"].Value"));
			Assert.False(failed);
			Assert.Equal(1.5, DataBinding.GetProperty(new Sample(), "Items.[1].Value", typeof(double)));

			DataBinding.SetProperty(c, "Visible", "maybe", out failed);
			Assert.True(failed);
			Assert.False(c.Visible);
		}

		[Fact]
		public void TagsMatchEachPart()
		{
			Tags t = new Tags("hover.bar_hover.x");
			Assert.True(t.Contains("x.hover"));
			Assert.False(t.Contains("x.y"));
			Assert.False(t.Contains(""));
			Assert.Equal(2, t.CountMatchingTags("x.y.hover.x"));
			t.RemoveTags("x.y");
			Assert.Equal("hover.bar_hover", t.ToString());
		}

		[Fact]
		public void MacroNotSetSentinelIsNaN()
		{
			Assert.True(Macro.IsNaN(-9.999999999999998e+14));
			Assert.True(Macro.IsNaN(double.NaN));
			Assert.False(Macro.IsNaN(-9.99e14));
			Assert.False(Macro.IsNaN(0));
		}
	}
}
