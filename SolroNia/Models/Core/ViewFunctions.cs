/*
 * Extension methods that move through the Xamarin.Forms element tree and do margin arithmetic.
 * Most methods climb Parent links to the root or to the first match. Child searches descend only
 * through layout containers. Gesture hit-testing runs one enabled check over the ancestors, then a
 * recursive descent that carries summed parent offsets so every bounds test happens in the
 * caller's coordinate space.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace SolroNia.Models.Core
{
    public static class ViewFunctions
    {
        /// <summary>
        /// Replaces the graph's children with one canvas page per width, side by side; each paint
        /// handler finds its page by its index in the graph.
        /// </summary>
        public static void AddCanvasPages(this AbsoluteLayout graph, int pages, double width, EventHandler<SKPaintSurfaceEventArgs> paint)
        {
            graph.Children.Clear();
            for (int i = 0; i < pages; i++)
            {
                var canvas = new SKCanvasView();
                canvas.PaintSurface += paint;
                AbsoluteLayout.SetLayoutBounds(canvas, new Rectangle(i * width, 0, width, 1));
                AbsoluteLayout.SetLayoutFlags(canvas, AbsoluteLayoutFlags.HeightProportional);
                graph.Children.Add(canvas);
            }
        }

        /// <summary>
        /// Only Grid and StackLayout parents are handled; under any other parent the view stays
        /// attached.
        /// </summary>
        public static void RemoveFromParent(this View v)
        {
            if (v.Parent is Grid grid)
            {
                grid.Children.Remove(v);
                return;
            }
            if (v.Parent is StackLayout stack)
                stack.Children.Remove(v);
        }

        public static T GetParentView<T>(this Element v) where T : class
        {
            // The search starts at the parent, so the element itself never matches even when it is
            // a T.
            v = v.Parent;
            while (v != null)
            {
                if (v is T tc)
                    return tc;
                v = v.Parent;
            }
            return null;
        }

        public static List<T> GetChildrenOfType<T>(this Element v) where T : class
        {
            List<T> list = new List<T>();
            v.GetChildrenOfType<T>(typeof(T), list);
            return list;
        }

        /// <summary>
        /// This is a depth-first, pre-order search that enters only ILayoutController elements, so
        /// the children of a match are searched too.
        /// </summary>
        static void GetChildrenOfType<T>(this Element v, Type type, List<T> list) where T : class
        {
            if (!(v is ILayoutController lc))
                return;
            foreach (Element ve in lc.Children)
            {
                if (ve is T c)
                    list.Add(c);
                ve.GetChildrenOfType<T>(type, list);
            }
        }

        public static Point GetAbsolutePosition(this VisualElement v)
        {
            // This adds X plus TranslationX for the view and for each VisualElement ancestor, and
            // stops at the first parent that is not one. A view at (10,5) inside a parent at
            // (100,50) with TranslationX 20 gives (130,55).
            Point pt = new Point(v.X + v.TranslationX, v.Y + v.TranslationY);
            while ((v = v.Parent as VisualElement) != null)
            {
                pt.X += v.X + v.TranslationX;
                pt.Y += v.Y + v.TranslationY;
            }
            return pt;
        }

        public static Point GetAbsoluteCenter(this VisualElement v)
        {
            Point pt = v.GetAbsolutePosition();
            pt.X += v.Width / 2;
            pt.Y += v.Height / 2;
            return pt;
        }

        public static double GetViewWidth(this Element v)
        {
            // A negative width keeps the climb going, so the nearest ancestor with a non-negative
            // Width supplies the result; if none does, the result is -1.
            double width = -1;
            while (v != null && width < 0)
            {
                if (v is VisualElement ve)
                    width = ve.Width;
                v = v.Parent;
            }
            return width;
        }

        public static bool IsViewEnabled(this Element v)
        {
            while (v != null)
            {
                // Only an Opacity of exactly 0 counts as hidden; an Opacity of 0.01 still passes.
                if (v is VisualElement ve && (!ve.IsEnabled || !ve.IsVisible || ve.Opacity == 0))
                    return false;
                v = v.Parent;
            }
            return true;
        }

        public static bool IsInputTransparent(this Element v)
        {
            while (v != null)
            {
                // A Layout whose CascadeInputTransparent is false is never reported, even when it
                // is the starting element.
                if (v is VisualElement ve && ve.InputTransparent && !(ve is Layout layout && !layout.CascadeInputTransparent))
                    return true;
                v = v.Parent;
            }
            return false;
        }

        /// <summary>
        /// This adds the insets: Left 10 shrunk by 2 becomes 12, which makes the inner area
        /// smaller.
        /// </summary>
        public static Thickness Shrink(this Thickness src, Thickness by)
        {
            return new Thickness(src.Left + by.Left, src.Top + by.Top, src.Right + by.Right, src.Bottom + by.Bottom);
        }

        public static Thickness Expand(this Thickness src, Thickness by)
        {
            return new Thickness(src.Left - by.Left, src.Top - by.Top, src.Right - by.Right, src.Bottom - by.Bottom);
        }

        public static Thickness Lerp(this Thickness src, Thickness dst, double percent)
        {
            // The percent is not clamped: 0 gives src and 1 gives dst. From Left 10 to 20 at 0.25
            // the result is 12.5, and values outside 0..1 extrapolate.
            double inv = 1 - percent;
            return new Thickness(src.Left * inv + dst.Left * percent,
                                 src.Top * inv + dst.Top * percent,
                                 src.Right * inv + dst.Right * percent,
                                 src.Bottom * inv + dst.Bottom * percent);
        }

        /// <summary>
        /// Returns true if <paramref name="view"/> (or a descendant) has a <see cref="GestureRecognizer"/>
        /// covering the point <paramref name="x"/>, <paramref name="y"/> (in the coordinate space of
        /// <paramref name="view"/>’s parent). A child that has recognizers at the point also counts.
        /// <paramref name="view"/> and its ancestors must be enabled, visible and not fully transparent;
        /// disabled or invisible children are skipped.
        /// </summary>
        public static bool HasGestureRecognizerAt(this View view, double x, double y)
        {
            // Opacity and ancestors are checked once here; the recursion checks only IsEnabled and
            // IsVisible.
            return view.IsViewEnabled() && view.HasGestureRecognizerAt(x, y, 0, 0);
        }

        static bool HasGestureRecognizerAt(this View view, double x, double y, double offsetX, double offsetY)
        {
            if (!view.IsEnabled || !view.IsVisible)
                return false;
            var children = view.LogicalChildren;
            // A leaf without recognizers is rejected before any bounds math.
            if (view.GestureRecognizers.Count <= 0 && children.Count <= 0)
                return false;
            // If offsetX is 0, X is 10 and TranslationX is 5, then leftMost is 15 and a width of
            // 40 accepts x in [15,55). Children then get an offset of 15.
            offsetX += view.TranslationX;
            double leftMost = view.X + offsetX;
            offsetX += view.X;
            // The range is half-open, so a point exactly on the right edge misses.
            if (x < leftMost || x >= leftMost + view.Width)
                return false;
            offsetY += view.TranslationY;
            double topMost = view.Y + offsetY;
            offsetY += view.Y;
            if (y < topMost || y >= topMost + view.Height)
                return false;
            // A recognizer on the view wins without looking at the children. Children that extend
            // past the view's bounds are never reached, because the bounds test comes first.
            if (view.GestureRecognizers.Count > 0)
                return true;
            foreach (Element child in children)
            {
                if (!(child is View v))
                    continue;
                if (v.HasGestureRecognizerAt(x, y, offsetX, offsetY))
                    return true;
            }
            return false;
        }
    }
}
