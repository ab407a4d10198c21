/*
 * An interactive editor surface for an AtlasUnit.Atlas. It keeps one AtlasUnitView per atlas item
 * in _views and keeps them in step with the item collection through RebuildView. It also tracks a
 * Selection and reports changes through OnSelectionChanged. Mouse handlers implement click,
 * Ctrl-click toggling, dragging of the selection and rectangle selection. Zoom and pan are done by
 * sizing targetCanvas and translating BaseGrid. While the atlas reports async work through
 * OnAsyncFinished, the whole control is disabled.
 */
using AtlasPacker;
using AtlasPacker.Controls;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace AtlasPacker.Controls
{
    public partial class AtlasView : UserControl
    {
        /// <summary>
        /// Handlers receive selection.selectedObjects as InvokeOnSelectionChanged passes it.
        /// </summary>
        public delegate void SelectionChangedEventHandler(object sender, List<AtlasUnit> selection);

        /// <summary>
        /// BindToAtlas binds this to the atlas's PreviewTextureName. Each change reloads every unit
        /// view's preview from that texture index.
        /// </summary>
        public static readonly DependencyProperty PreviewTextureIndexProperty = DependencyProperty.Register("PreviewTextureIndex", typeof(Int32), typeof(AtlasView), new FrameworkPropertyMetadata(new PropertyChangedCallback(OnPreviewTextureIndexChanged)));

        /// <summary>
        /// Group size property declaration
        /// </summary>
        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register("Size", typeof(Int32), typeof(AtlasView), new FrameworkPropertyMetadata(new PropertyChangedCallback(OnAtlasSizeChanged)));

        public static readonly DependencyProperty AtlasSourceProperty = DependencyProperty.Register("AtlasSource", typeof(AtlasUnit.Atlas), typeof(AtlasView), new FrameworkPropertyMetadata(new PropertyChangedCallback(OnAtlasSourceChanged)));
        /// <summary>
        /// Animation is prohibited and the default update trigger is PropertyChanged. The callback
        /// sizes the canvas from AtlasSource.Aspect rather than from the new property value.
        /// </summary>
        public static readonly DependencyProperty AspectProperty = DependencyProperty.Register("Aspect", typeof(Aspect), typeof(AtlasView), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnAspectChanged, null, true, UpdateSourceTrigger.PropertyChanged));

        public event SelectionChangedEventHandler OnSelectionChanged;

        public float ScreenSize { get => screenSize; set => screenSize = value; }

        /// <summary>
        /// Canvas pixels per normalized atlas unit at zoom 1. Each view receives it when created,
        /// so a later change does not reach existing views.
        /// </summary>
        float screenSize = 512.0f;

        /// <summary>
        /// Starts without an atlas and is replaced with a new Selection whenever AtlasSource
        /// changes.
        /// </summary>
        private Selection selection = new Selection(null);

        /// <summary>
        /// Only items with an entry here can be selected or dragged. Many methods index it directly
        /// and require that entry.
        /// </summary>
        protected Dictionary<AtlasUnit, AtlasUnitView> _views = new Dictionary<AtlasUnit, AtlasUnitView>();
        /// <summary>
        /// The current zoom factor. New views are scaled to it on creation.
        /// </summary>
        private float m_scale = 1.0f;

        public AtlasView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Called from the tunnelling PreviewMouseDown, so it runs before any unit view's own
        /// mouse-down handler. A press that hits no view clears the selection.
        /// </summary>
        private void CheckEmptySpaceClick()
        {
            foreach (var v in _views)
            {
                if (v.Value.IsMouseOver)
                    return;
            }

            ClearSelection();
        }

        public Aspect Aspect
        {
            get { return (Aspect)GetValue(AspectProperty); }
            set { SetValue(AspectProperty, value); }
        }

        [Category("Data"), Bindable(true)]
        public AtlasUnit.Atlas AtlasSource
        {
            get { return (AtlasUnit.Atlas)GetValue(AtlasSourceProperty); }
            set
            {
                // When the value changes, SetValue synchronously runs OnAtlasSourceChanged, which
                // already unbinds, rebinds and rebuilds. These outer calls repeat the work, and
                // the -= before += in BindToAtlas keeps each handler attached once.
                UnbindFromAtlas();
                SetValue(AtlasSourceProperty, value);
                BindToAtlas();
            }
        }

        public int PreviewTextureIndex
        {
            get { return (int)GetValue(PreviewTextureIndexProperty); }
            set { SetValue(PreviewTextureIndexProperty, value); }
        }
        static void OnPreviewTextureIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var atlasView = d as AtlasView;
            foreach (var v in atlasView._views)
            {
                // Each view skips the load when the path equals the one it last requested.
                v.Value.LoadTexture(v.Key.GetTexture((int)e.NewValue).Path);
            }
        }
        public int Size
        {
            get { return (int)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }

        private static void OnAspectChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var atlasView = d as AtlasView;
            // For example, screenSize 512 at m_scale 1 with NormalizedWidth 0.5 gives a canvas 256
            // wide. AtlasSource must be non-null here.
            atlasView.targetCanvas.SetValue(WidthProperty, (double)atlasView.GetScreenSize() * atlasView.AtlasSource.Aspect.NormalizedWidth);
            atlasView.targetCanvas.SetValue(HeightProperty, (double)atlasView.GetScreenSize() * atlasView.AtlasSource.Aspect.NormalizedHeight);
        }
        /// <summary>
        /// Views are taken off the canvas and the empty selection is reported before the map is
        /// emptied. No Selected flags are reset, because the views are discarded.
        /// </summary>
        void ClearView()
        {
            foreach (var v in _views)
            {
                targetCanvas.Children.Remove(v.Value);
            }

            selection.Clear();
            InvokeOnSelectionChanged();

            _views.Clear();
        }

        void UnbindFromAtlas()
        {
            if (_atlas != null)
            {
                if (_atlas.Items != null)
                {
                    _atlas.Items.CollectionChanged -= (_atlas_CollectionChanged);
                }
                // A delegate built anew still removes the earlier one, since delegate equality
                // compares target and method.
                _atlas.OnAsyncFinished -= new AtlasUnit.Atlas.FreezeDelegate(_atlas_OnFreeze);
            }
        }



        public void FocusOnCenter()
        {
            // For example, a 512 by 256 canvas gives an offset of (-256, -128). This replaces any
            // earlier pan.
            BaseGrid.RenderTransform = new TranslateTransform(-targetCanvas.Width / 2, -targetCanvas.Height / 2);
        }

        AtlasUnit.Atlas _atlas = null;

        void BindToAtlas()
        {
            // The view's own size and margin are zeroed on every bind.
            this.Width = 0;
            this.Height = 0;
            this.Margin = new Thickness(0, 0, 0, 0);

            // With no atlas or no item collection, nothing is subscribed or bound.
            if (_atlas != null && _atlas.Items != null)
            {
                _atlas.Items.CollectionChanged -= (_atlas_CollectionChanged);
                _atlas.Items.CollectionChanged += (_atlas_CollectionChanged);
                _atlas.OnAsyncFinished -= new AtlasUnit.Atlas.FreezeDelegate(_atlas_OnFreeze);
                _atlas.OnAsyncFinished += new AtlasUnit.Atlas.FreezeDelegate(_atlas_OnFreeze);

                var aspectBinding = new Binding("Aspect")
                {
                    Source = _atlas,
                    Mode = BindingMode.OneWay,
                };
                var previewTextureBinding = new Binding("PreviewTextureName")
                {
                    Source = _atlas,
                    Mode = BindingMode.OneWay,
                };
                var sizeBinding = new Binding("Size")
                {
                    Source = _atlas,
                    Mode = BindingMode.OneWay,
                };

                // Setting these one-way bindings can immediately run the Aspect, preview index and
                // Size callbacks with the new atlas's values.
                SetBinding(AspectProperty, aspectBinding);
                SetBinding(PreviewTextureIndexProperty, previewTextureBinding);
                SetBinding(SizeProperty, sizeBinding);

                FocusOnCenter();
            }
        }

        private void _atlas_OnFreeze(bool bNewState)
        {
            // Marshalled to the UI thread because the event may be raised by background work. A
            // true state disables the control and all its children.
            this.Dispatcher.Invoke(new Action(() => {
                if (bNewState)
                    IsEnabled = false;
                else
                    IsEnabled = true;
            }));
        }

        /// <summary>
        /// A Size change only refreshes each view's size label. It does not touch layout.
        /// </summary>
        static void OnAtlasSizeChanged(DependencyObject dObject, DependencyPropertyChangedEventArgs args)
        {
            UpdateAtlasView(dObject as AtlasView);
        }

        static void UpdateAtlasView(AtlasView atlasView)
        {
            foreach (var vkp in atlasView._views)
            {
                vkp.Value.Update();
            }
        }

        static void OnAtlasSourceChanged(DependencyObject dObject, DependencyPropertyChangedEventArgs args)
        {
            var atlasView = dObject as AtlasView;
            atlasView.UnbindFromAtlas();

            atlasView._atlas = dObject.GetValue(AtlasSourceProperty) as AtlasUnit.Atlas;
            atlasView.selection = new Selection(atlasView._atlas);
            // Views are rebuilt here, so an atlas set through a binding gets them as well as one
            // set through the property. Reset drops all old views before the new atlas's preview
            // index reaches them, so the Add below builds views only for the new atlas items.
            atlasView.RebuildView(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            atlasView.BindToAtlas();
            // The whole Items collection is passed as NewItems, and CreateView skips any item that
            // already has a view.
            atlasView.RebuildView(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, atlasView.AtlasSource.Items));
        }

        private void _atlas_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RebuildView(e);
        }


        private void RemoveView(AtlasUnit item)
        {
            // Throws KeyNotFoundException for an item without a view.
            var atlasUnitView = _views[item];
            _views.Remove(item);
            targetCanvas.Children.Remove(atlasUnitView);
        }
        private void CreateView(AtlasUnit item)
        {
            // A duplicate add is ignored, so rebuilding with items already shown is harmless.
            if (_views.ContainsKey(item))
                return;

            // The factory receives targetCanvas along with the atlas, item and screen size.
            var atlasUnitView = UIFactory.GenerateAtlasUnitView(AtlasSource, item, targetCanvas, ScreenSize);
            _views.Add(item, atlasUnitView);
            atlasUnitView.Scale(m_scale);

            // On release, Ctrl toggles this item within the selection, and a plain click narrows
            // the selection to this item alone. Marking the event handled stops it from bubbling
            // further.
            atlasUnitView.MouseLeftButtonUp += delegate (object s, MouseButtonEventArgs ev) {
                captureCoords = ev.GetPosition(targetCanvas);
                ev.Handled = true;
                if (Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftCtrl))
                    AddToSelection(item, true);
                else
                {
                    ClearSelection();
                    AddToSelection(item);
                }
            };

            atlasUnitView.MouseLeftButtonDown += delegate (object s, MouseButtonEventArgs ev) {
                captureCoords = ev.GetPosition(targetCanvas);
                ev.Handled = true;
                // Pressing an item that is already selected keeps the whole selection, so a
                // following drag moves the group.
                if (selection.Contains(item)) return;
                // With Ctrl held, the press changes nothing; the toggle happens on release.
                if (!Keyboard.IsKeyDown(Key.RightCtrl) && !Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    ClearSelection();
                    AddToSelection(item);
                }
            };
        }

        public List<AtlasUnit> GetSelection()
        {
            // Returns the Selection's own list.
            return selection.selectedObjects;
        }

        /// <summary>
        /// Runs on every canvas mouse-up, dragged or not, and passes each selected unit to
        /// AtlasSource.Align.
        /// </summary>
        void Align()
        {
            foreach (var sel in selection.selectedObjects)
            {
                AtlasSource.Align(sel);
            }
        }

        /// <summary>
        /// Notifies even when the selection was already empty.
        /// </summary>
        public void ClearSelection()
        {
            selection.Clear();

            foreach (var kvp in _views)
                kvp.Value.Selected = false;

            InvokeOnSelectionChanged();
        }

        void InvokeOnSelectionChanged()
        {
            if (OnSelectionChanged != null)
                OnSelectionChanged(this, selection.selectedObjects);
        }

        /// <summary>
        /// Ignores null and units without a view. With xor set, a selected unit is removed;
        /// otherwise the unit is added. Each call raises one notification.
        /// </summary>
        void AddToSelection(AtlasUnit unit, bool xor = false)
        {
            if (unit == null) return;

            if (!_views.Keys.Contains(unit)) return;

            if (xor && selection.Contains(unit))
            {
                selection.Remove(unit);
                _views[unit].Selected = false;
            }
            else
            {
                selection.Add(unit);
                _views[unit].Selected = true;
            }

            InvokeOnSelectionChanged();
        }
        /// <summary>
        /// Reset discards every view. Otherwise, an item found in both OldItems and NewItems counts
        /// as moved and keeps its view. An old item loses its view and its selection only when
        /// AtlasSource.Items no longer holds it. A new item gets a view unless it was also an old
        /// item. For example, a Replace of [a] with [b] drops a's view (if a is gone) and creates
        /// b's.
        /// </summary>
        void RebuildView(NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                ClearView();
                return;
            }
            var oldItems = e.OldItems;
            // A copy, because the event's NewItems list is read-only and a move is taken out of it.
            var newItems = e.NewItems == null ? null : new System.Collections.ArrayList(e.NewItems);

            if (oldItems != null)
            {
                foreach (var oldItem in oldItems)
                {
                    if (oldItem != null)
                    {
                        if (newItems != null && newItems.Contains(oldItem))
                            newItems.Remove(oldItem);
                        else if (!AtlasSource.Items.Contains<object>(oldItem))
                        {
                            RemoveView(oldItem as AtlasUnit);

                            selection.Remove(oldItem as AtlasUnit);
                            InvokeOnSelectionChanged();
                        }
                    }
                }
            }

            if (e.NewItems != null)
            {
                // Iterates the copy, so moved items taken out of it above get no new view.
                foreach (var newItem in newItems)
                {
                    if (newItem != null)
                        if (oldItems == null || !oldItems.Contains(newItem))
                            CreateView(newItem as AtlasUnit);
                }
            }
        }

        public void Pan(Vector delta)
        {
            // Adds the delta to the current offsets and replaces the transform with a plain
            // translation.
            var tr = BaseGrid.RenderTransform.Value.OffsetX;
            var tu = BaseGrid.RenderTransform.Value.OffsetY;

            BaseGrid.RenderTransform = new System.Windows.Media.TranslateTransform(tr + delta.X, tu + delta.Y);
        }

        /// <summary>
        /// For example, 512 at m_scale 1.5 gives 768.
        /// </summary>
        private float GetScreenSize()
        {
            return screenSize * m_scale;
        }
        public void Focus(Point focus)
        {
        }
        public void Scale(float scale, Point focus)
        {
            // The ratio of new zoom to old. Going from 1 to 2 with focus (100, 50) gives t = (100
            // - 200, 50 - 100) = (-100, -50), which is added to the current translation.
            var localScale = scale / m_scale;
            m_scale = scale;

            var tr = BaseGrid.RenderTransform.Value.OffsetX;
            var tu = BaseGrid.RenderTransform.Value.OffsetY;

            var t = (focus - new Point(focus.X * localScale, focus.Y * localScale));

            BaseGrid.RenderTransform = new System.Windows.Media.TranslateTransform(tr + t.X, tu + t.Y);

            targetCanvas.SetValue(WidthProperty, (double)GetScreenSize() * AtlasSource.Aspect.NormalizedWidth);
            targetCanvas.SetValue(HeightProperty, (double)GetScreenSize() * AtlasSource.Aspect.NormalizedHeight);

            foreach (var v in _views)
            {
                // Unit views ignore a non-positive scale.
                v.Value.Scale(scale);
            }
            Focus(focus);
        }

        private void targetCanvas_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                var currCoords = e.GetPosition(targetCanvas);
                // A drag starts only once the pointer has left captureCoords while over a selected
                // view. After that, Moving stays true until mouse-up.
                Moving = Moving || (currCoords != captureCoords && (IsMouseInSelection()));
                if (!Moving) return;
                // Capturing keeps move events arriving while the pointer leaves the canvas.
                Mouse.Capture(targetCanvas);

                foreach(var v in selection.selectedObjects)
                {
                    var atlasViewUnit = _views[v];
                    var left = Canvas.GetLeft(atlasViewUnit);
                    var top = Canvas.GetTop(atlasViewUnit);

                    // Only the views move here. For example, capture (10, 10) and current (15, 12)
                    // shift each selected view by (5, 2).
                    Canvas.SetLeft(atlasViewUnit, currCoords.X - captureCoords.X + left);
                    Canvas.SetTop(atlasViewUnit, currCoords.Y - captureCoords.Y + top);
                }
                // Resetting the anchor makes each move apply only the step since the last event.
                captureCoords = currCoords;
            }
        }

        private bool IsMouseInSelection()
        {
            foreach (var unit in selection.selectedObjects)
                if (_views[unit].IsMouseOver)
                    return true;
            return false;
        }

        private void targetCanvas_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                CheckEmptySpaceClick();
            }
        }

        private void targetCanvas_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Unlike DeleteSelectedItems, this path does not check IsFrozen or clear the selection
            // itself.
            if (e.Key == Key.Delete)
            {
                AtlasSource.DeleteItems(selection.selectedObjects);
            }

            // The minus and plus keys change the width of every selected unit by one.
            if (e.Key == Key.OemMinus)
                AddWidth(-1);
            if (e.Key == Key.OemPlus)
                AddWidth(1);
        }

        private void AddWidth(int v)
        {
            foreach(var unit in GetSelection())
            {
                // Adds directly to each selected unit's Width, with no lower bound applied here.
                unit.Width += v;
            }
        }

        /// <summary>
        /// The last pointer position in canvas coordinates. Drag deltas and the drag-start test are
        /// measured from it.
        /// </summary>
        Point captureCoords = new Point();
        bool Moving = false;

        Point Mul(Point r, double v)
        {
            return new Point(r.X * v, r.Y * v);
        }

        internal void Select(IList<AtlasUnit> items)
        {
            // Requests are ignored while the atlas is frozen. Items without a view are skipped by
            // AddToSelection, which notifies once per item on top of the clear and the final
            // notification.
            if (!AtlasSource.IsFrozen)
            {
                ClearSelection();
                foreach (var item in items)
                {
                    AddToSelection(item);
                }
                InvokeOnSelectionChanged();
            }
        }

        internal void Select(AtlasUnit item)
        {
            Select(new List<AtlasUnit>() { item });
        }

        /// <summary>
        /// Converts the canvas-pixel rectangle into atlas units before selecting. It is skipped
        /// while frozen or during a drag.
        /// </summary>
        internal void Select(Rect rect)
        {
            if (AtlasSource.IsFrozen)
                return;
            if (Moving) return;
            ClearSelection();

            // For example, screenSize 512, m_scale 1 and UnitSize 1 give u = 1/512, so a canvas
            // point at (256, 128) becomes (0.5, 0.25).
            var u = 1.0f / GetScreenSize() / _atlas.UnitSize;

            var r = new Rect(Mul(rect.TopLeft, u), Mul(rect.BottomRight, u));

            selection.Select(r);

            // Every unit that Selection.Select picks must have a view.
            foreach (var unit in selection.selectedObjects)
            {
                _views[unit].Selected = true;
            }

            InvokeOnSelectionChanged();
        }

        private void targetCanvas_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            Align();
            // The event is marked handled only after a drag, so a plain click still reaches the
            // unit views' mouse-up handlers.
            e.Handled = Moving;
            Moving = false;
            captureCoords = e.GetPosition(targetCanvas);
            targetCanvas.ReleaseMouseCapture();
        }

        /// <summary>
        /// Does nothing while frozen. Otherwise the items are deleted, then the selection is
        /// emptied and the change reported.
        /// </summary>
        internal void DeleteSelectedItems()
        {
            if (!AtlasSource.IsFrozen)
            {
                AtlasSource.DeleteItems(selection.selectedObjects);
                selection.Clear();
                InvokeOnSelectionChanged();
            }
        }
    }
}
