/*
 * Lists the Box, Ellipse and Line shapes on the toolbar's canvas so the user can pick one and
 * delete it with the Delete key. Init must run after toolbarBD is set; it fills listItems and
 * listShapes in step, so a list row's index is also the index of its shape. Choosing a row
 * highlights that shape on the canvas. Deleting records an undo entry, removes the shape and
 * closes the window, and closing always clears the highlight.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;

namespace fit.BookDesigner
{
    /// <summary>
    /// DeleteItemWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class DeleteItemWindow : Window
    {
        /// <summary>
        /// Owner of the canvas and undo history; it must be assigned before Init is called.
        /// </summary>
        public ToolbarBD toolbarBD = null;
        /// <summary>
        /// Rows shown in ItemList, in the same order as listShapes.
        /// </summary>
        List<ItemInfoForDelete> listItems = null;
        /// <summary>
        /// Shapes matching listItems index for index; other MShape types are left out of both
        /// lists, so the indexes stay aligned.
        /// </summary>
        List<MShape> listShapes = new List<MShape>();
        /// <summary>
        /// Index of the shape currently highlighted, or -1 when none is.
        /// </summary>
        int CurSelectedIndex = -1;

        public DeleteItemWindow()
        {
            InitializeComponent();
        }

        public void Init()
        {
            // Rows follow the canvas child order; "F0" rounds each value to a whole number, so a
            // width of 12.6 shows as "13".
            List<ItemInfoForDelete> listTempItems = new List<ItemInfoForDelete>();

            for (int i = 0; i < toolbarBD.CanvasAreaX.Children.Count; i++)
            {
                if (toolbarBD.CanvasAreaX.Children[i] is MShape)
                {
                    MShape shap = (MShape)(toolbarBD.CanvasAreaX.Children[i]);

                    if (shap.Type == MShape.ShapeType.Box)
                    {
                        AddToList(ref listTempItems, shap.Name, "BOX",
                            "X,Y=" + Canvas.GetLeft(shap).ToString("F0") + "," + Canvas.GetTop(shap).ToString("F0") +
                            " W,H=" + shap.Width.ToString("F0") + "," + shap.Height.ToString("F0") + ", R=" + shap.RadiusX.ToString("F0"), shap);

                        listShapes.Add(shap);
                    }
                    else if (shap.Type == MShape.ShapeType.Ellipse)
                    {
                        AddToList(ref listTempItems, shap.Name, "CIRCLE",
                             "X,Y=" + Canvas.GetLeft(shap).ToString("F0") + "," + Canvas.GetTop(shap).ToString("F0") +
                            " W,H=" + shap.Width.ToString("F0") + "," + shap.Height.ToString("F0") + ", R=" + shap.RadiusX.ToString("F0"), shap);

                        listShapes.Add(shap);
                    }
                    else if (shap.Type == MShape.ShapeType.Line)
                    {
                        AddToList(ref listTempItems, shap.Name, "LINE",
                             "X1,Y1=" + shap.X1.ToString("F0") + "," + shap.Y1.ToString("F0") +
                             " X2,Y2=" + shap.X2.ToString("F0") + "," + shap.Y2.ToString("F0"), shap);

                        listShapes.Add(shap);
                    }
                }
            }

            // Kept so the Delete handler can reach a row's shape through the selected index.
            listItems = listTempItems;
            ItemList.ItemsSource = listTempItems;
        }

        /// <summary>
        /// Builds one row from the given text and shape and appends it to the list.
        /// </summary>
        void AddToList(ref List<ItemInfoForDelete> list, string name, string type, string addInfo, object itemObj)
        {
            ItemInfoForDelete info = new ItemInfoForDelete();
            info.ItemName = name;
            info.Type = type;
            info.Info = addInfo;
            info.Item = itemObj;
            list.Add(info);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete && ItemList.SelectedIndex != -1)
            {
                // The undo entry is recorded before removal, while the shape is still on the
                // canvas.
                toolbarBD.AddToUndo(new object[] { listItems[ItemList.SelectedIndex].Item }, UndoManager.DataTypes.DELETE, -1, -1);

                toolbarBD.CanvasAreaX.Children.Remove((UIElement)listItems[ItemList.SelectedIndex].Item);
                Close();
            }
        }

        private void ItemList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ItemList.SelectedIndex != -1)
            {
                // Clears the old highlight first so at most one shape is marked at a time.
                if (CurSelectedIndex != -1)
                {
                    listShapes[CurSelectedIndex].IsSelected = false;
                    listShapes[CurSelectedIndex].InvalidateVisual();
                }

                listShapes[ItemList.SelectedIndex].IsSelected = true;
                listShapes[ItemList.SelectedIndex].InvalidateVisual();

                CurSelectedIndex = ItemList.SelectedIndex;
            }
        }

        /// <summary>
        /// Removes the highlight even if the window closes without deleting, so no shape stays
        /// marked.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (CurSelectedIndex != -1)
            {
                listShapes[CurSelectedIndex].IsSelected = false;
                listShapes[CurSelectedIndex].InvalidateVisual();
            }
        }
    }

    /// <summary>
    /// One row of the delete list; the three properties are the shown text and Item holds the shape
    /// itself.
    /// </summary>
    [Serializable]
    public class ItemInfoForDelete
    {
        public string ItemName { get; set; }
        public string Type { get; set; }
        public string Info { get; set; }
        public object Item;

        public ItemInfoForDelete()
        {
        }
    }
}
