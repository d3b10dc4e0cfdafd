/*
 * Loads an ordered list of style elements from XML, splices in elements from other style sheets
 * they reference, and uses the list to build and style widgets. Each element's class and id
 * selectors are parsed into PatternNode trees that test a widget's type or id and then walk up its
 * chain of ancestor widgets. CreateWidgets scans the elements from last to first and builds a
 * widget for each matching control element through CreateWidget. CreateWidget picks a skin with
 * GetSkin, calls a constructor by reflection, inserts the widget and runs ApplyStyleSheet before
 * it sets the data context. Later elements outrank earlier ones, and Tags sets keep an earlier
 * element from redoing a tag or property already handled. Static helpers build display names for
 * bound properties and enum values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Sony.RaldaVo.TextGen.CoreGraphics;
using Sony.RaldaVo.TextGen.CorePrimitives;
using System.Windows.Forms;
using Sony.RaldaVo.TextGen.CoreGraphics.Layout;

namespace Sony.RaldaVo.TextGen.CoreUI
{
    /// <summary>
    /// XmlInclude lets the serializer handle Color values stored in the object-typed Data of
    /// property bindings.
    /// </summary>
    [XmlInclude(typeof(System.Drawing.Color))]
    public class StyleSheet
    {
        #region CLASS PROPERTIES

        /// <summary>
        /// Getter-only list: XmlSerializer fills it by adding to the existing instance, so every
        /// style element in the XML lands here in document order, and that order is the priority
        /// order.
        /// </summary>
        [XmlElement("style")]
        public List<StyleElement> StyleElements
        {
            get
            {
                return elements;
            }
        }

        /// <summary>
        /// Zero means unset. The getter then reports 10.0, and because XmlSerializer reads through
        /// the getter, an unset sheet is written back with emsize 10.
        /// </summary>
        private double emSize = 0;
        [XmlElement("emsize")]
        public double EmSize
        {
            get
            {
                return (emSize > 0) ? emSize : 10.0;
            }
            set
            {
                emSize = value;
            }
        }

        /// <summary>
        /// Set only by Deserialize(resourceSpace, path). A sheet read from a stream keeps an empty
        /// Path, so its elements get an empty OriginalStyleSheetPath when it is expanded into
        /// another sheet.
        /// </summary>
        [XmlIgnore]
        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        #endregion

        private List<StyleElement> elements = new List<StyleElement>();
        private string path = String.Empty;

        /// <summary>
        /// A property assignment, where Data is applied to the property named by Target. Data is
        /// typed object, so each concrete type it may hold has to be listed in XmlInclude for the
        /// serializer to read and write it.
        /// </summary>
        [XmlInclude(typeof(Sony.RaldaVo.TextGen.CoreGraphics.XmlColor))]
        [XmlInclude(typeof(LayoutValue))]
        [XmlInclude(typeof(LayoutRectangle))]
        [XmlInclude(typeof(LayoutSize))]
        [XmlInclude(typeof(LayoutFrame))]
        [XmlInclude(typeof(LayoutBox))]
        [XmlInclude(typeof(LayoutPosition))]
        public class XmlBinding
        {
            [XmlAttribute("target")]
            public string Target
            {
                get { return target; }
                set { target = value; }
            }

            private string target = String.Empty;

            private Object data;
            [XmlElement("data", IsNullable = true)]
            public Object Data
            {
                get { return data; }
                set { data = value; }
            }

            /// <summary>
            /// "StyleSheet" and "Skin" are not widget properties. PostDeserialize uses the first to
            /// pull in another sheet, and GetSkin uses the second to choose a constructor argument,
            /// so ApplyStyle skips both.
            /// </summary>
            [XmlIgnore]
            public Boolean IsConstructorBinding
            {
                get
                {
                    return Target == "StyleSheet" || Target == "Skin";
                }
            }

            public XmlBinding()
            {
            }

            public XmlBinding(string target, Object data)
            {
                this.target = target;
                this.data = data;
            }
        }

        /// <summary>
        /// Maps a widget property (Target) to a data path (Source). CreateWidgets resolves Source
        /// against the bound property's value, or takes the display name for "_displayname_".
        /// </summary>
        public class Binding
        {
            #region CLASS PROPERTIES

            [XmlAttribute("target")]
            public string Target
            {
                get { return target; }
                set { target = value; }
            }

            [XmlAttribute("source")]
            public string Source
            {
                get { return source; }
                set { source = value; }
            }

            #endregion

            private string target = String.Empty;
            private string source = String.Empty;

            public Binding()
            {
            }

            public Binding(string target, string source)
            {
                this.target = target;
                this.source = source;
            }
        }

        /// <summary>
        /// Base of style elements: a class selector matched against widget types and an id selector
        /// matched against widget ids, each usable alone.
        /// </summary>
        public class Element
        {
            public Element(string classSelector, string idSelector)
            {
                Class = classSelector;
                Id = idSelector;
            }

            public Element()
            {
            }

            #region CLASS PROPERTIES

            /// <summary>
            /// Setting the selector parses it straight away, so a malformed pattern throws here,
            /// during deserialization or during ExpandStyleSheetElements, and never during
            /// matching.
            /// </summary>
            [XmlAttribute("class")]
            public string Class
            {
                get { return this.classSelector; }
                set { this.classSelector = value; this.classPatterns = new PatternNode(value); }
            }

            [XmlAttribute("id")]
            public string Id
            {
                get { return this.idSelector; }
                set { this.idSelector = value; this.idPatterns = new PatternNode(value); }
            }

            /// <summary>
            /// Path of the sheet the element came from. ExpandStyleSheetElements fills it only
            /// while it is empty, so an element expanded through several nested sheets keeps the
            /// path of the sheet that holds it.
            /// </summary>
            private string originalStyleSheetPath = String.Empty;
            public string OriginalStyleSheetPath
            {
                get { return originalStyleSheetPath; }
                set { originalStyleSheetPath = value; }
            }

            #endregion

            private string classSelector = String.Empty;
            private string idSelector = String.Empty;

            /// <summary>
            /// Stay null until the matching selector is set. IsMatch only touches them when the
            /// selector string is non-empty.
            /// </summary>
            private PatternNode classPatterns = null;
            private PatternNode idPatterns = null;

            /// <summary>
            /// An empty or null selector places no constraint. For example, an element with only
            /// class "*Slider" matches any widget whose type name ends in Slider, whatever its id.
            /// </summary>
            public bool IsMatch(Node parent, Type type, String id)
            {
                if (Class != null && Class != String.Empty && classPatterns.IsClassMatch(parent, type) == false)
                {
                    return false;
                }

                if (Id != null && Id != String.Empty && idPatterns.IsIdMatch(parent, id) == false)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// A parsed selector. A leaf holds a wildcard text in nodePattern. A composite holds
            /// subPatterns in reverse of their written order, so index 0 is the rightmost segment,
            /// the one tested against the widget itself. Later entries are ancestors reached by
            /// '-&gt;' (the next widget up) or '~&gt;' (any widget further up), or alternatives
            /// when the node came from '|'.
            /// </summary>
            public class PatternNode
            {
                private List<PatternNode> subPatterns = new List<PatternNode>();
                private string nodePattern;
                /// <summary>
                /// True when this node was written before '~&gt;'. A failed test is then retried on
                /// each higher ancestor instead of failing the chain.
                /// </summary>
                private bool softlink;
                /// <summary>
                /// Set once any '|' is seen at this level. The node then matches when any one
                /// subpattern matches, instead of all of them in chain order.
                /// </summary>
                private bool orSubSequence = false;

                /// <summary>
                /// Each pass consumes text up to the first '(', '&gt;' or '|' and pushes a
                /// subpattern to the front. For example, "A ~&gt; B -&gt; C" yields [C, B, A],
                /// where B must be C's direct parent widget and A may be any widget above B. Text
                /// with none of these characters becomes a leaf.
                /// </summary>
                public PatternNode(string pattern)
                {
                    do
                    {
                        pattern = pattern.Trim();
                        int ndx = pattern.IndexOfAny(new char[] { '(', '>', '|' });
                        if (ndx < 0)
                        {
                            break;
                        }

                        switch (pattern[ndx])
                        {
                            case '(':
                                // Nested groups are balanced by FindClosingParenthesis, so
                                // "((A|B)~>C)" takes the whole inner group as one subpattern.
                                int closeParen = FindClosingParenthesis(ndx, pattern);
                                if (closeParen < 0)
                                {
                                    throw new Exception(pattern + ": missing closing parenthesis");
                                }

                                subPatterns.Insert(0, new PatternNode(pattern.Substring((ndx + 1), closeParen - ndx - 1)));

                                // Only text after ')' is kept. The group's own link or '|'
                                // operator is read in the next pass.
                                pattern = (closeParen == pattern.Length - 1) ? String.Empty : pattern.Substring(closeParen + 1);

                                break;

                            case '>':
                                // The link type is the character just before '>': "A ->" makes A a
                                // direct parent, "A ~>" makes A any ancestor. A bare '>' throws.
                                string preceding = pattern.Substring(0, ndx).Trim();
                                bool softlink = false;
                                if (preceding.EndsWith("-"))
                                {
                                    softlink = false;
                                    preceding = preceding.TrimEnd(new char[] { '-' });
                                }
                                else if (preceding.EndsWith("~"))
                                {
                                    softlink = true;
                                    preceding = preceding.TrimEnd(new char[] { '~' });
                                }
                                else
                                {
                                    throw new Exception("> symbol not preceded by ~ or -");
                                }

                                if (preceding == String.Empty && subPatterns.Count > 0)
                                {
                                    // the link follows a parenthesized group: it links that group
                                    subPatterns[0].softlink = softlink;
                                }
                                else
                                {
                                    subPatterns.Insert(0, new PatternNode(preceding, softlink));
                                }

                                // The rest, such as " B -> C", is trimmed and parsed on the next
                                // pass.
                                pattern = pattern.Substring(ndx + 1);

                                break;

                            // Alternatives are tested against the same widget. For example,
                            // "A|B|C" yields [C, B, A] with orSubSequence set, and matches if any
                            // one of them matches.
                            case '|':
                                this.orSubSequence = true;

                                // after a parenthesized group, the group itself is the alternative
                                if (ndx > 0 || subPatterns.Count == 0)
                                {
                                    subPatterns.Insert(0, new PatternNode(pattern.Substring(0, ndx)));
                                }

                                pattern = pattern.Substring(ndx + 1);
                                break;
                        }
                    }
                    while (pattern != String.Empty);

                    // With no operators left, the remaining text is the node's own pattern. With
                    // operators, trailing text such as the "C" in "A~>C" becomes the front
                    // subpattern.
                    if (subPatterns.Count == 0)
                    {
                        nodePattern = pattern;
                    }
                    else if (pattern != String.Empty)
                    {
                        subPatterns.Insert(0, new PatternNode(pattern));
                    }
                }

                /// <summary>
                /// Returns the index of the ')' that balances the '(' at indexOpen, or -1. For
                /// "(a(b)c)d" with indexOpen 0 the nesting level goes 1, 2, 1, 0 and the result is
                /// 6.
                /// </summary>
                public static int FindClosingParenthesis(int indexOpen, string pattern)
                {
                    int level = 1;
                    for (int i = indexOpen + 1, n = pattern.Length; i < n; i++)
                    {
                        if (pattern[i] == '(')
                        {
                            level++;
                        }
                        else if (pattern[i] == ')')
                        {
                            level--;
                            if (level == 0)
                            {
                                return i;
                            }
                        }
                    }

                    return -1;
                }

                /// <summary>
                /// Used for the segment before a '&gt;' so the link flag is set after normal
                /// parsing.
                /// </summary>
                private PatternNode(string pattern, bool softlink)
                    : this(pattern)
                {
                    this.softlink = softlink;
                }

                /// <summary>
                /// Only a leading and a trailing '*' have meaning, and every '*' is removed before
                /// comparing. "*Editor" tests EndsWith, "Foo*" tests StartsWith, "*Edit*" tests
                /// Contains, and "*" or "" matches everything. Class samples come from
                /// Type.ToString(), which gives the namespace-qualified name, so an exact class
                /// pattern has to include the namespace.
                /// </summary>
                private bool IsSimpleMatch(string pattern, string sample)
                {
                    bool beginsWithWildcard = pattern.StartsWith("*");
                    bool endsWithWildCard = pattern.EndsWith("*");

                    // strip asterisks
                    pattern = pattern.Replace("*", "");

                    if (pattern == String.Empty)
                    {
                        return true;
                    }
                    else if (beginsWithWildcard && endsWithWildCard)
                    {
                        return sample.Contains(pattern);
                    }
                    else if (beginsWithWildcard)
                    {
                        return sample.EndsWith(pattern);
                    }
                    else if (endsWithWildCard)
                    {
                        return sample.StartsWith(pattern);
                    }
                    else
                    {
                        return (pattern == sample);
                    }
                }

                /// <summary>
                /// Supplies the sample for an ancestor when the walk moves up: its Id for id
                /// selectors or its runtime Type for class selectors.
                /// </summary>
                private delegate Object SampleGetter(Node parent);

                private Object IdGetter(Node node)
                {
                    // A null Id is matched as an empty string, so the pattern "*" still matches
                    // it.
                    return (node.Id == null) ? String.Empty : node.Id;
                }

                private Object TypeGetter(Node node)
                {
                    return node.GetType();
                }

                /// <summary>
                /// Tests the pattern against sampleObject, then moves sampleObject and parent up
                /// one widget for each chained subpattern. A nested group walks up on its own
                /// copies of these values, so it advances this level's walk by one step, however
                /// deep it reached.
                /// </summary>
                private bool IsMatch(Node parent, Object sampleObject, SampleGetter sampleGet)
                {
                    bool match = false;

                    if (subPatterns.Count == 0)
                    {
                        string nodePat = nodePattern;
                        string subPat = sampleObject.ToString();

                        // A '$' prefix tests the base type instead, so "$*Panel" matches types
                        // derived from a Panel type. The sample then has to be a Type, as it is
                        // for class selectors. A type with no base type never matches.
                        if (nodePat.StartsWith("$"))
                        {
                            nodePat = nodePat.Substring(1).Trim();

                            Type baseType = ((Type)sampleObject).BaseType;
                            if (baseType == null)
                            {
                                return false;
                            }

                            subPat = baseType.ToString();
                        }

                        return IsSimpleMatch(nodePat, subPat);
                    }
                    else
                    {
                        // Counts matched segments. A chain needs all of them and an alternative
                        // set needs one.
                        int numMatching = 0;

                        for (int i = 0; i < subPatterns.Count; i++)
                        {
                            PatternNode node = subPatterns[i];
                            if (!node.IsMatch(parent, sampleObject, sampleGet))
                            {
                                if (node.softlink)
                                {
                                    // repeat with the next level up until the node is found or the chain ends
                                    i--;
                                }
                                else
                                {
                                    // A failed alternative does not move up the ancestor chain.
                                    // The next alternative is tried against the same sample.
                                    if (orSubSequence)
                                    {
                                        continue;
                                    }

                                    // A failed direct ('->') link ends the chain. numMatching then
                                    // stays below the count and the match fails.
                                    break;
                                }
                            }
                            else
                            {
                                numMatching++;
                                if (orSubSequence)
                                {
                                    break;
                                }
                            }

                            if (parent == null)
                            {
                                break;
                            }

                            // Nodes that are not widgets are skipped, so "direct parent" means the
                            // nearest enclosing widget and not the raw tree parent.
                            if (false == (parent is Widget))
                            {
                                parent = parent.GetParentOfType(typeof(Widget));
                            }

                            if (parent == null)
                            {
                                break;
                            }

                            // move one step up the chain
                            sampleObject = sampleGet(parent);
                            parent = parent.Parent;
                        }

                        // For example, "*Group -> *Slider" on a Slider inside a Group gives two
                        // matches out of two, so it is true. A Slider whose nearest widget
                        // ancestor is a Panel breaks at the second segment with one match.
                        match = (orSubSequence) ? (numMatching > 0) : (numMatching == subPatterns.Count);
                    }

                    return match;
                }

                public bool IsIdMatch(Node parent, string sample)
                {
                    // The chain starts with the candidate's own id. Ancestors contribute their Id
                    // values as the walk moves up.
                    return this.IsMatch(parent, sample, new SampleGetter(this.IdGetter));
                }

                public bool IsClassMatch(Node parent, Type type)
                {
                    // The chain starts with the candidate's type. Ancestors contribute their
                    // runtime types.
                    return this.IsMatch(parent, type, new SampleGetter(this.TypeGetter));
                }
            }
        }

        /// <summary>
        /// A rule of the sheet. With ControlClass set it describes a widget to create for a
        /// matching property (CreateWidgets). Without it, it is a list of property values for
        /// matching widgets (ApplyStyleSheet).
        /// </summary>
        public class StyleElement : Element
        {
            #region CLASS PROPERTIES

            private List<XmlBinding> properties = new List<XmlBinding>();
            [XmlElement("property")]
            public List<XmlBinding> Properties
            {
                get
                {
                    return properties;
                }
            }

            /// <summary>
            /// Applied to widgets created from this element, after construction. Values come from
            /// the bound data or the display name.
            /// </summary>
            private List<Binding> bindings = new List<Binding>();
            [XmlElement("binding")]
            public List<Binding> Bindings
            {
                get
                {
                    return bindings;
                }
            }

            /// <summary>
            /// Null marks a styling element. "auto" asks the EditorFactory for the type. An empty
            /// string creates nothing but still claims the element's Tag. Any other value is an
            /// assembly-qualified type name.
            /// </summary>
            private string controlClass = null;

            [XmlAttribute("control")]
            public string ControlClass
            {
                get
                {
                    return controlClass;
                }
                set
                {
                    controlClass = value;
                }
            }

            /// <summary>
            /// Names the widget's role for one property. Only the last-declared matching element
            /// with a given tag produces a widget, and the tag starts the generated widget id.
            /// </summary>
            private String tag = String.Empty;

            [XmlAttribute("tag")]
            public String Tag
            {
                get
                {
                    return tag;
                }
                set
                {
                    tag = value;
                }
            }

            [XmlIgnore]
            public bool IsControlElement
            {
                get
                {
                    return !(controlClass == null);
                }
            }

            #endregion

            public StyleElement()
            {
            }
        }

        /// <summary>
        /// Sets each non-constructor property of the style on obj unless tagsApplied already holds
        /// its target. Because callers go from the last element to the first, the last-declared
        /// matching element wins each property. An exception skips that property without recording
        /// it, so an earlier element may still set it.
        /// </summary>
        private void ApplyStyle(Tags tagsApplied, Object obj, StyleElement style)
        {
            foreach (XmlBinding binding in style.Properties)
            {
                try
                {
                    if (!binding.IsConstructorBinding && !tagsApplied.Contains(binding.Target))
                    {
                        // this is critical for substitutions
                        Object val = binding.Data;
                        // A cloneable value is copied for each widget so widgets do not share one
                        // mutable object. Other reference types are passed on as the same
                        // instance.
                        if (binding.Data is ICloneable)
                        {
                            val = ((ICloneable)binding.Data).Clone();
                        }
                        else if (!binding.Data.GetType().IsValueType)
                        {
                            Debugger.Break();
                        }

                        bool convExceptionThrown;
                        DataBinding.SetProperty(obj, binding.Target, val, out convExceptionThrown);

                        // Recorded only after the set has run, so earlier (lower-priority)
                        // elements skip this target.
                        tagsApplied.AddTags(binding.Target);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Shortcut with no skin override and no post-construction callback.
        /// </summary>
        public Widget CreateWidget(
          Node parent,
          int insertIndex,
          Type editorType,
          object datacontext,
          String propName,
          Type type,
          bool canWrite,
          String id,
          Editor.ChangeHandler changeHandler)
        {
            return CreateWidget(parent, insertIndex, editorType, datacontext, propName, type, canWrite, id, null, changeHandler, null);
        }

        /// <summary>
        /// Builds one widget of editorType, configures it, inserts it under parent, then styles it
        /// and binds its data. editorType has to expose one of the three constructors tried below,
        /// since the widget is used unchecked afterwards.
        /// </summary>
        public Widget CreateWidget(
          Node parent,
          int insertIndex,
          Type editorType,
          object datacontext,
          String propName,
          Type type,
          bool canWrite,
          String id,
          String skinOverride,
          Editor.ChangeHandler changeHandler,
          PostConstructionCallback postConstructCallback,
          params object[] callbackArgs)
        {
            // The skin is resolved before construction because the styled constructors receive it
            // as an argument.
            string skin = String.IsNullOrEmpty(skinOverride) ? GetSkin(parent, editorType, id) : skinOverride;

            Widget widget = null;

            // create the node

            // try (StyleSheet, Skin)
            ConstructorInfo ctor = editorType.GetConstructor(new Type[] { typeof(StyleSheet), typeof(string) });
            // Each later attempt runs only if the previous constructor lookup returned null, so
            // the first signature found wins.
            if (ctor != null)
            {
                widget = (Widget)ctor.Invoke(new object[] { this, skin });
            }

            // try (StyleSheet, Skin, Type)
            if (ctor == null)
            {
                ctor = editorType.GetConstructor(new Type[] { typeof(StyleSheet), typeof(string), typeof(Type) });
                if (ctor != null)
                {
                    widget = (Widget)ctor.Invoke(new object[] { this, skin, type });
                }
            }

            // try ()
            if (ctor == null)
            {
                ctor = editorType.GetConstructor(new Type[] { });
                if (ctor != null)
                {
                    widget = (Widget)ctor.Invoke(new object[] { });
                }
            }

            // Read-only properties give a read-protected widget.
            if (!canWrite)
            {
                widget.ReadProtect = true;
            }

            widget.EmSize = this.EmSize;
            widget.Id = id;

            if (postConstructCallback != null)
            {
                // The callback runs before the widget is inserted and styled, so it sees a bare,
                // unparented widget.
                postConstructCallback(widget, callbackArgs);
            }

            if (widget is Editor)
            {
                Editor editor = (Editor)widget;

                // The property name becomes the editor's binding path, resolved later against
                // DataContext.
                editor.Binding = propName;

                // need to respect the parent's parameter mask settings
                if (parent != null)
                {
                    // The nearest containing Editor passes its parameter mask on to the new
                    // editor.
                    Editor ceditor = (Editor)parent.GetContainerOfType(typeof(Editor));
                    if (ceditor != null)
                    {
                        editor.ParameterMaskTags.TagString = ceditor.ParameterMaskTags.TagString;
                    }
                }

                if (changeHandler != null)
                {
                    editor.Changed += changeHandler;
                }
            }

            // make sure that the children have been loaded, so it's ok to insert
            if (parent != null)
            {
                // A negative insertIndex appends. For example, -1 under a parent with three
                // children inserts at index 3.
                insertIndex = (insertIndex >= 0 || parent == null) ? insertIndex : parent.Children.Count;
                parent.Insert(insertIndex, widget, true /* resort */);
            }

            // Animations and change notifications stay off while the style and data context are
            // applied, so those initial assignments are not animated or reported.
            widget.DisableAnimations(true);

            widget.NotificationEnabled = false;
            // apply last, so the style stuff, like event handlers are hooked up before setting the datacontext

            // apply style sheet is called here first, so that anything in the style sheet that uses a binding
            // overrides (or supplements)
            ApplyStyleSheet(parent, widget);

            // apply specific stuff
            if (widget is Editor)
            {
                Editor editor = (Editor)widget;
                editor.DataContext = datacontext;
            }

            widget.NotificationEnabled = true;
            widget.DisableAnimations(false);

            return widget;
        }

        /// <summary>
        /// Removes every top-level balanced parenthesized group. For example, "(A|B) ~&gt; C"
        /// becomes " ~&gt; C". It stops at the first '(' with no closing ')'.
        /// </summary>
        private string StripParentheticalBlocks(string pattern)
        {
            while (true)
            {
                int openParen = pattern.IndexOf('(');
                int closeParen = Element.PatternNode.FindClosingParenthesis(openParen, pattern);
                if (openParen < 0 || closeParen < 0)
                {
                    break;
                }

                pattern = pattern.Remove(openParen, closeParen - openParen + 1);
                if (pattern == String.Empty)
                {
                    break;
                }
            }

            return pattern;
        }

        /// <summary>
        /// Wraps a selector that has a top-level '|' in parentheses. "A|B" becomes "(A|B)", while
        /// "(A|B)~&gt;C" stays as it is, so a prefix joined by '~&gt;' applies to the whole
        /// alternative set and not only to its last branch.
        /// </summary>
        private string ContainPattern(string pattern)
        {
            if (StripParentheticalBlocks(pattern).Contains("|"))
            {
                return "(" + pattern + ")";
            }
            else
            {
                return pattern;
            }
        }

        /// <summary>
        /// Joins a referencing element's selector (pattern0) with a referenced element's selector
        /// (pattern1) so the latter only matches inside the former. "*Panel" and "*Slider" give
        /// "*Panel~&gt;*Slider". Two empty selectors stay empty, which matches anything.
        /// </summary>
        private string ConcatenatePatterns(string pattern0, string pattern1)
        {
            //   A * * * * C
            // A B C D E F G

            pattern0 = ContainPattern(pattern0);
            pattern1 = ContainPattern(pattern1);

            if (pattern0 == String.Empty)
            {
                return pattern1;
            }
            else if (pattern1 == String.Empty)
            {
                // An empty inner selector still has to be restricted to descendants of pattern0,
                // so it becomes "pattern0~>*", meaning any widget below a pattern0 widget.
                return pattern0 + "~>*";
            }
            else
            {
                return pattern0 + "~>" + pattern1;
            }
        }

        /// <summary>
        /// Prefixes every element of the loaded sheet with the selectors of the referencing
        /// element, then splices them in just after it. They outrank that element and everything
        /// before it, and are outranked by elements after it.
        /// </summary>
        private void ExpandStyleSheetElements(int elementPosition, StyleSheet stylesheet)
        {
            StyleElement styleElement = elements[elementPosition];
            foreach (StyleElement element in stylesheet.elements)
            {
                // concatenate the given class pattern:
                //   P ~> P'
                
                element.Class = ConcatenatePatterns(styleElement.Class, element.Class);
                element.Id = ConcatenatePatterns(styleElement.Id, element.Id);

                // The loaded sheet already expanded its own references, so elements from deeper
                // sheets already carry their path and keep it.
                if (element.OriginalStyleSheetPath == String.Empty)
                {
                    element.OriginalStyleSheetPath = stylesheet.Path;
                }
            }

            elements.InsertRange(elementPosition + 1, stylesheet.elements);
        }

        /// <summary>
        /// Expands each element that has a "StyleSheet" property by loading that sheet and
        /// inserting its elements after it. Only the first "StyleSheet" property of an element
        /// counts.
        /// </summary>
        private void PostDeserialize()
        {
            for (int e = 0; e < elements.Count; e++ )
            {
                StyleElement element = elements[e];

                string styleSheetPath = null;
                foreach (XmlBinding binding in element.Properties)
                {
                    if (binding.Target == "StyleSheet")
                    {
                        styleSheetPath = (string)binding.Data;
                        break;
                    }
                }

                if (styleSheetPath != null)
                {
                    try
                    {
                        Type type = null;

                        // "#path > type,assembly" loads from a resource space identified by the
                        // type. A plain path is passed with a null resource space.
                        if (styleSheetPath.StartsWith("#"))
                        {
                            // load from a resource space
                            string[] pair = styleSheetPath.Split('>');
                            // For example, "#a/b.xml > Ns.Type,Asm" splits into the resource path
                            // "a/b.xml" and the type name. An extra '>' makes more than two parts
                            // and throws.
                            if (pair.Length != 2)
                            {
                                throw new Exception("Malformed resource path string. (" + styleSheetPath + ") It should be formatted as:  #resourcepath > typename,assemblyname");
                            }

                            styleSheetPath = pair[0].Replace("#", "").Trim();
                            type = Type.GetType(pair[1].Trim());
                        }

                        // Deserialize runs PostDeserialize on the loaded sheet, so its own
                        // references are already expanded when its elements are copied in.
                        StyleSheet stylesheetFromReferenceElement = Deserialize(type, styleSheetPath);
                        ExpandStyleSheetElements(e, stylesheetFromReferenceElement);

                        // Skips the inserted elements. They are already expanded, and revisiting
                        // them would load their references a second time.
                        e += stylesheetFromReferenceElement.elements.Count;
                    }
                    catch (Exception)
                    {
                        Debugger.Break();
                    }
                }
            }
        }

        /// <summary>
        /// The sheet's Path stays empty. Referenced sheets are still loaded through
        /// PostDeserialize.
        /// </summary>
        public static StyleSheet Deserialize(System.IO.Stream stream, bool closeStream)
        {
            StyleSheet styleSheet = (StyleSheet)SerializerCache.Deserialize(stream, closeStream, typeof(StyleSheet));
            styleSheet.PostDeserialize();
            return styleSheet;
        }

        public static StyleSheet Deserialize(Object resourceSpace, string path)
        {
            StyleSheet styleSheet = (StyleSheet)SerializerCache.Deserialize(resourceSpace, path, typeof(StyleSheet));
            // Path is set before PostDeserialize so ExpandStyleSheetElements records it in the
            // OriginalStyleSheetPath of the inserted elements.
            styleSheet.path = path;
            styleSheet.PostDeserialize();
            return styleSheet;
        }

        /// <summary>
        /// Uses the first DisplayAttribute, localizing the display name and, if asked, the category
        /// through ResManager against the declaring type, joined as "Category.Name". An empty
        /// category or "*" adds no prefix. Without the attribute the result is "_" plus the raw
        /// property name.
        /// </summary>
        private static string DisplayNameFromProperty(PropertyInfo propertyInfo, bool includeCategoryName)
        {
            object[] attrs = propertyInfo.GetCustomAttributes(typeof(DisplayAttribute), true);
            if (attrs.Length > 0)
            {
                DisplayAttribute displayAttr = (DisplayAttribute)attrs[0];
                string category = displayAttr.Category.ToString();

                string categoryName = String.Empty;
                if (includeCategoryName && category != String.Empty && category != "*")
                {
                    categoryName = ResManager.GetDisplayString(propertyInfo.DeclaringType, category);
                }

                string displayName = ResManager.GetDisplayString(propertyInfo.DeclaringType, displayAttr.DisplayName);
                
                // The dot is added only when both parts are non-empty, so a missing half leaves no
                // stray separator.
                if (categoryName != String.Empty && displayName != String.Empty)
                {
                    categoryName += ".";
                }
                return categoryName + displayName; // return value;
            }
            else
            {
                return "_" + propertyInfo.Name; // return undecorated name
            }
        }

        /// <summary>
        /// Builds a path-like display name for a binding. Property levels add their display names
        /// separated by '.', and list levels add "[index]". For example, a property, index 2, then
        /// a property give "A[2].B".
        /// </summary>
        public static string GetFullDisplayName(object obj, string binding, bool includeCategoryName)
        {
            DataBinding.PropertyChain chain = new DataBinding.PropertyChain(obj, binding);
            
            string fullDisplayName = String.Empty;
            
            foreach (DataBinding.PropertyChain.PropertyLevel item in chain.Chain)
            {
                if (item.ItemClass == DataBinding.PropertyChain.PropertyLevel.PropertyClass.Property)
                {
                    if (fullDisplayName != String.Empty)
                    {
                        fullDisplayName += ".";
                    }
                    
                    fullDisplayName += DisplayNameFromProperty(item.Info, includeCategoryName);
                }
                else
                {
                    // A list level has no PropertyInfo, so its index value is shown instead.
                    string listIndex = item.GetProperty(null).ToString();
                    fullDisplayName = fullDisplayName + "[" + listIndex + "]";
                }
            }
            
            return fullDisplayName;
        }

        /// <summary>
        /// Returns only the last level's display name. When the binding ends in a list index, the
        /// owning property one level up gives the name, plus the index text built by
        /// DataBinding.IndexPropertyString, so such a chain needs at least two levels.
        /// </summary>
        public static string GetDisplayName(object obj, string binding)
        {
            DataBinding.PropertyChain chain = new DataBinding.PropertyChain(obj, binding);
            
            DataBinding.PropertyChain.PropertyLevel lastItem = chain.LastItem;
            if (lastItem.ItemClass != DataBinding.PropertyChain.PropertyLevel.PropertyClass.Property)
            {
                string name = DisplayNameFromProperty(chain.Chain[chain.Chain.Count - 2].Info, false);
                return name + DataBinding.IndexPropertyString(chain.LastPropertyType, lastItem.ListIndex);
            }
            else
            {
                return DisplayNameFromProperty(lastItem.Info, false);
            }
        }

        /// <summary>
        /// Maps each enum member's value to its localized DisplayAttribute name, or to the member
        /// name if it has none. obj only selects the enum type. Two members with the same value
        /// make Add throw.
        /// </summary>
        public static Dictionary<Object, string> CreateEnumDisplayNameDictionary(Object obj)
        {
            Type objType = obj.GetType();
            if (!objType.IsEnum)
            {
                throw new NotSupportedException("object must be an enum type");
            }

            Dictionary<Object, string> dict = new Dictionary<object, string>();

            FieldInfo[] fields = objType.GetFields();
            foreach (FieldInfo field in fields)
            {
                // Filters out the special-name instance field that holds an enum's underlying
                // value, leaving only the declared members.
                if (!field.IsSpecialName)
                {
                    object fieldVal = field.GetValue(obj);
                    DisplayAttribute[] attrs = (DisplayAttribute[])field.GetCustomAttributes(typeof(DisplayAttribute), true);

                    if (attrs != null && attrs.Length > 0)
                    {
                        dict.Add(fieldVal, ResManager.GetDisplayString(fieldVal.GetType(), attrs[0].DisplayName));
                    }
                    else
                    {
                        dict.Add(fieldVal, field.Name);
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Chooses an editor type for a data type and its writability. It is used when a control
        /// element says "auto".
        /// </summary>
        public delegate Type EditorFactory(Type type, bool writeable);

        /// <summary>
        /// Runs on each new widget right after construction, with the args given to CreateWidgets.
        /// </summary>
        public delegate void PostConstructionCallback(Widget widget, params object[] args);

        /// <summary>
        /// Creates the widgets for one bound property. Control elements are scanned from last to
        /// first, and the first match for each Tag wins. The winning element's control is built,
        /// its Bindings are applied, and the widget is kept or removed.
        /// </summary>
        public void CreateWidgets(
          List<Widget> widgetList,
          Node parent,
          int insertIndex,
          EditorFactory factory,
          object datacontext,
          Type type,
          string propName,
          string idSuffix,
          string displayName,
          bool canWrite,
          Editor.ChangeHandler changeHandler,
          PostConstructionCallback postConstructCallback,
          params object[] callbackArgs)
        {
            // make sure the style list does not have duplicates
            Tags tagsApplied = new Tags();

            // Resolved once, so every widget from this call gets the same index. Each later
            // insertion lands at that position, ahead of the ones already placed there, before the
            // final Resort.
            insertIndex = (insertIndex >= 0 || parent == null) ? insertIndex : parent.Children.Count;

            // process each style
            for (int i = elements.Count - 1; i >= 0; i--)
            {
                StyleElement styleToApply = elements[i];

                // for each rule
                if (!styleToApply.IsControlElement)
                {
                    continue;
                }

                // The id selector is tested against the property name, not against the generated
                // widget id.
                if (!styleToApply.IsMatch(parent, type, propName))
                {
                    continue;
                }

                // An earlier element with a tag that a later one already produced is skipped.
                if (tagsApplied.Contains(styleToApply.Tag))
                {
                    continue;
                }

                // does the style sheet overwrite previous?
                tagsApplied.AddTags(styleToApply.Tag);

                // The tag is claimed before this check. An element with an empty control class
                // therefore hides earlier elements of the same tag without creating anything.
                if (styleToApply.ControlClass == String.Empty)
                {
                    continue;
                }

                try
                {
                    // For example, tag "label" and property "Width" with no suffix give the id
                    // "label_Width".
                    string id = styleToApply.Tag + "_" + ((idSuffix == String.Empty) ? propName : idSuffix);

                    // instantiate it
                    Type controlType = (styleToApply.ControlClass == "auto") ? factory(type, canWrite) : Type.GetType(styleToApply.ControlClass, true);

                    // create the widget
                    Widget widget = CreateWidget(parent, insertIndex, controlType, datacontext, propName, type, canWrite, id, null, changeHandler, postConstructCallback, callbackArgs);

                    if (widget != null)
                    {
                        bool removeWidget = false;
                        // apply the bindings
                        foreach (Binding binding in styleToApply.Bindings)
                        {
                            object val = null;

                            // "_displayname_" takes the text from the property's display name
                            // instead of from the data.
                            if (binding.Source == "_displayname_")
                            {
                                // A widget that needs a display name when there is none is
                                // discarded, and the remaining bindings are skipped.
                                if (displayName == String.Empty)
                                {
                                    removeWidget = true;
                                    break;
                                }

                                val = displayName;
                            }
                            else if (datacontext != null)
                            {
                                // Source is a path relative to the bound property's current value,
                                // not to the data context itself.
                                object propLHS = DataBinding.GetProperty(datacontext, propName);
                                val = DataBinding.GetProperty(propLHS, binding.Source);
                            }

                            // A null value leaves the widget property as the constructor and style
                            // left it.
                            if (val != null)
                            {
                                bool convExceptionThrown;
                                DataBinding.SetProperty(widget, binding.Target, val, out convExceptionThrown);
                            }
                        }

                        // CreateWidget has already inserted the widget, so removal takes it back
                        // out by id. A widget without a parent is simply left out of widgetList.
                        if (removeWidget)
                        {
                            if (parent != null)
                            {
                                parent.RemoveChildById(widget.Id);
                            }
                        }
                        else
                        {
                            if (widgetList != null)
                            {
                                widgetList.Add(widget);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // One Resort after all insertions puts the new widgets in final order.
            if (parent != null)
            {
                parent.Resort();
            }
        }

        /// <summary>
        /// Derives the type, name, writability and display name from a PropertyInfo. A null prop
        /// edits the data context object itself, with an empty name and display name, so elements
        /// that bind "_displayname_" produce no widget for it.
        /// </summary>
        public void CreateWidgets(
            List<Widget> widgetList,
            Node parent, 
            int insertPosition, 
            EditorFactory factory,
            object datacontext,
            PropertyInfo prop,
            Editor.ChangeHandler changeHandler,
            PostConstructionCallback postConstructCallback,
            params object[] callbackArgs)
        {
            Type editType = (prop == null) ? datacontext.GetType() : prop.PropertyType;
            String name = (prop == null) ? String.Empty : prop.Name;
            bool canWrite = ((prop == null) || prop.CanWrite);
            // Uses the DisplayAttribute name when present, or "_" plus the property name
            // otherwise.
            String displayName = (prop == null) ? name : StyleSheet.DisplayNameFromProperty(prop, false);

            CreateWidgets(widgetList, parent, insertIndex: insertPosition, factory: factory, datacontext: datacontext, 
                type: editType, propName: name, 
                idSuffix: string.Empty, displayName: displayName, 
                canWrite: canWrite, changeHandler: changeHandler, 
                postConstructCallback: postConstructCallback, callbackArgs: callbackArgs);
        }

        /// <summary>
        /// Applies every matching styling element to an existing widget, from the last-declared to
        /// the first, with a fresh set of applied targets so the last-declared match wins each
        /// property. Control elements are ignored.
        /// </summary>
        public void ApplyStyleSheet(Node parent, Widget widget)
        {
            widget.DisableAnimations(true);
            Tags stylesApplied = new Tags();

            for (int i = elements.Count - 1; i >= 0; i--)
            {
                StyleElement element = elements[i];
                if (!element.IsControlElement && element.IsMatch(parent, widget.GetType(), widget.Id))
                {
                    ApplyStyle(stylesApplied, widget, element);
                }
            }
            widget.DisableAnimations(false);
        }

        /// <summary>
        /// Returns the skin of the last-declared element that has a "Skin" property and matches the
        /// control. If no such element exists, it returns an empty string.
        /// </summary>
        public String GetSkin(Node parent, Type controlType, String id)
        {
            for (int i = elements.Count - 1; i >= 0; i--)
            {
                StyleElement element = elements[i];
                string skin = null;
                // Within one element the last "Skin" property wins.
                for (int j = element.Properties.Count - 1; j >= 0; j--)
                {
                    XmlBinding binding = element.Properties[j];
                    if (binding.IsConstructorBinding && binding.Target == "Skin")
                    {
                        skin = (string)binding.Data;
                        break;
                    }
                }

                // The skin is looked up before IsMatch, so elements without a skin never pay for
                // selector matching.
                if (skin != null && element.IsMatch(parent, controlType, id))
                {
                    return skin;
                }
            }
            return String.Empty;
        }
    }
}
