/*
 * Draws candidate points and one arrow-tipped snap point in the viewport foreground; Show stores
 * them and enables the conduit, and Hide clears them and disables it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace App.Mathematics;

internal sealed class SnapPointDisplay : DisplayConduit
{
	private Point3d[] points = Array.Empty<Point3d>();

	private Point3d snapPoint;

	private bool visible;

	private static readonly Color pointColor = Color.FromArgb(255, 255, 80, 61);

	public void Show(List<Point3d> candidates, Point3d snap)
	{
		// ToArray copies the list, so later edits by the caller don't change what is drawn.
		points = candidates.ToArray();
		snapPoint = snap;
		visible = true;
		base.Enabled = true;
	}

	public void Hide()
	{
		visible = false;
		points = Array.Empty<Point3d>();
		base.Enabled = false;
	}

	protected override void DrawForeground(DrawEventArgs e)
	{
		if (visible && e?.Display != null)
		{
			e.Display.DrawPoints(points, PointStyle.ActivePoint, 2, pointColor);
			e.Display.DrawPoint(snapPoint, PointStyle.ArrowTip, 4, pointColor);
		}
	}
}
