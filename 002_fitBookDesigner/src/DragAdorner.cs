/*
 * Draws a see-through preview of dragged content above the element it adorns, offset so the grab
 * point stays under the pointer. Given one element, it paints that element into a rectangle that
 * becomes its only visual child. Given several, which must all be Image controls, it draws their
 * sources stacked itself and has no child. Setting LeftOffset or TopOffset asks the adorner layer
 * to redo layout, and GetDesiredTransform then adds the stored shift.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;

namespace fit.BookDesigner
{
    public class DragAdorner : Adorner
    {
        /// <summary>
        /// Brush-filled preview rectangle; it stays null when built from an image array.
        /// </summary>
        protected UIElement _child;
        /// <summary>
        /// Where the pointer grabbed the content, subtracted from each new position.
        /// </summary>
        protected double XCenter;
        protected double YCenter;
        private double _leftOffset;
        private double _topOffset;

        /// <summary>
        /// Images drawn directly in OnRender when built from several elements.
        /// </summary>
        private List<Image> ImageList = new List<Image>();

        public DragAdorner(UIElement owner) : base(owner)
        {
        }

        public DragAdorner(UIElement owner, UIElement adornElement, double opacity, Point dragPos)
            : base(owner)
        {
            var brush = new VisualBrush(adornElement) { Opacity = opacity };
            // Sizes the preview to the element's drawn bounds, including its descendants.
            var size = VisualTreeHelper.GetDescendantBounds(adornElement);
            var rect = new Rectangle { Width = size.Width, Height = size.Height };
            XCenter = dragPos.X;
            YCenter = dragPos.Y;

            rect.Fill = brush;
            _child = rect;
        }

        public DragAdorner(UIElement owner, UIElement[] adornElements, double opacity, Point dragPos)
            : base(owner)
        {
            ImageList.Clear();

            // Each element is cast to Image, so any other type throws InvalidCastException.
            for (int i = 0; i < adornElements.Length; i++)
                ImageList.Add((Image)adornElements[i]);

            XCenter = dragPos.X;
            YCenter = dragPos.Y;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {           
            // Without images only the base render runs and the child rectangle draws itself.
            if (ImageList.Count==0)
                base.OnRender(drawingContext);
            else
            {
                // Images are stacked 100 units apart, so the third image starts at y = 200.
                for (int i = 0; i < ImageList.Count; i++)
                    drawingContext.DrawImage(ImageList[i].Source, new Rect(0, i * 100, ImageList[i].Width, ImageList[i].Height));
            }
        }

        public double LeftOffset
        {
            get
            {
                return _leftOffset;
            }
            set
            {
                // Stores the shift, not the given value: setting 300 with XCenter 40 stores 260,
                // which the getter then returns.
                _leftOffset = value - XCenter;
                UpdatePosition();
            }
        }
        public double TopOffset
        {
            get
            {
                return _topOffset;
            }
            set
            {
                _topOffset = value - YCenter;
                UpdatePosition();
            }
        }

        private void UpdatePosition()
        {
            // Before the adorner is added to a layer, Parent is not an AdornerLayer and nothing is
            // updated.
            var adorner = this.Parent as AdornerLayer;

            if (adorner != null)
            {
                adorner.Update(AdornedElement);
            }
        }

        protected override Visual GetVisualChild(int index)
        {
            return _child;
        }

        protected override int VisualChildrenCount
        {
            get
            {
                // Count is 1 only in the single-element case, when the rectangle exists.
                return _child == null ? 0 : 1;
            }
        }

        protected override Size MeasureOverride(Size finalSize)
        {
            if (_child == null)
                return new Size(0, 0);
            _child.Measure(finalSize);
            return _child.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (_child != null)
                _child.Arrange(new Rect(_child.DesiredSize));
            return finalSize;
        }

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            var result = new GeneralTransformGroup();
            result.Children.Add(base.GetDesiredTransform(transform));
            // Applied after the base transform, shifting the whole preview by the stored offsets.
            result.Children.Add(new TranslateTransform(_leftOffset, _topOffset));
            return result;
        }
    }
}
