using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace ValriLor
{
    /// <summary>
    /// גלילה חלקה בגלגלת עבור ScrollViewer: במקום הקפיצה של ברירת המחדל,
    /// ה-offset מונפש אל היעד.
    /// </summary>
    internal sealed class SmoothScroll
    {
        private readonly ScrollViewer _sv;
        private double _target;
        private bool _animating;
        private readonly List<ScrollViewer> _chained = new List<ScrollViewer>();

        // 72 פיקסלים לכל שנת גלגלת; משך האנימציה במילישניות.
        private const double PerNotch = 72;
        private const int Ms = 130;

        /// <summary>
        /// VerticalOffset can't be animated directly, so this attached property is the animation
        /// target and its callback forwards each value.
        /// </summary>
        public static readonly DependencyProperty OffsetProp =
            DependencyProperty.RegisterAttached("Offset", typeof(double), typeof(SmoothScroll),
                new PropertyMetadata(0.0, (d, e) =>
                {
                    // מעביר את ערך האנימציה ל-ScrollViewer.
                    if (d is ScrollViewer sv) sv.ScrollToVerticalOffset((double)e.NewValue);
                }));

        private SmoothScroll(ScrollViewer sv)
        {
            _sv = sv;
            // The target starts at the current offset so the first notch moves relative to where
            // the view is.
            _target = sv.VerticalOffset;

            // תופסים את הגלגלת ומחליפים בגלילה מונפשת.
            sv.PreviewMouseWheel += (s, e) =>
            {
                // Over a chained inner viewer the wheel goes on to it; its own handler passes it
                // back here at its edges.
                if (_chained.Exists(i => i.IsMouseOver)) return;
                ByDelta(e.Delta);
                // The wheel is consumed even when ByDelta returns early, so it never reaches
                // default scrolling.
                e.Handled = true;
            };

            // גלילה שלא מהאנימציה (פס גלילה, מקלדת) מעדכנת את היעד.
            sv.ScrollChanged += (s, e) => { if (!_animating) _target = _sv.VerticalOffset; };
        }

        /// <summary>מצמיד גלילה חלקה ל-ScrollViewer.</summary>
        public static SmoothScroll Attach(ScrollViewer sv) => new SmoothScroll(sv);

        /// <summary>גולל לפי delta של הגלגלת (120 לכל שנת גלגלת).</summary>
        public void ByDelta(int delta)
        {
            if (_sv.ScrollableHeight <= 0) return;

            // Moves from the target, not the current offset, so quick notches add up. A delta of
            // -120 moves 72px down, and 240 moves 144px up.
            _target -= delta / 120.0 * PerNotch;
            _target = Math.Max(0, Math.Min(_sv.ScrollableHeight, _target));

            // Keeps ScrollChanged from resetting the target to the offsets the animation passes
            // through.
            _animating = true;
            var a = new DoubleAnimation(_sv.VerticalOffset, _target,
                TimeSpan.FromMilliseconds(Ms))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            a.Completed += (s, e) => _animating = false;
            _sv.BeginAnimation(OffsetProp, null);   // עוצר אנימציה קודמת
            _sv.BeginAnimation(OffsetProp, a);
        }

        /// <summary>ScrollViewer פנימי: כשאין בו מה לגלול או שהוא בקצה בכיוון הגלגלת,
        /// הגלגלת עוברת לגלילה החיצונית.</summary>
        public void ChainFrom(ScrollViewer inner)
        {
            if (inner == null) return;
            _chained.Add(inner);
            inner.PreviewMouseWheel += (s, e) =>
            {
                bool noScroll = inner.ScrollableHeight <= 0;
                // The 0.5px tolerance covers fractional offsets at the edges.
                bool atTop = inner.VerticalOffset <= 0.5;
                bool atBottom = inner.VerticalOffset >= inner.ScrollableHeight - 0.5;
                if (noScroll || (e.Delta < 0 && atBottom) || (e.Delta > 0 && atTop))
                {
                    // Handling this in the preview stage also keeps the inner viewer from
                    // scrolling itself.
                    e.Handled = true;   // הגלגלת עוברת לגלילה החיצונית
                    ByDelta(e.Delta);
                }
            };
        }
    }
}
