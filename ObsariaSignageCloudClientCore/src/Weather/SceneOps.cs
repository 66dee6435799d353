using System.Collections.Generic;

namespace Obsaria.Signage.Cloud.ClientCore.Weather;

// --- Backend-neutral scene model ---------------------------------------------------------------
// The weather layout code emits SceneOps in scene/layout coordinates. Each device backend walks
// this list and draws it with whatever drawing surface it has, so the layout logic stays shared
// while the per-platform code stays a thin raster walk.
//
// Every x/y/w/h/radius/width/size/baseline/maxWidth is in fractional scene coordinates; each
// renderer lifts them to pixels itself.

// A filled axis-aligned rounded rect. X/Y = top-left, W/H = size, Radius = corner radius.
public sealed record RoundRectOp(float X, float Y, float W, float H, float Radius, Rgba Fill) : SceneOp;

// A filled circle. Cx/Cy = centre, R = radius.
public sealed record CircleOp(float Cx, float Cy, float R, Rgba Fill) : SceneOp;

// A line segment from (X1,Y1) to (X2,Y2) with stroke width Width.
public sealed record LineOp(float X1, float Y1, float X2, float Y2, float Width, Rgba Color) : SceneOp;

// A filled polygon; Points is in scene coordinates, Fill is the interior colour.
public sealed record PolygonOp(IReadOnlyList<ScenePoint> Points, Rgba Fill) : SceneOp;

// A single line of text. X is interpreted per Align. Size is the font size in the same scene
// units as the x/y/w/h. MaxWidth defaults to 0.
public sealed record TextOp(string Text, float X, float Baseline, float Size, SceneFont Font, bool Bold, SceneAlign Align, Rgba Color,
    float MaxWidth = 0f) : SceneOp;

// The whole scene.
public sealed record WeatherScene(int Width, int Height, IReadOnlyList<SceneOp> Ops);
