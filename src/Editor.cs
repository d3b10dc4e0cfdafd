/*
 * Provides the base widget for editors that bind to a data context. It holds a set of mask tags,
 * starting with "Debug", and replacing that set refreshes the editor. Subclasses report edits and
 * undo/redo requests to subscribers through the public events. Each report carries a ChangeDetails
 * whose category tells listeners whether to start an undo step and whether more changes of the
 * same gesture will follow. Binding paths are built by walking from a descendant editor up through
 * its parent editors to this one, so a nested field can be addressed by one dotted path.
 */
using System;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CorePrimitives;

namespace Sony.RaldaVo.TextGen.CoreUI
{
    public class Editor : Widget
    {
        #region Data

        public delegate void UndoRedoRequestHandler(Editor editor, bool redo);

        /// <summary>
        /// Category alone decides both derived flags: BeginDrag sets UndoHint and MoreExpected,
        /// InnerDrag and Preview set only MoreExpected, OneShot sets only UndoHint, and every other
        /// category sets neither.
        /// </summary>
        public class ChangeDetails
        {
            public static ChangeDetails Undefined;

            public enum CategoryEnum
            {
                Undefined = 0,
                BeginDrag,
                InnerDrag,
                EndDrag,
                EndDragCancel,
                OneShot,
                KeyDown,
                Preview,
            }

            public bool UndoHint
            {
                get
                {
                    if ((Category == CategoryEnum.BeginDrag) || (Category == CategoryEnum.OneShot))
                        return true;

                    return false;
                }
            }

            public bool MoreExpected
            {
                get
                {
                    if ((Category == CategoryEnum.BeginDrag) || (Category == CategoryEnum.InnerDrag) || (Category == CategoryEnum.Preview))
                        return true;

                    return false;
                }
            }

            public bool PeerModifier;
            public CategoryEnum Category;

            public ChangeDetails(CategoryEnum category)
            {
                Category = category;
            }

            public ChangeDetails(CategoryEnum category, bool peerModifier)
                : this(category)
            {
                PeerModifier = peerModifier;
            }
        }

        /// <summary>
        /// Backing delegates for the three public events; each raise method checks its own delegate
        /// for null, so raising with no subscribers does nothing.
        /// </summary>
        private UndoRedoRequestHandler undoRedoRequested;
        public delegate void ChangeHandler(Editor editor, ChangeDetails change);
        public delegate void ChangeHandlerEx(Editor editor, System.IO.Stream preserializedStream, ChangeDetails change);
        private ChangeHandler changed;
        private ChangeHandlerEx changedEx;

        private Tags parameterMaskTags;

        #endregion Data

        #region Implementation

        /// <summary>
        /// The Conditional attribute removes calls to this method unless DEBUG is defined, so
        /// release builds keep the "Debug" mask in place.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void unmaskDebugParameters()
        {
            ParameterMaskTags.RemoveTags("Debug.debug.DEBUG");
        }

        #endregion Implementation

        #region Creation

        public Editor()
        {
            // Assigning through the property rather than the field also runs
            // OnDataContextChange(true) during construction.
            ParameterMaskTags = new Tags("Debug");
        }

        public Editor(StyleSheet stylesheet, string skin)
            : this()
        {
            StyleSheet = stylesheet;
            if (StyleSheet == null)
                throw new ArgumentNullException("stylesheet");

            // A leading '#' is stripped and makes this editor the first LoadSkin argument;
            // otherwise null is passed. So "#Panel" loads "Panel" with this, and "Panel" loads
            // "Panel" with null.
            if ((skin != null) && (skin != String.Empty))
                LoadSkin((skin.StartsWith("#")) ? this : null, skin.TrimStart('#'), "skin");
        }

        #endregion Creation

        #region Properties
        public virtual bool IsMetaEditor
        {
            get { return false; }
        }
        #endregion Properties

        #region Methods
        public virtual bool IsSupportedType(System.Type type)
        {
            return false;
        }

        /// <summary>
        /// Only replacing the Tags object refreshes through OnDataContextChange(true); changing the
        /// existing object in place does not run this setter.
        /// </summary>
        public Tags ParameterMaskTags
        {
            get { return parameterMaskTags; }
            set
            {
                parameterMaskTags = value;
                OnDataContextChange(true);
            }
        }

        public event UndoRedoRequestHandler UndoRedoRequested
        {
            add { undoRedoRequested += value; }
            remove { undoRedoRequested -= value; }
        }

        public event ChangeHandler Changed
        {
            add { changed += value; }
            remove { changed -= value; }
        }

        public event ChangeHandlerEx ChangedEx
        {
            add { changedEx += value; }
            remove { changedEx -= value; }
        }

        protected void NotifyChange(ChangeDetails change)
        {
            NotifyChange(this, change);
        }
        protected void NotifyChange(Editor editor, ChangeDetails change)
        {
            if (changed != null)
                changed(editor, change);
        }
        /// <summary>
        /// Returns true only if a ChangedEx subscriber existed, so a caller can tell whether the
        /// pre-serialized stream was handed on.
        /// </summary>
        protected bool NotifyChangeEx(Editor editor, System.IO.Stream preserializedStream, ChangeDetails change)
        {
            if (changedEx != null)
            {
                changedEx(editor, preserializedStream, change);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when a subscriber received the request; with none, nothing happens and
        /// false comes back.
        /// </summary>
        protected bool RequestUndoRedo(Editor editor, bool redo)
        {
            if (undoRedoRequested != null)
            {
                undoRedoRequested(editor, redo);
                return true;
            }

            return false;
        }

        public void Autosize(double width)
        {
            // Fixes the width and passes positive infinity as the height to Resize.
            Resize((float)width, float.PositiveInfinity);
        }

        public object AttachedProperty
        {
            get { return GetAttachedProperty(null); }
        }

        /// <summary>
        /// Yields null both when there is no active data context and when the DataBinding lookup
        /// throws, so callers cannot tell a missing value from a failed lookup.
        /// </summary>
        public object GetAttachedProperty(System.Type type)
        {
            object context = ActiveDataContext;
            if (context == null)
                return null;
            try
            {
                return DataBinding.GetProperty(context, Binding, type);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Joins with a dot: path "Style.Font" and suffix "Size" give "Style.Font.Size". An empty
        /// path gives just "Size", and a null or empty suffix leaves the path as it is.
        /// </summary>
        public string GetFullBindingPath(Editor editor, string suffix)
        {
            string path = GetFullBindingPath(editor);
            if (!string.IsNullOrEmpty(suffix))
            {
                if (string.IsNullOrEmpty(path))
                    path = suffix;
                else
                    path = path + "." + suffix;
            }
            return path;
        }

        /// <summary>
        /// Returns empty for an editor outside this subtree. Walking up from editor to this, an
        /// ancestor's binding is prepended only when it is non-empty and its context differs from
        /// the last one used. Example: "Name" on C, parent "Item" on B, this "Root" on A gives
        /// "Root.Item.Name"; a parent on C gives "Root.Name".
        /// </summary>
        public string GetFullBindingPath(Editor editor)
        {
            if (!editor.IsDescendantOf(this))
                return string.Empty;

            string binding = (editor.Binding == null) ? string.Empty : editor.Binding;
            object context = editor.ActiveDataContext;
            Node node = editor;

            while (node != this)
            {
                node = node.GetParentOfType(typeof(Editor));

                if (node is Editor)
                {
                    Editor e = (Editor)node;
                    string sub = (e.Binding == null) ? string.Empty : e.Binding;

                    if ((sub != string.Empty) && (e.ActiveDataContext != context))
                    {
                        binding = sub + "." + binding;
                        context = e.ActiveDataContext;
                    }
                }
            }

            return binding;
        }

        /// <summary>
        /// A null Binding counts as empty, which prefixes every path, so it always refreshes. With
        /// Binding "Font", the path "Font.Size" refreshes and returns true, while "Color" returns
        /// false.
        /// </summary>
        public virtual bool ExternalUpdate(string binding)
        {
            if (binding.StartsWith((Binding == null) ? string.Empty : Binding))
            {
                OnDataContextChange(true); // update without state change
                return true;
            }

            return false;
        }

        public virtual void RestoreView()
        {
        }
        #endregion Methods
    }
}
