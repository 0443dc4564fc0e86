/*
 * Searches a Xamarin.Forms element tree for a named element of a given type. GetTemplateChild
 * tries the parent's name scope first, then recurses into each direct child that
 * FindVisualChildren yields. FindVisualChildren reads a layout's children through its non-public
 * InternalChildren property by reflection.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms.Xaml;

using Xamarin.Forms;
using System.Reflection;

namespace TuneItYourself.Helpers
{
    public class VisualTreeHelper
    {
        /// <summary>
        /// The search is depth-first and the first match wins. It returns null for a null parent,
        /// when nothing matches, or when any exception occurs during the search.
        /// </summary>
        public static T GetTemplateChild<T>(Element parent, string name)
            where T : Element
        {
            try
            {
                if (parent == null) return default(T);

                var child = parent.FindByName<T>(name);
                if (child != null)
                    return child;

                // Passes false because GetTemplateChild recurses on each child itself; passing
                // true would also yield grandchildren here and search them again.
                foreach (var temp in FindVisualChildren<Element>(parent, false))
                {
                    child = GetTemplateChild<T>(temp, name);
                    if (child != null)
                        return child;
                }

                return null;
            }
            catch (Exception) { return null; }
        }

        private static IEnumerable<T> FindVisualChildren<T>(Element element, bool recursive = true)
            where T : Element
        {
            // Only Layout elements are walked, so any other element yields no children and its
            // content is not searched.
            if (element != null && element is Layout)
            {
                // When this lookup finds no such property on the runtime type, the element yields
                // no children.
                var prop = element.GetType().GetProperty("InternalChildren", BindingFlags.NonPublic | BindingFlags.Instance);
                if (prop != null)
                {
                    var children = (IEnumerable<Element>)prop.GetValue(element);
                    foreach (var child in children)
                    {
                        if (child != null && child is T)
                            yield return (T)child;
                        if (recursive)
                        {
                            foreach (var foundChild in FindVisualChildren<T>(child))
                                yield return foundChild;
                        }
                    }
                }
            }
        }
    }
}
