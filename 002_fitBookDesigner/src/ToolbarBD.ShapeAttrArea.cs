/*
 * Copies the stroke, arrow, corner and fill settings of a selected MShape into the toolbar's
 * attribute controls. UseCustomTemplate decides whether the TE_ controls or the standard controls
 * are filled. Each stroke or fill color goes through SetSelectedCmyk, which writes a color type
 * and index into shared fields by ref; GetSelectedCmykColor then turns those fields back into a
 * CMYK string for brushes and tooltips. Thickness and radius are converted from dots to
 * millimetres with DotToMM.
 */
namespace fit.BookDesigner
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;
    using System.Windows.Shapes;

    /// <summary>
    /// Partial class Shape Tools
    /// </summary>      
    public partial class ToolbarBD : UserControl
    {
        /// <summary>
        /// 선택된 Shape의 Border 정보를 Attribute Area에 설정
        /// </summary>
        /// <param name="shape"></param>
        private void ChangeAttribute2AttrAreaByShape(Shape shape)
        {
            // Exact type comparison, so subclasses of MShape are rejected as well as other shapes,
            // and the controls keep their previous values.
            if (shape.GetType() != typeof(MShape)) return;
            var mshape = (MShape)shape;
         
            // A null Stroke means no outline: only CImageLineStroke is checked, and the thickness,
            // color and line-type controls are not updated.
            if (shape.Stroke != null)
            {
                CImageLineStroke.IsChecked = false;

                // Shape의 두께 
                CImageLineWidthSpinner.Value = DotToMM(shape.StrokeThickness);
                // SetSelectedCmyk fills StrokeCmykColorType and StrokeSelectedCmykIndex, which the
                // next line reads, so these two calls must stay in this order.
                SetSelectedCmyk(mshape.StrokeColor, ref StrokeCmykColorType, ref StrokeSelectedCmykIndex);

                string cmyk = GetSelectedCmykColor(StrokeCmykColorType, StrokeSelectedCmykIndex);

                if (UseCustomTemplate)
                {
                    TE_StrokeColorBorder.Background = new SolidColorBrush(CmykStringToColor(cmyk));
                    TE_LineTypeCombo.SelectedIndex = ((MShape)shape).SType;

                    // 두께 
                    TE_LineWidthSpinner.Value = DotToMM(shape.StrokeThickness);

                    if (UseCustomTemplate)
                    {
                        // In template mode the resolved stroke CMYK is also stored in the current
                        // page's data, keyed by the name of the selectedShape field rather than
                        // the parameter.
                        PageData cpDatas = PageDatas.GetPageData(CurrentPageIdx);
                        cpDatas.SetItemColor(selectedShape.Name, cmyk);
                    }
                }
                else
                {
                    StrokeColorBorder.Background = new SolidColorBrush(CmykStringToColor(cmyk));
                    CImageLineTypeCombo.SelectedIndex = ((MShape)shape).SType;
                }

                SetCmykValueToTooltip(StrokeColorButton, cmyk);

                if (UseCustomTemplate)
                {
                    Toolbar_TE_Sepa20.Visibility = TE_LineStyle_Panel.Visibility = Visibility.Visible;
                }
                else
                {
                    // In standard mode the template fill panel and its separator are hidden while
                    // the stroke is shown.
                    TE_FillColor_Panel.Visibility = Toolbar_TE_Sepa20.Visibility = Visibility.Collapsed;
                }
                
            }
            else
            {
                CImageLineStroke.IsChecked = true;
            }

            // 직선이면 Arrow 존재 확인
            if (((MShape)shape).Type == MShape.ShapeType.Line)
            {
                // The arrow values are used directly as combo indices, so the combo item order
                // must match the StartArrow and EndArrow numbering.
                CArrowStartCombo.SelectedIndex = ((MShape)shape).StartArrow;
                CArrowEndCombo.SelectedIndex = ((MShape)shape).EndArrow;
                if (UseCustomTemplate)
                {
                    Toolbar_TE_Sepa20.Visibility = TE_LineStyle_Panel.Visibility = Visibility.Visible;
                    TE_LineStyle_Panel2.Visibility = Visibility.Visible;
                }
            }

            // 사각형이면 Corner radius 확인
            if (((MShape)shape).Type == MShape.ShapeType.Box)
            {
                // Only RadiusX is read, and it is shown in millimetres.
                if (UseCustomTemplate) TE_CornerR.Value = DotToMM(((MShape)shape).RadiusX);
                else TCornerRadiusSpinner.Value = DotToMM(((MShape)shape).RadiusX);
            }

            // Fill있으면 표시
            if (shape.Fill == null)
            {
                // Index 0 means no fill and index 1 means a solid fill; the null check covers a
                // combo that has not been created.
                if (CBoxFillCombo != null) CBoxFillCombo.SelectedIndex = 0;

                if (UseCustomTemplate)
                {
                    TE_FillColor_Panel.Visibility = Toolbar_TE_Sepa20.Visibility = Visibility.Collapsed;
                }
            }
            else if (shape.Fill.GetType() == typeof(SolidColorBrush))
            {
                // This branch is reached only for SolidColorBrush fills; any other brush type
                // leaves the fill controls unchanged.
                SetSelectedCmyk(mshape.FillColor, ref FillCmykColorType, ref FillSelectedCmykIndex);

                string cmyk = GetSelectedCmykColor(FillCmykColorType, FillSelectedCmykIndex);

                if (UseCustomTemplate)
                {
                    TE_FillColor_Panel.Visibility = Toolbar_TE_Sepa20.Visibility = Visibility.Visible;
                    TE_FillColorBorder.Background = new SolidColorBrush(CmykStringToColor(cmyk));
                }
                else FillColorBorder.Background = new SolidColorBrush(CmykStringToColor(cmyk));

                if (CBoxFillCombo != null) CBoxFillCombo.SelectedIndex = 1;

                // The tooltip goes on whichever fill button belongs to the active mode.
                SetCmykValueToTooltip(UseCustomTemplate? TE_FillColorButton : FillColorButton, cmyk);
            }
        }

        /// <summary>
        /// Image Attribute Area Visibility ToggleGroup Change Event
        /// currentShape에 따라 설정해줌
        /// </summary>
        public void ChangeItemAttrAreaVisibility()
        {
            // Forwards to the overload with false.
            ChangeItemAttrAreaVisibility(false);
        }
    }
}
