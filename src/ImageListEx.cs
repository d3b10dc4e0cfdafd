using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Sony.RaldaVo.TextGen.CoreUI
{
    /// <summary>
    /// An Extended Windows ImageList control, which supports Control Drag and Drop
    /// </summary>
    public class ImageListEx
    {
        #region Comments
        // In order for ImageList DoDrag to work, there are some guidelines that must be followed
        // 1) ImageList_BeginDrag must be called BEFORE ImageList_DoDrag
        // 2) ImageList_DragEnter() must be followed BEFORE the first ImageList_DragMove() and then eventually terminated
        //       with a single ImageList_DragLeave() BEFORE ImageList_EndDrag()
        // 3) Everything must occur in the main UI Thread
        #endregion Comments

        #region Data

        ImageList imageList;
        private Control control;
        private bool inDrag;
        private bool dragEntered;
        private int hideCount;

        #endregion Data

        #region Windows Imports

        [DllImport("comctl32")]
        private static extern bool ImageList_BeginDrag(IntPtr himlTrack, int iTrack, int dxHotspot, int dyHotspot);
        [DllImport("comctl32")]
        private static extern bool ImageList_DragEnter(IntPtr hwndLock, int x, int y);
        [DllImport("comctl32")]
        private static extern bool ImageList_DragMove(int x, int y);
        [DllImport("comctl32")]
        private static extern bool ImageList_DragLeave(IntPtr hwndLock);
        [DllImport("comctl32")]
        private static extern void ImageList_EndDrag();

        #endregion Windows Imports

        #region Properties
        public ImageList ImageList
        {
            get { return imageList; }
        }

        public ImageList.ImageCollection Images
        {
            get { return imageList.Images; }
        }

        public bool InDrag
        {
            get { return inDrag; }
        }
        #endregion Properties

        #region Methods

        public ImageListEx(Control control)
        {
            imageList = new ImageList();
            imageList.ColorDepth = ColorDepth.Depth32Bit;
            this.control = control;
        }

        public void Clear()
        {
            imageList.Images.Clear();
        }

        public void Add(Bitmap bitmap)
        {
            if (!imageList.HandleCreated)
            {
                IntPtr hImageList = imageList.Handle; // force creation
            }

            imageList.Images.Add(bitmap);
        }

        /// <summary>
        /// Causes drawing to occur using the image within the ImageList with 'index' as its index.
        /// The origin of the image is offset by 'offset'
        /// </summary>
        /// <param name="index">The index of the image within the ImageList to use</param>
        /// <param name="offset">The offset of the image within the image being created</param>
        public void BeginDrag(int index, Point offset)
        {
            if (inDrag)
                throw new Exception("Mismatched ImageList BeginDrag");

            ImageList_BeginDrag(imageList.Handle, index, offset.X, offset.Y);

            inDrag = true;
        }

        /// <summary>
        /// Causes the ImageList to enter the Drag gesture
        /// </summary>
        public void DoDrag()
        {
            Point ptDrag = control.PointToClient(Cursor.Position);

            if (!dragEntered && (hideCount == 0))
            {
                ImageList_DragEnter(control.Handle, ptDrag.X, ptDrag.Y);
                dragEntered = true;
            }

            ImageList_DragMove(ptDrag.X, ptDrag.Y);
        }

        /// <summary>
        /// Causes the ImageList Drag gesture to end
        /// </summary>
        public void EndDrag()
        {
            if (!inDrag)
                throw new Exception("Mismatched ImageList EndDrag");

            if (dragEntered)
            {
                ImageList_DragLeave(control.Handle);
                dragEntered = false;
            }

            ImageList_EndDrag();
            inDrag = false;
        }

        /// <summary>
        /// This function can be used to temporarily hide the drag image (for an undraw operation)
        /// </summary>
        /// <param name="show">If true, show the drag image (and do not draw it), otherwise hide it</param>
        public void ShowHide(bool show)
        {
            if (inDrag)
            {
                if (show)
                {
                    hideCount--;
                    if (hideCount == 0)
                        DoDrag();
                }
                else
                {
                    hideCount++;
                    if (hideCount == 1 && dragEntered)
                    {
                        ImageList_DragLeave(control.Handle);
                        dragEntered = false;
                    }
                }

                if (hideCount < 0)
                    throw new Exception("Hide Imagelist count underflow");
            }
        }
        #endregion Methods
    }
}
