/*
 * Tests how StyleSheet loads sheets from an embedded resource or from XML text, expands nested
 * sheet references, matches class and id selector patterns, applies styles and skins, builds
 * widgets through their constructors and resolves display names. Sample, Inner and Mode supply
 * Display-attributed data, and StylePanel and SkinWidget are widget classes for the sheets to
 * select. Each test builds its own sheet and widget tree, so the tests share no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CorePrimitives;
using Xunit;

namespace Sony.RaldaVo.TextGen.CoreUI.Tests
{
	public class Inner
	{
		[Display("Grp", "Val")]
		public double Value { get; set; } = 1.5;
	}

	public class Sample
	{
		[Display("Cat", "Size")]
		public double Size { get; set; } = 2.5;

		/// <summary>
		/// An empty display name: in CreateWidgetsByTagBindingAndDisplayName the label made for
		/// Inner is dropped because of it.
		/// </summary>
		[Display("")]
		public Inner Inner { get; } = new Inner();

		/// <summary>
		/// Two entries, so the path "Items[1]" resolves; Items has no Display attribute, so its
		/// name comes back as "_Items[1]".
		/// </summary>
		public List<Inner> Items { get; } = new List<Inner> { new Inner(), new Inner() };
	}

	/// <summary>
	/// Only Fast has a display name, so the enum dictionary falls back to the member name "Slow"
	/// for Slow.
	/// </summary>
	public enum Mode { [Display("Quick")] Fast, Slow }

	public class StylePanel : Widget { }

	public class SkinWidget : Widget
	{
		/// <summary>
		/// Holds the constructor arguments, so a test can check which constructor CreateWidget
		/// chose and that it passed the sheet, the style's skin and the data type.
		/// </summary>
		public object[] Args;

		public SkinWidget(StyleSheet stylesheet, string skin, Type type)
		{
			Args = new object[] { stylesheet, skin, type };
		}
	}

	public class StyleSheetTests
	{
		internal const string Nested = "#Data.style_nested.xml > Sony.RaldaVo.TextGen.CoreUI.Tests.StyleSheetTests, CoreUI.Tests";

		internal static StyleSheet Sheet(string body, out Stream stream)
		{
			// The root declares the xsi and xsd prefixes so that the xsi:type='xsd:string'
			// attributes written by Prop resolve.
			stream = new MemoryStream(Encoding.UTF8.GetBytes("<StyleSheet xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema'>" + body + "</StyleSheet>"));
			// StreamSheetExpandsNestedReferences expects the stream to be unreadable once this
			// returns.
			return StyleSheet.Deserialize(stream, true);
		}

		internal static string Prop(string target, string type, string data)
		{
			// Values are concatenated unescaped, so target, type and data must hold no quote or
			// '<'; a dotted target names a nested property path.
			return "<property target='" + target + "'><data xsi:type='" + type + "'>" + data + "</data></property>";
		}

		[Fact]
		public void ResourceSheetCreatesStyledWidgetsOnAHost()
		{
			StyleSheet ss = StyleSheet.Deserialize(typeof(StyleSheetTests), "Data.style.xml");
			using (TestForm form = new TestForm(null, ss))
			{
				StylePanel panel = new StylePanel();
				Widget plain = new Widget();
				form.Host.Add(panel);
				form.Host.Add(plain);
				List<Widget> list = new List<Widget>();
				// The factory always answers Widget; -1 is the index argument, and the Size
				// property of a fresh Sample is the data to edit.
				ss.CreateWidgets(list, panel, -1, (t, w) => typeof(Widget), new Sample(), typeof(Sample).GetProperty("Size"), null, null);

				// the nested sheet's control elements: made last first, placed in the sheet's order
				Assert.Equal(2, list.Count);
				TestEditor editor = (TestEditor)list[0];
				Assert.Equal("Size", list[1].TooltipText);
				// The list holds the editor first, but the children stand in the sheet's order,
				// label before editor.
				Assert.Equal(new[] { "label_Size", "_Size" }, panel.Children.FindAll(n => n is Widget).ConvertAll(n => n.Id));
				Assert.Equal(2.5, editor.AttachedProperty);
				Assert.Equal("Red", editor.Fill);
				Assert.Equal("edit", editor.TooltipText);
				Assert.Equal("White", editor.Skin.Fill);
				Assert.Equal(12.0, editor.EmSize);

				// the nested styles hold only under the referencing class
				ss.CreateWidgets(list, plain, -1, (t, w) => typeof(Widget), new Sample(), typeof(Sample).GetProperty("Size"), null, null);
				Assert.Equal(2, list.Count);
			}
		}

		[Fact]
		public void StreamSheetExpandsNestedReferences()
		{
			Stream stream;
			StyleSheet ss = Sheet("<style class='*Zed|*StylePanel'>" + Prop("StyleSheet", "xsd:string", Nested) + "</style>"
				+ "<style>" + Prop("StyleSheet", "xsd:string", "#Data.style_nested.xml") + "</style>", out stream);

			Assert.False(stream.CanRead);
			// a malformed reference is passed over
			Assert.Equal(5, ss.StyleElements.Count);
			// The nested element's class is prefixed with the referencing style's class in
			// parentheses, joined by ~>, which matches any ancestor.
			Assert.Equal("(*Zed|*StylePanel)~>*TestEditor", ss.StyleElements[3].Class);
			Assert.Equal("Data.style_nested.xml", ss.StyleElements[3].OriginalStyleSheetPath);

			StylePanel panel = new StylePanel();
			Widget plain = new Widget();
			TestEditor inPanel = new TestEditor();
			TestEditor outside = new TestEditor();
			panel.Add(inPanel);
			plain.Add(outside);
			ss.ApplyStyleSheet(panel, inPanel);
			ss.ApplyStyleSheet(plain, outside);
			Assert.Equal("Red", inPanel.Fill);
			// outside's parent is a plain Widget, so the nested Fill style does not reach it.
			Assert.Equal(String.Empty, outside.Fill);
		}

		[Fact]
		public void SelectorPatterns()
		{
			StylePanel panel = new StylePanel();
			panel.Id = "p";
			CanvasNode canvas = new CanvasNode("c");
			Widget mid = new Widget();
			mid.Id = "m";
			panel.Add(canvas);
			canvas.Add(mid);

			// mid stands as the parent of the candidate, which is of type Widget with id "x";
			// mid's own parent is the canvas, and the panel is one level further up.
			Func<string, string, bool> match = (c, i) => new StyleSheet.Element(c, i).IsMatch(mid, typeof(Widget), "x");
			Assert.True(match("Sony.RaldaVo.TextGen.CoreUI.Widget", "x"));
			Assert.False(match("Widget", ""));
			Assert.True(match("*Widget", "*"));
			Assert.True(match("Sony.*", ""));
			Assert.True(match("*Wid*", ""));
			Assert.False(match("*Widget", "y"));
			Assert.True(match("$*CanvasNode", ""));
			Assert.False(match("$*Widget", ""));
			// -> needs the direct parent, and here the parent mid has id m; "*StylePanel->*Widget"
			// fails because the panel is two levels up, while ~> succeeds.
			Assert.True(match("*Widget->*Widget", "m->x"));
			Assert.False(match("*StylePanel->*Widget", ""));
			Assert.False(match("", "p->x"));
			Assert.True(match("*StylePanel~>*Widget", "p~>x"));
			Assert.False(match("*Zed~>*Widget", ""));
			Assert.True(match("*Zed|*Widget", "y|x"));
			Assert.False(match("*Zed|*Node", ""));
			Assert.True(match("(*Zed|*Widget)->*Widget", ""));
			Assert.False(match("(*Zed|*StylePanel)->*Widget", ""));
			Assert.True(match("(*Zed|*StylePanel)~>(*Widget|*Zed)", ""));
			// a group before | is an alternative of its own
			Assert.True(match("(*Zed)|*Widget", ""));
			Assert.False(match("(*Zed)|*Node", ""));
			Assert.False(match("(*Zed|*Node)|*Zed", ""));
			Assert.False(match("(*Zed->*Widget)|*Node", ""));
			Assert.False(match("", "(panel_b->editor_*)|nothing"));
			Assert.ThrowsAny<Exception>(() => match("(*Zed", ""));
			// A single '>' is no operator, and an unclosed group throws.
			Assert.ThrowsAny<Exception>(() => match("*Zed>*Widget", ""));
		}

		[Fact]
		public void LaterStylesWinAndGetSkin()
		{
			Stream stream;
			StyleSheet ss = Sheet("<style class='*Widget'>" + Prop("Skin", "xsd:string", "a.xml") + Prop("TooltipText", "xsd:string", "first") + Prop("HoverDelay", "xsd:double", "0.5")
				+ "<property target='Box.ContentRectangle.Width'><data xsi:type='LayoutValue' Value='30' Unit='Pixel'/></property></style>"
				+ "<style id='w'>" + Prop("Skin", "xsd:string", "b.xml") + Prop("TooltipText", "xsd:string", "second") + Prop("OverlayRectangle", "LayoutRectangle", "") + Prop("Box.ContentRectangle", "LayoutRectangle", "") + "</style>"
				+ "<style id='v'>" + Prop("Fill", "xsd:string", "Blue") + "</style>"
				+ "<style class='*Widget' control='auto'>" + Prop("Fill", "xsd:string", "Green") + "</style>", out stream);
			Widget w = new Widget();
			w.Id = "w";
			// Styles matching class *Widget or id w apply in sheet order, so the id style's
			// "second" replaces "first"; the style with a control attribute does not set Fill.
			ss.ApplyStyleSheet(null, w);

			Assert.Equal("second", w.TooltipText);
			Assert.Equal(0.5, w.HoverDelay);
			// layout data is set
			Assert.NotNull(w.OverlayRectangle);
			// a dotted target is applied unless each of its parts was: Width was not
			Assert.Equal(30, w.Box.ContentRectangle.Width.Value);
			Assert.Equal(String.Empty, w.Fill);
			// GetSkin returns the skin of the last matching style: the id w style gives b.xml, id
			// v falls back to the class style's a.xml, and CanvasNode matches nothing.
			Assert.Equal("b.xml", ss.GetSkin(null, typeof(Widget), "w"));
			Assert.Equal("a.xml", ss.GetSkin(null, typeof(Widget), "v"));
			Assert.Equal(String.Empty, ss.GetSkin(null, typeof(CanvasNode), "v"));
		}

		[Fact]
		public void CreateWidgetPicksEachConstructor()
		{
			Stream stream;
			StyleSheet ss = Sheet("<style class='*SkinWidget'>" + Prop("Skin", "xsd:string", "s.xml") + "</style><emsize>7</emsize>", out stream);
			List<string> log = new List<string>();
			Widget parent = new Widget();
			parent.Add(new Widget());

			// Passing false here gives ReadProtect true, and <emsize> sets EmSize to 7; the
			// callback gets the widget and the trailing arguments, so it logs "a!".
			SkinWidget a = (SkinWidget)ss.CreateWidget(null, -1, typeof(SkinWidget), null, "P", typeof(int), false, "a", null, null, (w, args) => log.Add(w.Id + args[0]), "!");
			Assert.Equal(new object[] { ss, "s.xml", typeof(int) }, a.Args);
			Assert.True(a.ReadProtect);
			Assert.Equal(7.0, a.EmSize);
			Assert.Equal(new[] { "a!" }, log);

			// Widget has no (StyleSheet, string, Type) constructor, so a plain Widget is made and
			// inserted at index 0 of the parent.
			Widget b = ss.CreateWidget(parent, 0, typeof(Widget), null, "P", typeof(int), true, "b", null);
			Assert.Equal(typeof(Widget), b.GetType());
			Assert.False(b.ReadProtect);
			Assert.Equal("b", parent.Children[0].Id);

			Sample data = new Sample();
			// TestEditor receives the sheet, the property name as its binding and the data object.
			TestEditor e = (TestEditor)ss.CreateWidget(null, -1, typeof(TestEditor), data, "Size", typeof(double), true, "e", null);
			Assert.Same(ss, e.StyleSheet);
			Assert.Equal("Size", e.Binding);
			Assert.Same(data, e.DataContext);
		}

		[Fact]
		public void CreateWidgetsByTagBindingAndDisplayName()
		{
			Stream stream;
			StyleSheet ss = Sheet("<style class='*Inner' control='auto' tag='label'><binding target='TooltipText' source='_displayname_'/></style>"
				+ "<style class='*Inner' control='Sony.RaldaVo.TextGen.CoreUI.Widget, CoreUI' tag='edit'/>"
				+ "<style class='*Inner' control='Sony.RaldaVo.TextGen.CoreUI.Widget, CoreUI' tag='none'/>"
				+ "<style class='*Inner' control='' tag='none'/>"
				+ "<style class='*Inner' control='Sony.RaldaVo.TextGen.CoreUI.Tests.SkinWidget, CoreUI.Tests' tag='edit'><binding target='HoverDelay' source='Value'/></style>"
				+ "<style class='*Other' control='auto' tag='x'/>", out stream);
			List<string> factory = new List<string>();
			List<Widget> list = new List<Widget>();
			Widget parent = new Widget();
			// The factory is called once, for the auto label, with Inner and false; later styles
			// for the same tag replace earlier ones, so edit ends up a SkinWidget.
			ss.CreateWidgets(list, parent, -1, (t, w) => { factory.Add(t.Name + w); return typeof(Widget); }, new Sample(), typeof(Sample).GetProperty("Inner"), null, null);

			// the label was made, then dropped for its empty display name
			Assert.Equal(new[] { "InnerFalse" }, factory);
			Assert.Equal(new[] { "edit_Inner" }, list.ConvertAll(w => w.Id));
			Assert.Equal(new[] { "edit_Inner" }, parent.Children.ConvertAll(n => n.Id));
			SkinWidget edit = (SkinWidget)list[0];
			Assert.Equal(typeof(Inner), edit.Args[2]);
			Assert.True(edit.ReadProtect);
			// The binding copies Inner.Value, 1.5, into HoverDelay.
			Assert.Equal(1.5, edit.HoverDelay);
		}

		[Fact]
		public void DisplayNames()
		{
			Sample s = new Sample();
			Assert.Equal("Size", StyleSheet.GetDisplayName(s, "Size"));
			Assert.Equal("_Items[1]", StyleSheet.GetDisplayName(s, "Items[1]"));
			Assert.Equal("Cat.Size", StyleSheet.GetFullDisplayName(s, "Size", true));
			// Each Display-attributed segment adds group and name when the flag is true, and only
			// the name when it is false.
			Assert.Equal("_Items[1].Grp.Val", StyleSheet.GetFullDisplayName(s, "Items[1].Value", true));
			Assert.Equal("_Items[1].Val", StyleSheet.GetFullDisplayName(s, "Items[1].Value", false));

			Dictionary<object, string> names = StyleSheet.CreateEnumDisplayNameDictionary(Mode.Slow);
			Assert.Equal(2, names.Count);
			Assert.Equal("Quick", names[Mode.Fast]);
			Assert.Equal("Slow", names[Mode.Slow]);
			// A value that is not an enum throws NotSupportedException.
			Assert.Throws<NotSupportedException>(() => StyleSheet.CreateEnumDisplayNameDictionary(3));
		}
	}
}
