/*
 * Builds the canvas view for one atlas unit and wires it to the unit and its atlas. Colour, name,
 * size label, rotation, padding and lock indicator follow the unit one way. Position and size bind
 * two way through AtlasItemUnitConverter, so changes to the view's left, top, width or height are
 * converted back into the unit's X, Y, Width and Height. Two event handlers cover what the
 * bindings miss: one reloads the image when the preview texture slot changes, the other refreshes
 * size and position when the atlas unit size changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using AtlasPacker.Controls;
using System.Windows.Interop;
using System.Drawing.Drawing2D;
using ImageMagick;
using System.Drawing;
using System.Windows.Data;

namespace AtlasPacker
{
    static class UIFactory
    {
        const int previewMaxSize = 128;

        public static AtlasUnitView GenerateAtlasUnitView(AtlasUnit.Atlas atlas, AtlasUnit item,Canvas owner,float scale)
        {
            // Any null argument returns null before anything is added to the owner canvas, so
            // callers must check the result.
            if (owner == null) { return null; }
            if (item == null) { return null; }
            if (atlas == null) { return null; }

            AtlasUnitView unitView = new AtlasUnitView(item,scale);

            Binding backgroundBinding = new Binding("BackgroundColor");
            backgroundBinding.Source = item;
            backgroundBinding.Mode = BindingMode.OneWay;

            // The brush starts with the current colour, and the binding is set on the brush's
            // Color rather than on Background, so later colour changes update the same brush.
            SolidColorBrush scb = new SolidColorBrush(item.BackgroundColor);
            unitView.BaseGrid.Background = scb;
            BindingOperations.SetBinding(scb, SolidColorBrush.ColorProperty, backgroundBinding);

            string textureName = atlas.GetPreviewTextureName();
            // A null preview name becomes an empty string before the lookup; when no texture is
            // found, LoadTexture is skipped.
            textureName = textureName == null ? string.Empty : textureName;

            TextureInfo texture = item.GetTexture(textureName);
            if (texture != null)
            {
                unitView.LoadTexture(texture.Path);
            }

            unitView.Focusable = true;
            // Initial size is owner size × unit size × UnitSize; with an owner width of 512, a
            // unit width of 2 and a UnitSize of 0.25, that gives 256. The two-way Width and Height
            // bindings set below replace these local values.
            unitView.Width = owner.Width * item.Width * atlas.UnitSize;
            unitView.Height = owner.Height * item.Height * atlas.UnitSize;

            item.TexturesSet.OnElementChanged += (key, value) =>
            {
                // The preview slot is read on each event, so the handler follows the atlas if its
                // preview slot is switched later.
                if ((int)key != atlas.PreviewTextureName) { return; }
                TextureInfo info = (TextureInfo)value;
                // A null or empty path clears the shown image by loading an empty path.
                if (info.Path == null || info.Path == string.Empty) { unitView.LoadTexture(""); return; }
                unitView.LoadTexture(info.Path);
            };

            Binding nameBinding = new Binding("ObjectName");
            nameBinding.Source = item;
            unitView.NameLabel.SetBinding(ContentControl.ContentProperty, nameBinding);

            Binding sizeBinding = new Binding("AtlasPixelSize");
            sizeBinding.Source = item;
            sizeBinding.Mode = BindingMode.OneWay;
            sizeBinding.NotifyOnSourceUpdated = true;
            sizeBinding.Converter = new AtlasPointUnitConverter();
            unitView.SizeLabel.SetBinding(ContentControl.ContentProperty, sizeBinding);

            owner.Children.Add(unitView);

            Binding rotBinding = new Binding("Rotation");
            rotBinding.Source = item;
            rotBinding.Mode = BindingMode.OneWay;

            RotateTransform rt = new RotateTransform(0);

            // LayoutTransform, unlike RenderTransform, makes layout measure the rotated image; the
            // angle stays 0 until the binding supplies Rotation.
            unitView.Image.LayoutTransform = rt;
            BindingOperations.SetBinding(rt,RotateTransform.AngleProperty,rotBinding);

            Binding paddingBinding = new Binding("Padding");
            paddingBinding.Source = item;
            paddingBinding.Mode = BindingMode.OneWay;
            unitView.Image.SetBinding(FrameworkElement.MarginProperty,paddingBinding);

            Binding xBinding = new Binding("X");
            xBinding.Source = item;
            xBinding.Mode = BindingMode.TwoWay;
            // Each coordinate binding gets its own converter instance, created with the atlas and
            // this view.
            xBinding.Converter = new AtlasItemUnitConverter(atlas, unitView);
            unitView.SetBinding(Canvas.LeftProperty, xBinding);

            Binding yBinding = new Binding("Y");
            yBinding.Source = item;
            yBinding.Mode = BindingMode.TwoWay;
            yBinding.Converter = new AtlasItemUnitConverter(atlas,unitView);
            unitView.SetBinding(Canvas.TopProperty, yBinding);

            Binding widthBinding = new Binding("Width");
            widthBinding.Source = item;
            widthBinding.Mode = BindingMode.TwoWay;
            widthBinding.Converter = new AtlasItemUnitConverter(atlas, unitView);
            unitView.SetBinding(Canvas.WidthProperty, widthBinding);

            Binding heightBinding = new Binding("Height");
            heightBinding.Source = item;
            heightBinding.Mode = BindingMode.TwoWay;
            heightBinding.Converter = new AtlasItemUnitConverter(atlas, unitView);
            unitView.SetBinding(Canvas.HeightProperty, heightBinding);

            Binding lockedBinding = new Binding("Locked");
            lockedBinding.Source = item;
            lockedBinding.Mode = BindingMode.OneWay;
            lockedBinding.Converter = new System.Windows.Controls.BooleanToVisibilityConverter();
            unitView.LockingIndicator.SetBinding(UIElement.VisibilityProperty, lockedBinding);

            atlas.PropertyChanged += (sender, e) =>
            {
                // A UnitSize change leaves the unit's bound properties untouched, so no binding
                // fires by itself; UpdateTarget reruns each converter with the atlas's new state.
                if (e.PropertyName == "UnitSize")
                {
                    unitView.GetBindingExpression(FrameworkElement.WidthProperty).UpdateTarget();
                    unitView.GetBindingExpression(FrameworkElement.HeightProperty).UpdateTarget();

                    unitView.GetBindingExpression(Canvas.LeftProperty).UpdateTarget();
                    unitView.GetBindingExpression(Canvas.TopProperty).UpdateTarget();

                    unitView.Update();
                    unitView.UpdateLayout();
                }
            };

            return unitView;
        }
    }
}
