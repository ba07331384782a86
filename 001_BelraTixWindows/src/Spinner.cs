/*
 * Draws a small busy indicator: a faint full ring with a brighter quarter arc on top, inside a
 * Viewbox so it scales to whatever size it is given. Only the arc carries the rotate transform, so
 * only the arc turns, once every 0.9 seconds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace BelraTix.Windows
{
    /// <summary>A small arc that orbits — the compact indeterminate indicator. It spins only when the system allows animation.</summary>
    public sealed class Spinner : Viewbox
    {
        public Spinner()
        {
            Width = Height = 16;
            // Clicks pass through to the control beneath.
            IsHitTestVisible = false;
            var rotate = new RotateTransform();
            var canvas = new Canvas { Width = 16, Height = 16 };
            canvas.Children.Add(new Ellipse { Width = 16, Height = 16, StrokeThickness = 2,
                Stroke = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)) });
            // The arc runs a quarter turn, from top centre (8,1) to the right (15,8) of a radius-7
            // circle. Its 16 by 16 size with origin 0.5,0.5 puts the pivot at the ring's centre
            // (8,8).
            canvas.Children.Add(new Path {
                Data = Geometry.Parse("M8,1 A7,7 0 0 1 15,8"),
                Stroke = new SolidColorBrush(Color.FromArgb(179, 255, 255, 255)),
                StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                Width = 16, Height = 16, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = rotate,
            });
            Child = canvas;

            // With client area animation turned off, the arc stays still.
            if (SystemParameters.ClientAreaAnimation)
                rotate.BeginAnimation(RotateTransform.AngleProperty,
                    new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9))
                        { RepeatBehavior = RepeatBehavior.Forever });
        }
    }
}
