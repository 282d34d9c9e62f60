/*
 * Works out where the pointer should snap on the layout canvas and tests which editing element
 * lies under it. CheckSnapToGuide compares a canvas point with guide lines, page margin frames, a
 * spread's center line and the outer paper edges, then records the result in the shared SnapType,
 * SnapPos and DuringSnapping fields and positions the three snap marker lines.
 * AdjustMousePos4SnapToGuide reads that state afterwards, so it must run after a check on the same
 * point, while CheckAndAdjustPos4SnapToGuide does both steps in one call. The hit-test methods
 * walk the canvas children to raise text-area enter, move, down and leave handlers, set the
 * cursor, and detect handle chips, guide lines and group boxes; the file also holds helpers that
 * set a shape's dash pattern and fill.
 */
using C1.WPF;
using MyOpenDialogLibrary;
using System;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Windows.Resources;
using Path = System.Windows.Shapes.Path;
namespace fit.BookDesigner {
	/// <summary>
	/// ToolbarBD.xaml の相互作用ロジック
	/// </summary>
	public partial class ToolbarBD:UserControl {

		#region CustomLineDashArray
		/// <summary>
		/// Indexes 1 to 4 select fixed dash/gap patterns in units of stroke thickness; any other
		/// index, including 0 or a negative value, clears the array so the stroke is drawn solid.
		/// </summary>
		public void SetLineDashArray(Shape shape, int index) {
			if (index == 1) shape.StrokeDashArray = new DoubleCollection() { 3.0, 5.0 };
			else if (index == 2) shape.StrokeDashArray = new DoubleCollection() { 2.0, 2.0 };
			else if (index == 3) shape.StrokeDashArray = new DoubleCollection() { 6.0, 2.0, 2.0, 2.0 };
			else if (index == 4) shape.StrokeDashArray = new DoubleCollection() { 6.0, 2.0, 1.0, 2.0, 1.0, 2.0 };
			else shape.StrokeDashArray = null;}
		#endregion
		#region SetFillType
		/// <summary>
		/// Index 0 removes the fill and index 1 fills with the solid color from
		/// CmykStringToColor(color); any other index changes nothing. Types are compared exactly,
		/// so with index 1 only an MShape or a Path is filled, and a subclass of either is left as
		/// it was.
		/// </summary>
		private void SetFillType(Shape shape,int index,string color) {
			if (index == 0) shape.Fill = null;
			else if (index == 1) {
				// An MShape also keeps the source color string in FillColor, so the string itself
				// is kept as well as the brush built from it.
				if(shape.GetType()==typeof(MShape)) {
					((MShape)shape).FillColor = color;
					((MShape)shape).Fill = new SolidColorBrush(CmykStringToColor(color));}
				else if (shape.GetType()==typeof(Path)) {
					Path path = (Path)shape;
					path.Fill = new SolidColorBrush(CmykStringToColor(color));
				}}}
		#endregion

		#region SnapSettings
		/// <summary>
		/// Still updates SnapType, SnapPos, DuringSnapping and the marker lines; only the snapped
		/// point is thrown away.
		/// </summary>
		private void CheckSnapToGuide(Point p) {
			Point DummyVal;DummyVal = new Point();
			CheckSnapToGuide(p, ref DummyVal);}

		// check if mouse position is near guide or paper frame and set SnapTypes,SnapPos as snapped value
		private void CheckSnapToGuide(Point p, ref Point SnapCenter) {	//'SnapCenter' is snapped position
			// With snapping off, it returns before the reset below, so the state from the last
			// enabled call is left as it was.
			if (!DoGuideToSnap) return;
            bool SNAP = false;
			SnapType = SnapTypes.None;
			// Starting SnapPos from the raw point lets each later match replace only the axis it
			// snaps, keeping the other coordinate.
			SnapPos = new Point(p.X, p.Y);
			double l1,l2,l3,l4,ml,mb;
			//Guideline check
			for (int i=0;i < CanvasAreaX.Children.Count;i++) {
				if(CanvasAreaX.Children[i].GetType()==typeof(MShape)) {
					MShape S = (MShape)CanvasAreaX.Children[i];
					// User guide prefixes are matched only when UseCustomTemplate is set; the &&
					// binds tighter than ||, so the standard guide prefixes are matched in every
					// mode.
					if(S.Name.StartsWith(GUIDE_LINE_PREFIX) || S.Name.StartsWith(PGUIDE_LINE_PREFIX) || UseCustomTemplate && (S.Name.StartsWith(GUIDE_LINE_USR_PREFIX) || S.Name.StartsWith(PGUIDE_LINE_USR_PREFIX))) {
						// Rewritten for every guide examined, so it ends up holding the X position
						// and distance of the last one in the loop.
						snapPosStr = S.X1.ToString("F0") + ", dist=" + Math.Abs(p.X - S.X1).ToString("F0");
						// A horizontal line is tested on Y and a vertical one on X. For a
						// horizontal line that is out of range, the else branch is skipped because
						// its X1 and X2 differ.
						if(S.Y1==S.Y2 && Math.Abs(p.Y-S.Y1)<=GuideSnapDist) {
							SNAP = true;
							SnapType |= SnapTypes.SnapToHorz;
							SnapPos = new Point(SnapPos.X, S.Y1);
						} else if(S.X1 == S.X2 && Math.Abs(p.X - S.X1)<=GuideSnapDist) {
							SNAP = true;
							SnapType |= SnapTypes.SnapToVert;
							SnapPos = new Point(S.X1, SnapPos.Y);}}}}
			//Paper frame check
			if(MarginRect != null) {
				if(Math.Abs(Canvas.GetTop(MarginRect) - p.Y)<=GuideSnapDist) {
					SnapPos = new Point(SnapPos.X, Canvas.GetTop(MarginRect));
					SNAP = true;
					SnapType |= SnapTypes.SnapToHorz;}
				if(Math.Abs(Canvas.GetLeft(MarginRect) - p.X)<=GuideSnapDist) {
					SnapPos = new Point(Canvas.GetLeft(MarginRect), SnapPos.Y);
					SNAP = true;
					SnapType |= SnapTypes.SnapToVert;}
				if(Math.Abs(Canvas.GetTop(MarginRect) + MarginRect.Height - p.Y)<=GuideSnapDist) {
					SnapPos = new Point(SnapPos.X,Canvas.GetTop(MarginRect) + MarginRect.Height);
					SNAP = true;
					SnapType |= SnapTypes.SnapToHorz;}
				if(Math.Abs(Canvas.GetLeft(MarginRect) + MarginRect.Width - p.X)<=GuideSnapDist) {
					SnapPos = new Point(Canvas.GetLeft(MarginRect) + MarginRect.Width, SnapPos.Y);
					SNAP = true;
					SnapType |= SnapTypes.SnapToVert;}}
			//And second paper frame in case of spread
			if(!SNAP && SpreadTwoPage && MarginRect2 != null) {
				if(Math.Abs(Canvas.GetTop(MarginRect2) - p.Y)<=GuideSnapDist) {
					SnapPos = new Point(SnapPos.X, Canvas.GetTop(MarginRect2));
					SNAP = true;
					SnapType |= SnapTypes.SnapToHorz;}
				if(Math.Abs(Canvas.GetLeft(MarginRect2) - p.X)<=GuideSnapDist) {
					SnapPos = new Point(Canvas.GetLeft(MarginRect2), SnapPos.Y);
					SNAP = true;
					SnapType |= SnapTypes.SnapToVert;}
				if(Math.Abs(Canvas.GetTop(MarginRect2) + MarginRect2.Height - p.Y)<=GuideSnapDist) {
					SnapPos = new Point(SnapPos.X, Canvas.GetTop(MarginRect2) + MarginRect2.Height);
					SNAP = true;
					SnapType |= SnapTypes.SnapToHorz;}
				if(Math.Abs(Canvas.GetLeft(MarginRect2) + MarginRect2.Width - p.X)<=GuideSnapDist) {
					SnapPos = new Point(Canvas.GetLeft(MarginRect2) + MarginRect2.Width, SnapPos.Y);
					SNAP = true;
					SnapType |= SnapTypes.SnapToVert;}}
			//Margin mask frame of each page check
			if(MarginRectList1.Count>0) {
				for (int i=0;i<MarginRectList1.Count;i++) {
					Rectangle rc = MarginRectList1[i];
					if(Math.Abs(Canvas.GetTop(rc) - p.Y)<=GuideSnapDist) {
						SnapPos = new Point(SnapPos.X, Canvas.GetTop(rc));
						SNAP = true;
						SnapType |= SnapTypes.SnapToHorz;}
					if(Math.Abs(Canvas.GetLeft(rc) - p.X)<=GuideSnapDist) {
						SnapPos = new Point(Canvas.GetLeft(rc), SnapPos.Y);
						SNAP = true;
						SnapType |= SnapTypes.SnapToVert;}
					if(Math.Abs(Canvas.GetTop(rc) + rc.Height - p.Y)<=GuideSnapDist) {
						SnapPos = new Point(SnapPos.X, Canvas.GetTop(rc) + rc.Height);
						SNAP = true;
						SnapType |= SnapTypes.SnapToHorz;}
					if(Math.Abs(Canvas.GetLeft(rc) + rc.Width - p.X)<=GuideSnapDist) {
						SnapPos = new Point(Canvas.GetLeft(rc) + rc.Width, SnapPos.Y);
						SNAP = true;
						SnapType |= SnapTypes.SnapToVert;}}}
			if(SpreadTwoPage && MarginRectList2.Count>0) {
				for (int i=0;i<MarginRectList2.Count;i++) {
					Rectangle rc = MarginRectList2[i];
					if(Math.Abs(Canvas.GetTop(rc) - p.Y)<=GuideSnapDist) {
						SnapPos = new Point(SnapPos.X, Canvas.GetTop(rc));
						SNAP = true;
						SnapType |= SnapTypes.SnapToHorz;}
					if(Math.Abs(Canvas.GetLeft(rc) - p.X)<=GuideSnapDist) {
						SnapPos = new Point(Canvas.GetLeft(rc), SnapPos.Y);
						SNAP = true;
						SnapType |= SnapTypes.SnapToVert;}
					if(Math.Abs(Canvas.GetTop(rc) + rc.Height - p.Y)<=GuideSnapDist) {
						SnapPos = new Point(SnapPos.X, Canvas.GetTop(rc) + rc.Height);
						SNAP = true;
						SnapType |= SnapTypes.SnapToHorz;}
					if(Math.Abs(Canvas.GetLeft(rc) + rc.Width - p.X)<=GuideSnapDist) {
						SnapPos = new Point(Canvas.GetLeft(rc) + rc.Width, SnapPos.Y);
						SNAP = true;
						SnapType |= SnapTypes.SnapToVert;}}}
			//Center line check
			if (UseCustomTemplate && selectedTA==null && SpreadTwoPage && !CantSnapToPaper && Math.Abs(p.X - mmToDot(PaperSizeX))<=GuideSnapDist) {
				SnapPos = new Point(mmToDot(PaperSizeX), SnapPos.Y);
				SNAP = true;
				SnapType |= SnapTypes.SnapToVert;}
			// The paper frame is made to be able to snap to outer side.
			l1 = mmToDot(PaperSizeX + PaperCenter);					//Total width
			l2 = mmToDot(PaperSizeY + PaperBottom);					//Total height
			l3 = mmToDot(PaperTop);									//Top of paper frame
			l4 = mmToDot(PaperOuter);								//Left of paper frame
			ml = mmToDot(PaperCenter);								//Center of paper frame
			mb = mmToDot(PaperBottom);								//Bottom of paper frame
			// A spread is measured to the far edge of the second page, so the right edge then uses
			// two page widths plus the outer margin.
			if(SpreadTwoPage)l1 = mmToDot(PaperSizeX * 2 + PaperOuter);//Total width to right side
			//Paper frame outer side check
			if(Math.Abs(p.Y + l3)<=GuideSnapDist && !CantSnapToPaper) {//スナップ範囲内であれば
				SnapPos = new Point(SnapPos.X, -l3);					//窓の原点からガイド線マウス点をY方向のみマグネット
				SNAP = true;
				SnapType |= SnapTypes.SnapToHorz;}
			if(Math.Abs(p.X + l4)<=GuideSnapDist && !CantSnapToPaper) {	//スナップ範囲内であれば
				SnapPos = new Point(-l4, SnapPos.Y);					//窓の原点からガイド線マウス点をX方向のみマグネット
				SNAP = true;
				SnapType |= SnapTypes.SnapToVert;}
			if(Math.Abs(l2 - p.Y)<=GuideSnapDist && !CantSnapToPaper) {	//スナップ範囲内であれば
				SnapPos = new Point(SnapPos.X, l2);						//窓の原点からガイド線マウス点をY方向のみマグネット
				SNAP = true;
				SnapType |= SnapTypes.SnapToHorz;}
			if(Math.Abs(l1 - p.X)<=GuideSnapDist && !CantSnapToPaper) {	//スナップ範囲内であれば
				SnapPos = new Point(l1, SnapPos.Y);						//窓の原点からガイド線マウス点をX方向のみマグネット
				SNAP = true;
				SnapType |= SnapTypes.SnapToVert;}
			// check if it is near to the guide line and set SnapCenter as snapped value 
			if (!DuringSnapping && SNAP) {
				DuringSnapping = true;
				SnapLine1.Visibility = SnapLine2.Visibility = SnapLineTo.Visibility = Visibility.Visible;
				// Dividing by zoomRatio keeps the marker stroke the same apparent thickness at any
				// zoom.
				SnapLine1.StrokeThickness = SnapLine2.StrokeThickness = SnapLineTo.StrokeThickness = 0.7/zoomRatio;}
			if(DuringSnapping && !SNAP) {
				DuringSnapping = false;
				SnapLine1.Visibility = SnapLine2.Visibility = SnapLineTo.Visibility = Visibility.Hidden;}
			// DuringSnapping was just set from SNAP, so here SnapType holds at least one flag. A
			// single flag snaps only its own axis; when both flags are set, the else branch uses
			// both SnapPos coordinates. SnapCenter is written only on this path, so when nothing
			// snaps the caller's value is left as it was.
			if(DuringSnapping) {
				if(SnapType == SnapTypes.SnapToHorz) SnapCenter = new Point(p.X, SnapPos.Y);
				else if(SnapType == SnapTypes.SnapToVert) SnapCenter = new Point(SnapPos.X, p.Y);
				else SnapCenter = new Point(SnapPos.X, SnapPos.Y);
				// SnapLine1 and SnapLine2 draw an X whose arms reach 4/zoomRatio canvas units from
				// SnapCenter; at zoomRatio 2 that is 2 units each way.
				SnapLine1.X1 = SnapCenter.X - 4/zoomRatio;
				SnapLine1.Y1 = SnapCenter.Y - 4/zoomRatio;
				SnapLine1.X2 = SnapCenter.X + 4/zoomRatio;
				SnapLine1.Y2 = SnapCenter.Y + 4/zoomRatio;
				SnapLine2.X1 = SnapCenter.X - 4/zoomRatio;
				SnapLine2.Y1 = SnapCenter.Y + 4/zoomRatio;
				SnapLine2.X2 = SnapCenter.X + 4/zoomRatio;
				SnapLine2.Y2 = SnapCenter.Y - 4/zoomRatio;
				// SnapLineTo joins the raw pointer position to the snapped point, so the user can
				// see how far the point was moved.
				SnapLineTo.X1 = p.X;
				SnapLineTo.Y1 = p.Y;
				SnapLineTo.X2 = SnapCenter.X;
				SnapLineTo.Y2 = SnapCenter.Y;}}
		// change mouse position to SnapPos mouse is in guidesnap area
		private void AdjustMousePos4SnapToGuide(ref Point p) {
			// Uses the SnapType and SnapPos left by the last CheckSnapToGuide; the final branch
			// covers the case where both axes snapped.
			if (DuringSnapping) {
				if (SnapType == SnapTypes.SnapToHorz) p = new Point(p.X, SnapPos.Y);				// if (SnapToHorz) then Ypos = fixed
				else if (SnapType == SnapTypes.SnapToVert) p = new Point(SnapPos.X, p.Y);			// if (SnapToVert) then Xpos = fixed
				else p = new Point(SnapPos.X, SnapPos.Y);}}											// if (SnapToNothing) then Xpos + Ypos = fixed
		// change mouse position to SnapPos mouse is in guidesnap area and return result whether snappped or not
		private bool CheckAndAdjustPos4SnapToGuide(ref Point p) {
			// Returns false when snapping is off and leaves p and the snap state as they were.
			if (!DoGuideToSnap) return false;														// when DoGuideToSnap not true return false
			// p is passed by value and by reference: the check reads the original point and
			// overwrites p only when it snaps.
			CheckSnapToGuide(p, ref p);																// check if it is near to the guide line
			return DuringSnapping;																	// return result whether during snapping or not
		}
		#endregion
		/// <summary>
		/// Returns true when the point lies inside any visible, enabled TextArea, and raises the
		/// matching enter, move, down or leave handler for each area. With OnlyEnterCheck it only
		/// marks entries; otherwise it routes move and click events.
		/// </summary>
		private bool IsInTextArea(object sender, MouseEventArgs e, MouseButtonEventArgs e2, bool OnlyEnterCheck) {
			try {
				//コントロール点操作中にクリックしていたら、早抜けする
				if(selectedHandle != null && drawMode == DRAW_MODE.DRAW_HANDLE_OP && e != null  && e.LeftButton == MouseButtonState.Pressed) return false;
				// Handle chips take priority: a point over one is not treated as inside a text
				// area.
				if(!OnlyEnterCheck && IsInHandleChip(sender, e, e2)) return false;
				bool inTextArea = false;
				Canvas canvasArea = (Canvas)sender;
				if(e2 != null) e = e2;       // e2が無い場合はAreaEnter(または高速化)用なのでeを使用する
				// Bounds below are inclusive and come from Canvas.Left/Top plus Width/Height, so
				// any layout transform on the area is not applied.
				Point p = e.GetPosition(canvasArea);
				// The loop does not stop at the first hit, so every overlapping area gets its
				// events and the last one decides the cursor.
				for (int i=0;i < canvasArea.Children.Count;i++) {
					if(canvasArea.Children[i].GetType()==typeof(TextArea)) {	// canvasArea内のすべての文字生成領域を探索する
						TextArea TA = (TextArea)canvasArea.Children[i];
						if(TA.Visibility != System.Windows.Visibility.Visible || !TA.IsEnabled) continue;
						double x = Canvas.GetLeft(TA);
						double y = Canvas.GetTop(TA);
						double x2 = x + TA.Width;
						double y2 = y + TA.Height;
						if(x <= p.X && p.X <= x2 && y <= p.Y && p.Y <= y2) {	// 該当のテキストエリアと重なっていたら
							if(OnlyEnterCheck) {
								// Entering is not registered while the left button is held, so
								// dragging into an area does not fire its enter handlers.
								if(e.LeftButton != MouseButtonState.Pressed && !TA.IsEntered) {
									TextArea_MouseEnter(TA, e);
									ItemArea_MouseEnter(TA, e);
									TA.IsEntered = true;}
								inTextArea = true;
							} else {	//OnlyEnterCheck == false の場合(e2は無くなる)
								if(e2 != null && e.LeftButton == MouseButtonState.Pressed) TextArea_MouseDown(TA, e);	//高速化用が呼ばれているなら
								else if(!TA.IsEntered) {	//テキストエリアに初めて入った場合はTextArea_MouseEnter(TextArea_MouseLeave)を呼ぶ
									TextArea_MouseEnter(TA, e);
									ItemArea_MouseEnter(TA, e);
									TA.IsEntered = true;
								} else TextArea_MouseMove(TA, e);
								inTextArea = true;}
							//カーソル変更
							if(TA.Dir && CurCustomCursor != CustomCursors.IBeamVert) {
								Stream UriCursor = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/IBeamVert.cur")).Stream;
								CanvasAreaX.Cursor = new Cursor(UriCursor);
								CurCustomCursor = CustomCursors.IBeamVert;
							} else if(!TA.Dir && (CurCustomCursor != CustomCursors.None || CanvasAreaX.Cursor!=Cursors.IBeam)) {
								CanvasAreaX.Cursor = System.Windows.Input.Cursors.IBeam;
								CurCustomCursor = CustomCursors.None;}
						} else if(TA.IsEntered) {	//重なっていなかったら
							TextArea_MouseLeave(TA, e);
							ItemArea_MouseLeave(TA, e);
							TA.IsEntered = false;}}}
				return inTextArea;
			} catch(Exception ex) { DispExceptionMessage(ex, null, "IsInTextArea", ""); return false;}}
		/// <summary>
		/// A handle chip is recognised only as a Path named "Handle…" whose Data is a
		/// CombinedGeometry. Its hit area is the first child of Geometry1, which is cast to a
		/// GeometryGroup, and only a RectangleGeometry child is tested, with inclusive bounds.
		/// </summary>
		private bool IsInHandleChip(object sender, MouseEventArgs e, MouseButtonEventArgs e2) {
			try {
				bool ret = false;
				Canvas canvasArea = (Canvas)sender;
				if(e2 != null) e = e2;       // e2が無い場合はAreaEnter(または高速化)用なのでeを使用する
				Point p = e.GetPosition(canvasArea);
				for (int i=0;i<canvasArea.Children.Count;i++) {
					if(canvasArea.Children[i].GetType() != typeof(Path)) continue;
					Path path = (Path)canvasArea.Children[i];
					if(!path.Name.StartsWith("Handle")) continue;
					if(path.Data.GetType() != typeof(CombinedGeometry)) continue;
					CombinedGeometry c = (CombinedGeometry)path.Data;
					GeometryGroup g = (GeometryGroup)c.Geometry1;
					if(g.Children[0].GetType() == typeof(RectangleGeometry)) {
						RectangleGeometry rc = (RectangleGeometry)g.Children[0];
						if(rc.Rect.X <= p.X && rc.Rect.X + rc.Rect.Width >= p.X && rc.Rect.Y <= p.Y && rc.Rect.Y + rc.Rect.Height >= p.Y) {//該当のテキストエリアと重なっていたら
							ret = true;
							break;}}}
				return ret;}
			catch(Exception ex) { DispExceptionMessage(ex, null, "IsInHandleChip", ""); return false;}}
		#region IsInGuideLine
		/// <summary>
		/// Only guides named with GUIDE_LINE_PREFIX are tested, not the other guide prefixes that
		/// snapping accepts. The tolerance is GuideGatherAllowance/zoomRatio canvas units; for
		/// example, 6 at zoom 2 gives 3.
		/// </summary>
		private bool IsInGuideLine(object sender, MouseEventArgs e) {
			Point p = e.GetPosition((Canvas)sender);
			Canvas canvasArea = (Canvas)sender;
			bool inTextArea = false;
			MShape MS;
			for (int i=0;i < canvasArea.Children.Count;i++) {
				if(canvasArea.Children[i].GetType()!=typeof(MShape) || !((MShape)canvasArea.Children[i]).Name.StartsWith(GUIDE_LINE_PREFIX)) continue;	// canvasArea内のすべてのガイド線を探索する
				MS = (MShape)canvasArea.Children[i];
				// A line is treated as horizontal only when its Ys match and its Xs differ; every
				// other line is tested on its X1 coordinate.
				if(MS.X1 != MS.X2 && MS.Y1 == MS.Y2) {
					if(Math.Abs(p.Y - MS.Y1) <= GuideGatherAllowance/zoomRatio) {	// 該当のガイド線と重なっていたら
						inTextArea = true;
						break;}
				} else {
					if(Math.Abs(p.X - MS.X1) <= GuideGatherAllowance/zoomRatio) {	// 該当のガイド線と重なっていたら
						inTextArea = true;
						break;}}}
			return inTextArea;}
		#endregion
		#region IsInGroupBox
		/// <summary>
		/// Stops at the first group whose selection rectangle passes a visual hit test, sets the
		/// ScrollAll cursor and clears the custom cursor marker. When no group is hit, the cursor
		/// is left unchanged.
		/// </summary>
		private bool IsInGroupBox(object sender, MouseEventArgs e) {			// マウスカーソルがグループボックスの中に入っているか確認する処理
			Point p = e.GetPosition((Canvas)sender);
			for (int i=0;i < groupList.Count;i++) {
				if(groupList[i].selectRect != null) {
					Rectangle selectRect = groupList[i].selectRect;
					if (System.Windows.Media.VisualTreeHelper.HitTest(selectRect, p) != null) {
						SetCanvasCursor(Cursors.ScrollAll);
						CurCustomCursor = CustomCursors.None;
						return true; }}}
			return false;}
		#endregion
    }
}
