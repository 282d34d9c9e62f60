/*
 * Defines the toolbar's drawing modes and one method that recomputes which toolbar groups, tabs
 * and panels are visible, enabled or selected. The method reads the selection fields
 * (selectedShape, selectedImage, selectedIllust, selectedTA, currentTA, selectedList), drawMode,
 * subDrawMode and the TemplateEditMode and UseCustomTemplate flags. It runs a chain of mostly
 * independent blocks, and later blocks override earlier ones. Some conditions read a Visibility
 * value set earlier in the same call, so moving blocks around changes the result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using C1.WPF.Docking;
using WaterTrans.TypeLoader;
using System.Windows.Shapes;



//BookDesigner用のToolbar

namespace fit.BookDesigner
{
    public partial class ToolbarBD : UserControl
    {
        #region enum DRAW_MODE

        /// <summary>
        /// Values are numbered implicitly in declaration order, starting at 0, so DRAW_TEXT_INPUT
        /// is 1 and DRAW_PATH is 7. Inserting a member in the middle renumbers every member after
        /// it.
        /// </summary>
        public enum DRAW_MODE
        {
            //未選択
            DRAW_NONE = 0,

            DRAW_TEXT_INPUT,        //テキスト入力
            DRAW_TEXT_AREA,         //テキスト枠

            //ここからの編集モードはテンプレート編集時の処理のみ
            DRAW_IMAGE_AREA,        //画像(見開き)
            DRAW_LINE,              //直線
            DRAW_BOX,               //四角/多角形
            DRAW_CIRCLE,            //楕円
            DRAW_PATH,              //多角形

            /// <summary>
            /// DRAW_NONE2 is its own value (8), not an alias of DRAW_NONE, so the
            /// DRAW_MODE.DRAW_NONE checks in ChangeItemAttrAreaVisibility do not match it.
            /// </summary>
            DRAW_NONE2,             //テキスト枠
            DRAW_ILLUST,            //挿絵(見開き)
            DRAW_MOVE_OP,           //アイテム移動中
            DRAW_HANDLE_OP,         //ハンドル操作中
            DRAW_IMAGE_MOVE,        //画像アイコンのドラッグ中
            MOVE_IMAGE_PRE,         //クリック後、画像の移動モードに移行中
            MOVE_IMAGE,             //アイコンドラッグ中
            SET_ZOOM_RANGE,         //拡大/縮小枠選択

            //未選択(選択ツール)の別名
            NONE = DRAW_NONE,
            /// <summary>
            /// These aliases all equal 0, so they compare equal to DRAW_NONE and to each other. A
            /// switch cannot use two of them as separate case labels.
            /// </summary>
            MODE_NONE = DRAW_NONE,
            DRAW_SELECT = DRAW_NONE,
            DRAW_OBJ_SELECT = DRAW_NONE,
        }

        //*****************************************
        //Stroke,Fillの色の編集があるときに判定するため。
        private enum SUB_DRAW_MODE
        {
            /// <summary>
            /// Used by the custom-template block of ChangeItemAttrAreaVisibility when drawing a box
            /// or circle: STROKE shows the line-style panel and FILL shows the fill-colour panel.
            /// </summary>
            STROKE = 0,
            FILL
        }
        #endregion

        #region AttributeAreaVisibility
        /// <summary>
        /// ForReset only matters in the fallback branch for body editing with nothing selected.
        /// When it is true, that branch is skipped, so the tab selection and the page-operation
        /// enabling are left as they were.
        /// </summary>
        private void ChangeItemAttrAreaVisibility(bool ForReset)
        {
            // isShape compares the exact runtime type with GetType, so a subclass of MShape or
            // Path does not count. It is true only in template-edit mode.
            bool isShape = false;

            if (selectedShape != null &&
                (selectedShape.GetType() == typeof(MShape) || selectedShape.GetType() == typeof(Path)) &&
                TemplateEditMode)
            {
                isShape = true;
            }

            // In template-edit mode this block first decides visibility for the image groups and
            // the stroke and fill groups. Text-area selections then override it.
            if (TemplateEditMode)
            {
                #region 画像、挿絵

                // The image groups show either for an existing image or illustration selection or
                // while the image or illustration drawing tool is active.
                if (selectedImage != null || drawMode == DRAW_MODE.DRAW_IMAGE_AREA ||
                    selectedIllust != null || drawMode == DRAW_MODE.DRAW_ILLUST)
                {
                    ToolbarGroup_Image.Visibility = ToolbarGroup_Image2.Visibility = Visibility.Visible;
                }
                else
                {
                    ToolbarGroup_Image.Visibility = ToolbarGroup_Image2.Visibility = Visibility.Collapsed;
                }
                #endregion

                #region 線の色、図形の枠線の色、図形の塗りの色

                // Stroke and fill groups show for a selected MShape or Path, or while any
                // shape-drawing tool is active.
                if (isShape || drawMode == DRAW_MODE.DRAW_LINE || drawMode == DRAW_MODE.DRAW_BOX || drawMode == DRAW_MODE.DRAW_CIRCLE
                    || drawMode == DRAW_MODE.DRAW_PATH)
                {

                    ToolbarGroup_StrokeStyleT.Visibility = ToolbarGroup_FillStyleT.Visibility = Visibility.Visible;
                }
                else
                {
                    ToolbarGroup_StrokeStyleT.Visibility = ToolbarGroup_FillStyleT.Visibility = Visibility.Collapsed;
                }
                #endregion

                #region 枠線の線幅、枠線の色、画像の線幅、図形の塗りの色、画像サイズと位置、角の丸み

                // A selected or current text area hides the body stroke group even in
                // template-edit mode.
                if ((selectedTA != null || currentTA != null) && ToolbarGroup_StrokeStyle.Visibility == Visibility.Visible)
                    ToolbarGroup_StrokeStyle.Visibility = Visibility.Collapsed;

                // Reads the visibility just set above, so a text area wins over an image. With
                // both selectedImage and selectedTA set, the image groups go Visible first and
                // then Collapsed here.
                if ((selectedTA != null || currentTA != null) && ToolbarGroup_Image.Visibility == Visibility.Visible)
                {
                    ToolbarGroup_Image.Visibility = ToolbarGroup_Image2.Visibility = Visibility.Collapsed;
                }

                #endregion
            }
            #region TemplateEditModeじゃない時（本文編集の時）
            //本文用
            if (!TemplateEditMode)
            {
                // Baseline for body editing: text, preset, image, stroke, page-operation and
                // sidebar groups are all disabled here. The branches below re-enable only the
                // groups that match the current selection.
                ToolbarGroup_TextStyle.IsEnabled = ToolbarGroup_TextStyle2.IsEnabled =
                ToolbarGroup_TextStyle3.IsEnabled = ToolbarGroup_TextStyle4.IsEnabled =
                ToolbarGroup_TextStyle5.IsEnabled = ToolbarGroup_TextStyle6.IsEnabled =

                ToolbarGroup_PresetDetail.IsEnabled = false;

                ToolbarGroup_Image.IsEnabled = ToolbarGroup_Image2.IsEnabled =
                ToolbarGroup_ImageLocation.IsEnabled =
                ToolbarGroup_StrokeStyle.IsEnabled = false;


                ToolbarGroup_PageOp.IsEnabled = false;

                TemplateSidebarGroup_TextStyle1.IsEnabled = false;
                TemplateSidebarGroup_TextStyle3.IsEnabled = false;
                TemplateSidebarGroup_TextStyle5.IsEnabled = false;
            }

            //テキスト枠の時
            if ((selectedTA != null || currentTA != null) && ToolbarGroup_TextStyle.Visibility == Visibility.Collapsed &&
                PresetKeyInCHK.IsChecked != true && ToolbarGroup_PageOp3.Visibility == Visibility.Visible)
            {
                // Runs in both modes. IsChecked is a nullable bool, so "!= true" treats both
                // unchecked and null as unchecked. The groups are only revealed while TextStyle is
                // collapsed and PageOp3 is shown.
                ToolbarGroup_TextStyle.Visibility = ToolbarGroup_PresetDetail.Visibility =
                ToolbarGroup_TextStyle2.Visibility = ToolbarGroup_TextStyle3.Visibility = ToolbarGroup_TextStyle4.Visibility =
                ToolbarGroup_TextStyle5.Visibility = ToolbarGroup_TextStyle6.Visibility = Visibility.Visible;

            }

            //prefabsから読み込むとき、prefabsできた直後はトグルボタンの選択がないのでここで表示するが、
            //プリセットで保存されたものは、必要な情報がOnPresetDetail_LostFocusで
            //書き込まれるのでそれからUIを更新する
            if (!TemplateEditMode &&
                !UseCustomTemplate &&
                ToolbarGroup_PageOp3.Visibility == Visibility.Visible)
                ToolbarGroup_PresetDetail.Visibility = Visibility.Visible;

            //画像枠
            if ((selectedImage != null && !TemplateEditMode) || (selectedIllust != null && !TemplateEditMode))
                if (ToolbarGroup_PageOp3.Visibility == Visibility.Visible)
                    ToolbarGroup_StrokeStyle.Visibility = Visibility.Visible;

            #endregion
            #region TemplateEditModeの時
            //図形
            if (selectedShape != null &&
                (selectedShape.GetType() == typeof(MShape) || selectedShape.GetType() == typeof(Path)) &&
                !TemplateEditMode)
            {
                // A shape selected while editing the body switches to the template and book-edit
                // tabs and disables all three page-operation groups. The item-colour group is only
                // shown when PageOp3 is visible.
                if (ToolbarGroup_PageOp3.Visibility == Visibility.Visible)
                    ToolbarGroup_ItemColor.Visibility = Visibility.Visible;
                TabTemplate.IsSelected = true;
                ToolbarTab_BookEdit.IsSelected = true;
                ToolbarGroup_PageOp.IsEnabled = ToolbarGroup_PageOp2.IsEnabled = ToolbarGroup_PageOp3.IsEnabled = false;
            }
            else
                ToolbarGroup_ItemColor.Visibility = Visibility.Collapsed;

            //線
            if (TemplateEditMode &&
                selectedList.Count == 2 &&
                selectedList[0].GetType() == typeof(TextArea) &&
                selectedList[1].GetType() == typeof(TextArea))
            {
                // Shown only for exactly two selected items that are both exactly TextArea. Three
                // text areas, or a text area plus an image, hide the group.
                TextAreaLinkGroup.Visibility = Visibility.Visible;
            }
            else
                TextAreaLinkGroup.Visibility = Visibility.Collapsed;

            //画像
            if (selectedImage != null && !TemplateEditMode)
            {
                // These branches are an if/else-if chain, so an image selection takes precedence
                // over an illustration or text area. The size-rate controls appear only when the
                // image has a Source and its file exists on disk.
                TabImage.IsSelected = true;
                ToolbarTab_Attribute.IsSelected = true;

                //画像サイズ倍率設定
                if (selectedImage.Source != null && System.IO.File.Exists(((ImageRect)selectedImage).FileName))
                    ImageSizeRateLabel.Visibility = ImageSizeRate.Visibility = Visibility.Visible;
                else
                    ImageSizeRateLabel.Visibility = ImageSizeRate.Visibility = Visibility.Collapsed;

                // Monochrome and rotation apply to images; the illustration branch below hides the
                // same controls.
                MonochromePanel.Visibility = Visibility.Visible;
                RotateLabel.Visibility = Rotate.Visibility = Visibility.Visible;
            }
            //挿絵
            else if (selectedIllust != null && !TemplateEditMode)
            {
                // Illustrations use their own tab, but the rest of the attribute handling is the
                // same as for images.
                TabIllust.IsSelected = ToolbarTab_Attribute.IsSelected = true;

                //挿絵サイズ倍率設定
                if (selectedIllust.Source != null && System.IO.File.Exists(selectedIllust.FileName))
                    ImageSizeRateLabel.Visibility = ImageSizeRate.Visibility = Visibility.Visible;
                else
                    ImageSizeRateLabel.Visibility = ImageSizeRate.Visibility = Visibility.Collapsed;

                MonochromePanel.Visibility = Visibility.Collapsed;
                RotateLabel.Visibility = Rotate.Visibility = Visibility.Collapsed;
            }
            else if ((selectedTA != null || currentTA != null) && !TemplateEditMode)
            {
                //テキスト枠
                ToolbarTab_TextAttribute.IsSelected = true;

                // Re-enables the text groups that the baseline above disabled, because a text area
                // is being edited.
                ToolbarGroup_TextStyle.IsEnabled =
                ToolbarGroup_TextStyle2.IsEnabled =
                ToolbarGroup_TextStyle3.IsEnabled =
                ToolbarGroup_TextStyle4.IsEnabled =
                ToolbarGroup_TextStyle5.IsEnabled =
                ToolbarGroup_TextStyle6.IsEnabled = true;

                ToolbarGroup_PresetDetail.IsEnabled = true;

                // Page operations stay disabled while a text area is active.
                ToolbarGroup_PageOp.IsEnabled = ToolbarGroup_PageOp2.IsEnabled = ToolbarGroup_PageOp3.IsEnabled = false;

                TabTextForTemplateEdit.IsSelected = true;

                TemplateSidebarGroup_TextStyle1.IsEnabled = true;
                TemplateSidebarGroup_TextStyle3.IsEnabled = true;
                TemplateSidebarGroup_TextStyle5.IsEnabled = true;
            }
            else if (!ForReset && selectedShape == null && selectedIllust == null && selectedImage == null &&
                      selectedTA == null && currentTA == null && !TemplateEditMode)
            {
                //ここまでの条件があてはまらないとき
                TabTemplate.IsSelected = ToolbarTab_BookEdit.IsSelected = true;
                // Nothing is selected in body mode, so the tabs go back to book editing and page
                // operations are re-enabled. The page check at the end can still disable PageOp2
                // and PageOp3.
                ToolbarGroup_PageOp3.IsEnabled = ToolbarGroup_PageOp.IsEnabled = ToolbarGroup_PageOp2.IsEnabled = true;
            }


            // Runs after the if/else-if chain and forces the attribute tab and image groups on for
            // either an image or an illustration.
            if ((selectedImage != null || selectedIllust != null) && !TemplateEditMode)
            {
                ToolbarTab_Attribute.IsSelected = true;
                ToolbarGroup_Image.IsEnabled = ToolbarGroup_Image2.IsEnabled = true;
                ToolbarGroup_ImageLocation.IsEnabled = true;

                if (selectedImage != null)
                {
                    if (ToolbarGroup_PageOp3.Visibility == Visibility.Visible)
                        ToolbarGroup_StrokeStyle.Visibility = Visibility.Visible;
                    // Only images get the stroke group enabled. Visibility additionally requires
                    // PageOp3 to be shown.
                    ToolbarGroup_StrokeStyle.IsEnabled = true;
                }
                // An illustration always ends with the stroke group collapsed, even if the earlier
                // image-frame block made it visible.
                if (selectedIllust != null)
                    ToolbarGroup_StrokeStyle.Visibility = Visibility.Collapsed;
            }


            //テンプレート編集時、直線、楕円を選んだ際の描画属性の変更
            if (TemplateEditMode)
            {
                // With the select tool and an MShape, the stroke group is forced visible. The fill
                // group is forced visible only for Box or Ellipse. Path selections are not handled
                // here.
                if (drawMode == DRAW_MODE.DRAW_NONE
                    && selectedShape != null)
                {
                    if (selectedShape.GetType() == typeof(MShape))
                    {
                        if (ToolbarGroup_StrokeStyleT.Visibility != Visibility.Visible)
                            ToolbarGroup_StrokeStyleT.Visibility = Visibility.Visible;

                        if (((MShape)selectedShape).Type == MShape.ShapeType.Box ||
                            (((MShape)selectedShape).Type == MShape.ShapeType.Ellipse))
                            if (ToolbarGroup_FillStyleT.Visibility != Visibility.Visible)
                                ToolbarGroup_FillStyleT.Visibility = Visibility.Visible;
                    }
                }

                //プリセットから読み込んだテンプレートを使うときはstackPanel単位で判定する
            }

            if (UseCustomTemplate)
            {
                // Custom-template mode collapses every panel first and then reopens panels, first
                // from the selected shape and then from the drawing tool and subDrawMode.
                // Toolbar_TE_Sepa20 becomes visible whenever any panel is reopened. This block
                // runs in both modes.
                Toolbar_TE_Sepa20.Visibility = TE_LineStyle_Panel.Visibility = Visibility.Collapsed;
                TE_LineStyle_Panel2.Visibility = Visibility.Collapsed;
                TE_FillColor_Panel.Visibility = Toolbar_TE_Sepa20.Visibility = Visibility.Collapsed;
                TE_ConerR_Panel.Visibility = Toolbar_TE_Sepa20.Visibility = Visibility.Collapsed;
                ToolbarGroup_Transparent.Visibility = Transparent_Panel.Visibility = Visibility.Collapsed;

                if (selectedShape != null)
                {
                    // A shape with a Fill brush gets fill-colour and transparency panels; a shape
                    // without one gets the line-style panel instead.
                    if (selectedShape.Fill != null)
                    {
                        TE_FillColor_Panel.Visibility = Toolbar_TE_Sepa20.Visibility = Visibility.Visible;
                        ToolbarGroup_Transparent.Visibility = Transparent_Panel.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        Toolbar_TE_Sepa20.Visibility = TE_LineStyle_Panel.Visibility = Visibility.Visible;
                    }

                    // Uses "is", so MShape subclasses match here, unlike the exact GetType checks
                    // elsewhere. Boxes get the corner-radius panel and lines the second line-style
                    // panel.
                    if (selectedShape is MShape && ((MShape)selectedShape).Type == MShape.ShapeType.Box)
                        TE_ConerR_Panel.Visibility = Toolbar_TE_Sepa20.Visibility = Visibility.Visible;
                    else if (selectedShape is MShape && ((MShape)selectedShape).Type == MShape.ShapeType.Line)
                        TE_LineStyle_Panel2.Visibility = Toolbar_TE_Sepa20.Visibility = Visibility.Visible;
                }

                //新図形作成時
                if (drawMode == DRAW_MODE.DRAW_LINE)
                    TE_LineStyle_Panel2.Visibility = Toolbar_TE_Sepa20.Visibility = Visibility.Visible;
                else if ((drawMode == DRAW_MODE.DRAW_BOX || drawMode == DRAW_MODE.DRAW_CIRCLE) && subDrawMode == SUB_DRAW_MODE.FILL)
                    TE_FillColor_Panel.Visibility = Toolbar_TE_Sepa20.Visibility = Visibility.Visible;

                //角丸め
                if (drawMode == DRAW_MODE.DRAW_BOX)
                    TE_ConerR_Panel.Visibility = Toolbar_TE_Sepa20.Visibility = Visibility.Visible;

                //線の色
                if ((drawMode == DRAW_MODE.DRAW_BOX || drawMode == DRAW_MODE.DRAW_CIRCLE || drawMode == DRAW_MODE.DRAW_LINE) && subDrawMode == SUB_DRAW_MODE.STROKE)
                    TE_LineStyle_Panel.Visibility = Toolbar_TE_Sepa20.Visibility = Visibility.Visible;
            }

            #endregion

            //TemplateEditModeはoriginal templateの編集時
            if (TemplateEditMode)
            {
                //形が選択されていない時
                if (drawMode == DRAW_MODE.DRAW_NONE)
                {

                    //オリジナルテンプレートタブ編集する項目がないとき
                    if (selectedShape == null && selectedIllust == null && selectedImage == null &&
                        selectedTA == null && currentTA == null
                        )  //どれも選ばれていない
                    {
                        // With no drawing tool and nothing selected, template editing shows the
                        // template tab.
                        ToolbarTab_Template.IsSelected = true;
                    }
                    //テキスト枠
                    else if (selectedTA != null || currentTA != null)
                    {
                        // Text areas take precedence over shapes, because this else-if is tested
                        // before the shape branch.
                        ToolbarTab_TextAttribute.IsSelected = true;
                    }
                    //図形
                    else if (selectedShape != null)
                    {
                        // Only an exact MShape changes tabs or panels; a selected Path falls
                        // through with no change.
                        if (selectedShape.GetType() == typeof(MShape))
                        {
                            //オリジナルテンプレートタブ
                            ToolbarTab_Template.IsSelected = true;

                            //直線
                            if (((MShape)selectedShape).Type == MShape.ShapeType.Line)
                            {
                                // Only line shapes enable the arrow start and end panels; this
                                // method leaves them unchanged for other shapes.
                                CArrowStPanel.IsEnabled = CArrowExPanel.IsEnabled = true;
                                // Lines have no stroke-image setting, so it is disabled for them
                                // and enabled for every other MShape.
                                TImageLineStroke.IsEnabled = false;
                            }
                            else
                                TImageLineStroke.IsEnabled = true;

                            //角の丸み
                            if (((MShape)selectedShape).Type == MShape.ShapeType.Box)
                            {
                                // The corner radius only applies to boxes; every other MShape
                                // collapses it.
                                CCornerRPanel.Visibility = Visibility.Visible;
                            }
                            else
                                CCornerRPanel.Visibility = Visibility.Collapsed;
                        }
                    }
                }
                else if (drawMode == DRAW_MODE.DRAW_TEXT_AREA ||
                    drawMode == DRAW_MODE.DRAW_TEXT_INPUT)
                {
                    // Either text tool switches to the text-attribute tab.
                    ToolbarTab_TextAttribute.IsSelected = true;
                }
                else if ((drawMode == DRAW_MODE.DRAW_LINE ||
                       drawMode == DRAW_MODE.DRAW_BOX || drawMode == DRAW_MODE.DRAW_CIRCLE))
                {
                    // Mirrors the selected-shape rules for the tool about to draw: a line disables
                    // the stroke-image setting and only a box shows the corner radius.
                    ToolbarTab_Template.IsSelected = true;
                    if (drawMode == DRAW_MODE.DRAW_LINE)
                        TImageLineStroke.IsEnabled = false;
                    else
                        TImageLineStroke.IsEnabled = true;

                    //角の丸み
                    if (drawMode == DRAW_MODE.DRAW_BOX)
                    {
                        CCornerRPanel.Visibility = Visibility.Visible;
                    }
                    else
                        CCornerRPanel.Visibility = Visibility.Collapsed;

                }
            }

            //テンプレート編集モードじゃないとき時本文用トルバーの更新とか
            if (!TemplateEditMode && PageDatas.GetPageCount() > 0)
            {
                // The page-count guard keeps GetPageData from being called on an empty book.
                // CurrentPageIdx must be a valid index whenever pages exist.
                PageData pd = PageDatas.GetPageData(CurrentPageIdx);

                // On an empty page, PageOp2 and PageOp3 end disabled even after the fallback
                // branch enabled them. Afterwards, vertical right-justify is enabled for a
                // selected text area and disabled when only a current text area exists.
                if (selectedShape == null)
                    ToolbarGroup_PageOp2.IsEnabled = ToolbarGroup_PageOp3.IsEnabled = !pd.IsEmptyPage;
            }

            //縦書き右寄せボタンの調整
            if (!TemplateEditMode && selectedTA != null)
                TextJustifyVert.IsEnabled = true;
            else if (!TemplateEditMode && currentTA != null)
                TextJustifyVert.IsEnabled = false;
        }
        #endregion
    }
}
