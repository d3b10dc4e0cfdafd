/*
 * Exercises drag and drop on a widget host. The first test runs a real mouse drag driven by Xdo
 * from a DragSource spot to a DropTarget spot. Other tests cover the data object a source builds
 * from its bound item, the enter/over/drop/leave sequence raised through the form's drag handlers,
 * and the rules of the host's drag image list. Target appends each event name to Log and keeps the
 * last dropped data. DropForm feeds synthetic DragEventArgs into the form's protected handlers and
 * returns the effect that was set. DragImages reads the host's private imageListDrag field by
 * reflection, so these tests depend on that field's name.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Sony.RaldaVo.TextGen.CorePrimitives;
using Xunit;

namespace Sony.RaldaVo.TextGen.CoreUI.Tests
{
	public class DragDropTests
	{
		/// <summary>
		/// Circle derives from Shape so that the dropped data can be asked for the same object by
		/// its own type, by a base type or as object.
		/// </summary>
		public class Shape
		{
		}

		public class Circle : Shape
		{
		}

		/// <summary>
		/// The drag data exposes InnerItem, and offers it as text too only when ExposeAsText is
		/// true, as the first two tests check.
		/// </summary>
		public class Item : ICollectionItem
		{
			public object Inner;
			public bool Text;

			public object InnerItem
			{
				get { return Inner; }
			}

			public bool ExposeAsText
			{
				get { return Text; }
			}
		}

		/// <summary>
		/// Serves as the data context of a source spot whose Binding is "Item", so the value that
		/// gets bound is Row.Item.
		/// </summary>
		public class Row
		{
			public object Value;

			public object Item
			{
				get { return Value; }
			}
		}

		private class Target : Spot
		{
			/// <summary>
			/// This is the answer the target gives in DragDropQuery; the second target sets it
			/// false, so its effect is None.
			/// </summary>
			public bool Allow = true;
			public IDataObject Dropped;

			public Target(int x, int y, int width, int height)
				: base(x, y, width, height)
			{
				DropTarget = true;
				DragDropEnter += delegate { Log += "enter;"; };
				DragDropQuery += delegate(IDataObject data, PointF ptf, ref bool allow) { allow = Allow; };
				DragDropOver += delegate { Log += "over;"; };
				DragDropDrop += delegate(IDataObject data, PointF ptf) { Log += "drop;"; Dropped = data; };
				DragDropLeave += delegate { Log += "leave;"; };
			}
		}

		private class DropForm : TestForm
		{
			public DragDropEffects Raise(string what, int x, int y)
			{
				Point pt = PointToScreen(new Point(x, y));
				// DragEventArgs carries screen coordinates, hence the PointToScreen call; the data
				// is a plain text DataObject, and only the returned Effect is checked.
				DragEventArgs e = new DragEventArgs(new DataObject("text"), 0, pt.X, pt.Y, DragDropEffects.All, DragDropEffects.None);
				if (what == "enter")
					OnDragEnter(e);
				else if (what == "over")
					OnDragOver(e);
				else if (what == "drop")
					OnDragDrop(e);
				else
					OnDragLeave(e);
				return e.Effect;
			}
		}

		private static ImageListEx DragImages(WidgetHost host)
		{
			return (ImageListEx)typeof(WidgetHost).GetField("imageListDrag", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host);
		}

		private static object Source(object item)
		{
			// Returns whatever CreateDragDropObject gives for a spot bound to Row.Item: an
			// IDataObject for an Item, or the bare value itself otherwise.
			Spot source = new Spot(0, 0, 10, 10);
			source.DataContext = new Row() { Value = item };
			source.Binding = "Item";
			return source.CreateDragDropObject(source);
		}

		[Fact]
		public void DragSourceDropsOnDropTarget()
		{
			using (TestForm form = new TestForm())
			{
				Spot source = new Spot(10, 10, 60, 40);
				Circle circle = new Circle();
				source.DragSource = true;
				source.DataContext = new Row() { Value = new Item() { Inner = circle, Text = true } };
				source.Binding = "Item";
				Target target = new Target(150, 100, 100, 60);
				form.Host.Add(source);
				form.Host.Add(target);
				form.Host.Refresh();

				try
				{
					// Press at (30,30) and move to (40,40) to start the drag, then make two moves
					// inside the target's 150..250 by 100..160 area before releasing; the sleeps
					// give the message loop time between steps.
					Xdo.RunPumping(Xdo.To(form, 30, 30) + "mousedown 1 sleep 0.05" + Xdo.To(form, 40, 40) + "sleep 0.1" +
						Xdo.To(form, 200, 130) + "sleep 0.1" + Xdo.To(form, 205, 135) + "sleep 0.1 mouseup 1 sleep 0.1");
				}
				finally
				{
					Xdo.Park();
				}

				// The log must hold exactly one enter, at least one over and one drop, and no
				// leave after the drop.
				Assert.Matches("^enter;(over;)+drop;$", target.Log);
				Assert.Same(circle, target.Dropped.GetData(typeof(Circle)));
				Assert.Same(circle, target.Dropped.GetData(typeof(Shape)));
				Assert.Same(circle, target.Dropped.GetData(typeof(object)));
				// The Text format also yields the circle, because the Item has Text set to true.
				Assert.Same(circle, target.Dropped.GetData(DataFormats.Text));

				// The drag image: the source and its header strip with a 2-pixel margin.
				ImageListEx images = DragImages(form.Host);
				Assert.False(images.InDrag);
				using (Bitmap image = (Bitmap)images.Images[0])
				{
					// The width of 64 is the source's 60 plus a 2-pixel margin on each side; the
					// height also takes in the header strip.
					Assert.Equal(new Size(64, 52), image.Size);
					Assert.Equal(Color.Red.ToArgb(), image.GetPixel(32, 30).ToArgb());
				}
			}
		}

		[Fact]
		public void DragSourceData()
		{
			Circle circle = new Circle();
			IDataObject data = (IDataObject)Source(new Item() { Inner = circle, Text = false });
			Assert.Same(circle, data.GetData(typeof(Shape)));
			// With Text false no text format is offered, and a value that is not an Item comes
			// back as itself.
			Assert.False(data.GetDataPresent(DataFormats.Text));
			Assert.Same(circle, Source(circle));

			// Without data no drag starts, neither the system's (it would wait for a real release)
			// nor the widget's own.
			using (TestForm form = new TestForm())
			{
				Spot source = new Spot(10, 10, 60, 40);
				source.DragSource = true;
				form.Host.Add(source);
				form.Host.Refresh();
				// A left-button move after the press would start a drag if there were data, so
				// HasCapture staying false shows that none began.
				form.Down(30, 30);
				form.Move(40, 40, MouseButtons.Left);
				Assert.False(form.Host.HasCapture);
			}
		}

		[Fact]
		public void DropTargetGetsEnterOverDropLeave()
		{
			using (DropForm form = new DropForm())
			{
				Target first = new Target(10, 10, 100, 80);
				Spot inner = new Spot(10, 10, 20, 20);
				first.Add(inner);
				Target second = new Target(150, 10, 100, 80);
				second.Allow = false;
				form.Host.Add(first);
				form.Host.Add(second);
				form.Host.Refresh();

				// The enter at (50,50) logs enter and over on first, and (25,25) over the inner
				// spot still counts as first. Moving to the refusing second gives it only enter
				// and leave, and empty space at (130,150) gives None.
				Assert.Equal(DragDropEffects.Move, form.Raise("enter", 50, 50));
				Assert.Equal(DragDropEffects.Move, form.Raise("over", 25, 25));
				Assert.Equal(DragDropEffects.None, form.Raise("over", 200, 50));
				Assert.Equal(DragDropEffects.None, form.Raise("over", 130, 150));
				Assert.Equal("enter;over;over;leave;", first.Log);
				Assert.Equal("enter;leave;", second.Log);

				// The form's leave after the drop adds nothing, since the drop already ended that
				// target's drag; the later enter again logs enter and over.
				first.Log = String.Empty;
				form.Raise("over", 50, 50);
				form.Raise("drop", 50, 50);
				form.Raise("leave", 0, 0);
				form.Raise("enter", 50, 50);
				form.Raise("leave", 0, 0);
				Assert.Equal("enter;over;over;drop;enter;over;leave;", first.Log);
			}
		}

		[Fact]
		public void DragImageListRules()
		{
			using (TestForm form = new TestForm())
			{
				ImageListEx images = DragImages(form.Host);
				images.Add(new Bitmap(16, 16));
				// EndDrag without a BeginDrag throws, and so does a second BeginDrag while a drag
				// is on.
				Assert.Throws<Exception>(delegate { images.EndDrag(); });
				form.Host.DisableOverlay(false);

				images.BeginDrag(0, new Point(4, 4));
				Assert.True(images.InDrag);
				Assert.Throws<Exception>(delegate { images.BeginDrag(0, Point.Empty); });
				images.DoDrag();
				form.Host.DisableOverlay(true);
				images.ShowHide(false);
				images.ShowHide(true);
				form.Host.DisableOverlay(false);
				// The DisableOverlay calls are counted: after false, true, false, this further
				// false is the one that underflows; the ShowHide calls do not change the count.
				Exception underflow = Assert.Throws<Exception>(delegate { form.Host.DisableOverlay(false); });
				Assert.Equal("Hide Imagelist count underflow", underflow.Message);
				images.EndDrag();
				Assert.False(images.InDrag);
			}
		}
	}
}
