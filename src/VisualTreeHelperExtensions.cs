/*
 * Walks the WPF visual tree upward from an element. GetVisualAncestors yields each parent lazily,
 * and FindVisualAncestor returns the nearest ancestor of type T, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace LANDETRO.DebuglogViewer
{
    public static class VisualTreeHelperExtensions
    {
        /// <summary>
        /// Because this is an iterator, the null check runs only when enumeration starts, not when
        /// the method is called.
        /// </summary>
        public static IEnumerable<DependencyObject> GetVisualAncestors(this DependencyObject reference)
        {
            if (reference == null)
            {
                throw new ArgumentNullException("reference");
            }

            var target = reference;
            while (target != null)
            {
                target = VisualTreeHelper.GetParent(target);
                // The root's parent is yielded as a final null before the loop ends;
                // FindVisualAncestor's "as T" test skips that item.
                yield return target;
            }
        }

        public static T FindVisualAncestor<T>(this DependencyObject reference)
            where T : DependencyObject
        {
            if (reference == null)
            {
                throw new ArgumentNullException("reference");
            }

            return GetVisualAncestors(reference).FirstOrDefault(ancestor => ancestor as T != null) as T;
        }
    }
}
