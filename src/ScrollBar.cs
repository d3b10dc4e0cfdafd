/*
 * Provides a vertical scroll bar widget whose look comes from a skin with nodes named bar, track,
 * uparrow and downarrow. The state is three numbers: Position, a fraction from 0 to 1; Range, the
 * total content size; and Coverage, the visible part of it. Every change to them goes through
 * Update, which sizes and places the bar node and raises Changed. Arrow presses, track clicks,
 * dragging and the mouse wheel all convert a pixel offset into a position change through
 * ScrollBar_Move. Holding an arrow repeats the scroll on a timer until the mouse is released.
 */
using System;
using System.Text;

using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CorePrimitives;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;
using Sony.RaldaVo.TextGen.Platform;
using System.Windows.Forms;
using System.Drawing;
using Sony.RaldaVo.TextGen.CoreGraphics.NodeLibrary;

namespace Sony.RaldaVo.TextGen.CoreUI
{
    public class ScrollBar : Widget
    {
        public ScrollBar()
            : this(String.Empty, false)
        {
        }

        public ScrollBar(String id)
            : this(id, false)
        {
        }

        public ScrollBar(String id, bool visible)
        {
            Id = id;
            Visible = visible;


            // Everything later that looks up bar and track by id relies on this skin providing
            // those nodes.
            LoadSkin(this, "vscroll.xml", "scrollbarskin");

            BeginDrag += ScrollBar_BeginDrag;
            Drag += ScrollBar_Drag;
            EndDrag += ScrollBar_EndDrag;

            MouseEnter += ScrollBar_MouseEnter;
            MouseLeave += ScrollBar_MouseLeave;

            MouseDown += ScrollBar_MouseDown;
            MouseUp += ScrollBar_MouseUp;


            repeatTimer.Tick += repeatTimer_Tick;
        }

        void ScrollBar_MouseUp()
        {
            repeatTimer.Enabled = false;
        }


        /// <summary>
        /// Repeats one press on the given spot; the arrow cases use the same step as the first
        /// press in ScrollBar_MouseDown.
        /// </summary>
        void DoClick(ClickSpot click)
        {
            switch (click)
            {
                case ClickSpot.Up:
                    Scroll(ArrowScrollAmount);
                    break;

                case ClickSpot.Down:
                    Scroll(-ArrowScrollAmount);
                    break;

                case ClickSpot.PageUp:
                    {
                        CanvasNode bar = (CanvasNode)Skin.FindChildById("bar");
                        // A page step moves by the bar's own height in pixels, starting from the
                        // current position.
                        ScrollBar_Move(position, -bar.Dimensions.Height);
                    }
                    break;

                case ClickSpot.PageDown:
                    {
                        CanvasNode bar = (CanvasNode)Skin.FindChildById("bar");
                        ScrollBar_Move(position, bar.Dimensions.Height);
                    }
                    break;
            }
        }

        void repeatTimer_Tick(object sender, EventArgs e)
        {
            // TheClickSpot is set by MouseEnter, so the repeat follows whichever arrow the pointer
            // is over, and a tick does nothing when the spot is None.
            DoClick(TheClickSpot);
        }


        /// <summary>
        /// For the track, the pointer's Y is compared with the bar's global top and bottom: above
        /// the bar is PageUp, below is PageDown, and a point on the bar stays None.
        /// </summary>
        ClickSpot GetClickSpot(Node hit, MouseState ms)
        {
            ClickSpot clickSpot = ClickSpot.None;
            if (hit.Id == "uparrow")
            {
                clickSpot = ClickSpot.Up;
            }
            else if (hit.Id == "downarrow")
            {
                clickSpot = ClickSpot.Down;
            }
            else if (hit.Id == "track")
            {
                CanvasNode bar = (CanvasNode)Skin.FindChildById("bar");
                CanvasNode track = (CanvasNode)Skin.FindChildById("track");

                RectangleF barBox = bar.Box.GetContentRectangle(track.EmSize, track.Dimensions.Width, track.Dimensions.Height, bar.Dimensions, true);

                PointF ptf;
                // With no mouse state, the pointer is read from the cursor in the host form's
                // client coordinates; without a host, no spot can be found.
                if (ms != null)
                {
                    Point pt = new Point(ms.X, ms.Y);
                    ptf = Convert(pt, (uint)Conversion.Global);
                }
                else
                {
                    if (WidgetHost == null)
                    {
                        return ClickSpot.None;
                    }

                    Point pt = WidgetHost.ParentForm.PointToClient(Cursor.Position);
                    ptf = pt;
                }


                PointF barLocation = track.Convert(barBox.Location, (uint)Conversion.Global);

                if (ptf.Y < barLocation.Y)
                {
                    clickSpot = ClickSpot.PageUp;
                }
                else if (ptf.Y > barLocation.Y + barBox.Height)
                {
                    clickSpot = ClickSpot.PageDown;
                }
            }

            return clickSpot;
        }

        void ScrollBar_MouseDown(Node hit, MouseState ms)
        {
            ClickSpot clickSpot = GetClickSpot(hit, ms);
            switch (clickSpot)
            {
                case ClickSpot.Up:
                    Scroll(ArrowScrollAmount);
                    // The repeat interval is half the system hover time; ScrollBar_MouseUp stops
                    // it. Track clicks page once and do not start the timer.
                    repeatTimer.Interval = SystemInformation.MouseHoverTime / 2;
                    repeatTimer.Enabled = true;
                    break;

                case ClickSpot.Down:
                    Scroll(-ArrowScrollAmount);
                    repeatTimer.Interval = SystemInformation.MouseHoverTime / 2;
                    repeatTimer.Enabled = true;
                    break;

                case ClickSpot.PageUp:
                    {
                        CanvasNode bar = (CanvasNode)Skin.FindChildById("bar");
                        ScrollBar_Move(position, -bar.Dimensions.Height);
                    }
                    break;

                case ClickSpot.PageDown:
                    {
                        CanvasNode bar = (CanvasNode)Skin.FindChildById("bar");
                        ScrollBar_Move(position, bar.Dimensions.Height);
                    }
                    break;
            }
        }

        void ScrollBar_MouseLeave()
        {
            ToggleActivationTags("barhover.hover", false);
            ToggleActivationTags("uparrowhover", false);
            ToggleActivationTags("downarrowhover", false);
        }

        void ScrollBar_MouseEnter(Node hit)
        {
            // Reset first, so entering any node other than an arrow stops repeat ticks from
            // scrolling.
            TheClickSpot = ClickSpot.None;
            if (hit.Id == "bar")
            {
                ToggleActivationTags("barhover", true);
            }
            else if (hit.Id == "uparrow")
            {
                ToggleActivationTags("uparrowhover", true);
                TheClickSpot = ClickSpot.Up;
            }
            else if (hit.Id == "downarrow")
            {
                ToggleActivationTags("downarrowhover", true);
                TheClickSpot = ClickSpot.Down;
            }
        }

        private enum ClickSpot
        {
            None,
            Up,
            Down,
            PageUp,
            PageDown,
        }

        /// <summary>
        /// Scroll multiplies this by the wheel scale, so one arrow step is 240 / 12 = 20 pixels of
        /// track.
        /// </summary>
        private const int ArrowScrollAmount = 240;

        /// <summary>
        /// Turns wheel delta units into pixels: a wheel delta of 120 becomes 10 pixels.
        /// </summary>
        private const double scrollwheelsize = 1.0 / 12.0;

        ClickSpot TheClickSpot;

        public delegate void ChangeHandler(ScrollBar scrollbar);



        /// <summary>
        /// The position captured at BeginDrag; drags are measured from it, and a cancelled drag
        /// restores it.
        /// </summary>
        double positionAnchor;


        /// <summary>
        /// Kept between 0 and 1 by ScrollBar_Move and the Range setter.
        /// </summary>
        private double position;

        public double Position
        {
            set
            {
                // Update and Changed run only on a real change.
                if (position != value)
                {
                    position = value;
                    Update();
                }
            }

            get
            {
                return position;
            }
        }

        private double range = 1.0;
        private Timer repeatTimer = new Timer();

        public double Range
        {
            set
            {
                if (range != value)
                {
                    // Rescales so that position times (range − coverage) keeps its value. With
                    // range 4, coverage 1 and position 0.5, setting range 7 gives 0.5 × 3 / 6 =
                    // 0.25, and 0.25 × 6 is still 1.5. When the new range equals coverage, that
                    // division is skipped.
                    if (value != coverage)
                        position *= (range - coverage) / (value - coverage);
                    // The field is written directly rather than through Position, so Changed fires
                    // once, from the Update below.
                    position = Macro.bound(position, 0, 1);

                    range = value;
                    Update();
                }
            }

            get
            {
                return range;
            }
        }

        private double coverage = 1.0;

        public double Coverage
        {
            set
            {
                if (coverage != value)
                {
                    // Unlike Range, this leaves position unchanged.
                    coverage = value;
                    Update();
                }
            }

            get
            {
                return coverage;
            }
        }

        public void Scroll(int clicks)
        {
            // Wheel deltas above zero move toward the top: a delta of 120 becomes −10 pixels.
            ScrollBar_Move(position, - scrollwheelsize * clicks);
        }

        public override bool OnMouseWheel(CanvasNode hit, int delta, PointF ptf)
        {
            Scroll(delta);
            return true;
        }

        public event ChangeHandler Changed;

        void ScrollBar_EndDrag(bool cancel)
        {
            if (cancel)
            {
                Position = positionAnchor;
            }
        }

        /// <summary>
        /// The pixel offset becomes a fraction of the track height, then is divided by slideMax,
        /// the part of the track the bar can travel. With a 200-pixel track, range 4 and coverage
        /// 1, 30 pixels gives 0.15 / 0.75 = 0.2 added to the anchor, clamped to 0 to 1. When
        /// coverage fills the range, position is forced to 0.
        /// </summary>
        void ScrollBar_Move(double anchor, double deltaInPixels)
        {
            //this method responds to a change in the scroll bar position and recalculates values
            CanvasNode track = (CanvasNode)Skin.FindChildById("track");

            double deltaPosPixForThisDrag = deltaInPixels / track.Dimensions.Height;
            double slideMax = (range - coverage) / range;
            if (slideMax > 0.0)
            {
                Position = Macro.bound(anchor + deltaPosPixForThisDrag / slideMax, 0.0, 1.0);
            }
            else
            {
                Position = 0.0;
            }
        }

        void ScrollBar_Drag(Point ptDelta, MouseState ms)
        {
            // The offset is applied to the anchor, not the current position, so ptDelta.Y acts as
            // the total movement since BeginDrag.
            ScrollBar_Move(positionAnchor, ptDelta.Y);
        }

        void ScrollBar_BeginDrag(Node hit)
        {
            //anchor the position at the beginning of the drag
            positionAnchor = position;
        }

        /// <summary>
        /// The bar's top is position × slideMax and its height is coverage / range, both relative
        /// to the track. With range 4, coverage 1 and position 0.5, the top is 0.375 and the height
        /// is 0.25.
        /// </summary>
        void Update()
        {
            CanvasNode bar = (CanvasNode)Skin.FindChildById("bar");

            double slideMax = (range - coverage) / range;

            bar.Box.ContentRectangle.Top = new LayoutValue(position * slideMax, LayoutValue.UnitType.Relative);
            bar.Box.ContentRectangle.Height = new LayoutValue(coverage / range, LayoutValue.UnitType.Relative);

            // The layout values above take effect only after this call, and listeners are told
            // after it.
            bar.ApplyLayoutChange();

            if (Changed != null)
            {
                Changed(this);
            }
        }
   }
}
