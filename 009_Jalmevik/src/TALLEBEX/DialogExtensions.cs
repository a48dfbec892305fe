/*
 * Shows a control as a modal-style overlay inside a host whose Content is a Grid, and returns a
 * task for its result. A top grid stacks a 60% opaque black backdrop under a white panel that
 * holds the control. When the control raises Closed, the overlay is removed and the task completes
 * with the value passed to Closed.
 */
using Avalonia.Controls;
using Avalonia.Media;
using System;
using System.Threading.Tasks;
using Jalmevik.Ava;

namespace TALLEBEX
{
    public static class DialogExtensions
    {
        public static Task<g.xdic> ShowDialog(this IIIDialog control, ContentControl p, double width = 0, double height = 0)
        {
            var topgrid = new Grid
            {
            };

            // Passing 0.9999 for both dimensions selects full size: 9999 later leaves the panel
            // unsized.
            if (width == 0.9999 && height == 0.9999)
            {
                width = 9999;
                height = 9999;
            }
            else
            {
                // Non-positive sizes fall back to the control's own size, truncated to int, then
                // to 600 by 400; width 0 with control width 0 gives 600.
                if (width <= 0) width = (int)control.Width;
                if (height <= 0) height = (int)control.Height;

                if (width <= 0) width = 600;
                if (height <= 0) height = 400;
            }

            var g = new Grid
            {
                Background = Brushes.Black,
                Opacity = 0.6
            };

            topgrid.Children.Add(g);

            Grid child_grid;

            // A dimension of 9999 or more leaves the panel without a fixed size.
            if (width >= 9999 || height >= 9999)
            {
                child_grid = new Grid
                {
                    Background = Brushes.White,
                };
            }
            else
            {
                child_grid = new Grid
                {
                    Background = Brushes.White,
                    Width = width,
                    Height = height
                };
            }

            topgrid.Children.Add(child_grid);

            child_grid.Children.Add(control);

            var tcs = new TaskCompletionSource<g.xdic>();

            Grid parentGrid = p.Content as Grid;

            // The host must hold a Grid; otherwise this throws before the overlay is attached.
            if (parentGrid is null) throw new InvalidOperationException();

            control.iw_parent = p;

            // The overlay is removed before the task completes, so continuations see the host grid
            // without it.
            control.Closed += d =>
            {
                parentGrid.Children.Remove(topgrid);
                tcs.SetResult(d);
            };

            parentGrid.Children.Add(topgrid);

            return tcs.Task;
        }
    }
}
