/*
 * Tests editors made by StyleSheet.CreateWidget: binding to a property of a data context, nesting
 * under an outer editor's skin or under the editor itself, full binding paths, the change,
 * change-ex and undo/redo notifications, and skins loaded from a file, from an embedded resource
 * or not at all. TestEditor counts update-only data context changes and exposes the protected
 * notify and undo calls. The results of RaiseEx and Undo are true on the inner editor, which has
 * handlers, and false on the outer one, which has none.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Sony.RaldaVo.TextGen.CorePrimitives;
using Xunit;

namespace Sony.RaldaVo.TextGen.CoreUI.Tests
{
	public class TestEditor : Editor
	{
		public int Updates;

		public TestEditor()
		{
		}

		public TestEditor(StyleSheet stylesheet, string skin)
			: base(stylesheet, skin)
		{
		}

		public override void OnDataContextChange(bool updateOnly)
		{
			// Only update-only calls are counted, which is what ExternalUpdate is expected to
			// cause.
			Updates += updateOnly ? 1 : 0;
			base.OnDataContextChange(updateOnly);
		}

		public void Raise()
		{
			NotifyChange(new ChangeDetails(ChangeDetails.CategoryEnum.OneShot));
		}

		public bool RaiseEx()
		{
			return NotifyChangeEx(this, null, ChangeDetails.Undefined);
		}

		public bool Undo()
		{
			return RequestUndoRedo(this, true);
		}
	}

	public class EditorTests
	{
		[Fact]
		public void NestedEditorsBoundThroughStyleSheetOnAHost()
		{
			StyleSheet ss = StyleSheet.Deserialize(typeof(EditorTests), "Data.style.xml");
			Sample data = new Sample();
			List<string> log = new List<string>();
			using (TestForm form = new TestForm(null, ss))
			{
				// The outer editor binds data.Inner, and the inner one is created in outer's skin
				// bound to Value; its change callback logs the id followed by the category.
				TestEditor outer = (TestEditor)ss.CreateWidget(null, -1, typeof(TestEditor), data, "Inner", typeof(Inner), true, "outer", null);
				form.Host.Add(outer);
				TestEditor inner = (TestEditor)ss.CreateWidget(outer.Skin, -1, typeof(TestEditor), data.Inner, "Value", typeof(double), true, "inner", (e, c) => log.Add(e.Id + c.Category));
				inner.ChangedEx += (e, s, c) => log.Add("ex");
				inner.UndoRedoRequested += (e, redo) => log.Add("redo" + redo);

				Assert.Same(data.Inner, outer.AttachedProperty);
				Assert.Equal(1.5, inner.AttachedProperty);
				Assert.Equal("Inner.Value", outer.GetFullBindingPath(inner));
				Assert.True(inner.RaiseEx());
				Assert.True(inner.Undo());
				inner.Raise();
				// The order follows the calls: ChangedEx, then UndoRedoRequested with redo true,
				// then the one-shot change through the callback.
				Assert.Equal(new[] { "ex", "redoTrue", "innerOneShot" }, log);
				Assert.False(outer.RaiseEx());
				Assert.False(outer.Undo());
			}
		}

		[Fact]
		public void ChildOfAnEditorSharesMaskContextAndUpdates()
		{
			Stream stream;
			StyleSheet ss = StyleSheetTests.Sheet(String.Empty, out stream);
			TestEditor outer = new TestEditor();
			outer.Binding = "Inner";
			outer.DataContext = new Sample();
			outer.ParameterMaskTags = new Tags("Debug.Advanced");
			// Created directly under outer rather than its skin, with a null data context and the
			// path "Inner.Value", so it takes outer's data context and mask tags.
			TestEditor child = (TestEditor)ss.CreateWidget(outer, -1, typeof(TestEditor), null, "Inner.Value", typeof(double), true, "c", null);

			Assert.Equal("Debug.Advanced", child.ParameterMaskTags.TagString);
			Assert.Equal(1.5, child.AttachedProperty);
			// same data context: the child's binding is already the full path
			Assert.Equal("Inner.Value.X", outer.GetFullBindingPath(child, "X"));
			Assert.Equal(String.Empty, child.GetFullBindingPath(outer));

			int updates = child.Updates;
			// "Size" is not on the child's bound path, so nothing arrives; "Inner.Value" is, so
			// exactly one update-only change arrives.
			Assert.False(child.ExternalUpdate("Size"));
			Assert.Equal(updates, child.Updates);
			Assert.True(child.ExternalUpdate("Inner.Value"));
			Assert.Equal(updates + 1, child.Updates);

			// an editor made for no property shows its whole data context, so any update reaches it
			TestEditor whole = (TestEditor)ss.CreateWidget(null, -1, typeof(TestEditor), new Sample(), null, typeof(Sample), true, "w", null);
			Assert.True(whole.ExternalUpdate("Size"));
		}

		[Fact]
		public void SkinFromResourceOrFileAndAutosize()
		{
			StyleSheet ss = new StyleSheet();
			// The embedded skin is copied to a temp file so it can be loaded by path, and the
			// finally block deletes the file.
			string file = Path.GetTempFileName();
			try
			{
				using (Stream s = typeof(EditorTests).Assembly.GetManifestResourceStream("CoreUI.Tests.Data.editor_skin.xml"))
				using (FileStream f = File.Create(file))
					s.CopyTo(f);

				TestEditor fromFile = new TestEditor(ss, file);
				Assert.Equal("White", fromFile.Skin.Fill);
				// With this skin, Autosize(120) gives width 120 and height 40.
				fromFile.Autosize(120);
				Assert.Equal(new SizeF(120, 40), fromFile.Dimensions);

				// A name starting with # loads from the test assembly's resources, and an empty
				// name leaves Skin null.
				Assert.Equal("White", new TestEditor(ss, "#Data.editor_skin.xml").Skin.Fill);
				Assert.Null(new TestEditor(ss, String.Empty).Skin);
			}
			finally
			{
				File.Delete(file);
			}
		}
	}
}
