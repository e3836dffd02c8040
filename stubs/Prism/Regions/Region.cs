// Stands in for Prism (Prism.Regions): a named place in the window that hosts views. It adapts its host
// control: a ContentControl shows one view, an ItemsControl (e.g. TabControl) lists the views in
// ViewSortHint order.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Prism.Regions
{
    public interface IRegion
    {
        string Name { get; }

        void Add(object view);
    }

    public class Region : IRegion
    {
        private readonly DependencyObject host;
        private readonly List<object> views = new List<object>();

        public Region(string name, DependencyObject host)
        {
            Name = name;
            this.host = host;
        }

        public string Name { get; private set; }

        internal DependencyObject Host
        {
            get { return host; }
        }

        public void Add(object view)
        {
            int index = views.Count;
            while (index > 0 && CompareViews(views[index - 1], view) > 0)
                index--;
            views.Insert(index, view);

            ItemsControl itemsControl = host as ItemsControl;
            if (itemsControl != null)
            {
                itemsControl.Items.Insert(index, view);
                Selector selector = host as Selector;
                if (selector != null && selector.SelectedIndex < 0)
                    selector.SelectedIndex = 0;
                return;
            }
            ContentControl contentControl = host as ContentControl;
            if (contentControl != null)
            {
                // A content host shows one view: the first in sort order.
                contentControl.Content = views[0];
                return;
            }
            throw new InvalidOperationException("No region adapter for " + host.GetType().FullName + " (region " + Name + ").");
        }

        // Views with a ViewSortHint come first, ordered by the hint; the others keep the order they were added in.
        private static int CompareViews(object x, object y)
        {
            string hintX = GetHint(x);
            string hintY = GetHint(y);
            if (hintX == null && hintY == null)
                return 0;
            if (hintX == null)
                return 1;
            if (hintY == null)
                return -1;
            return string.Compare(hintX, hintY, StringComparison.Ordinal);
        }

        private static string GetHint(object view)
        {
            if (view == null)
                return null;
            ViewSortHintAttribute attribute = view.GetType().GetCustomAttribute<ViewSortHintAttribute>(true);
            return attribute?.Hint;
        }
    }
}
