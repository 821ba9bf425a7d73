/*
 * Searches the WPF visual tree depth-first for a descendant of type T; the charts use it to reach
 * their named template parts.
 */
using System.Windows;
using System.Windows.Media;

namespace UpgradeMonitor
{
  internal class VisualHelper
    {

    /// <summary>
    /// Children not of type T are searched recursively. A T with the wanted name is returned, and a
    /// T with another name has its own subtree searched. With an empty name, the first T found is
    /// returned. Returns null when nothing matches or parent is null.
    /// </summary>
    public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
    {
      if (parent == null) return null;

      T foundChild = null;
      int childrenCount = VisualTreeHelper.GetChildrenCount(parent);

      for (int i = 0; i < childrenCount; i++)
      {
        DependencyObject childVisual = VisualTreeHelper.GetChild(parent, i);
        if (!(childVisual is T))
        {
          foundChild = FindChild<T>(childVisual, childName);

          if (foundChild != null) break;
        }
        else if (!string.IsNullOrEmpty(childName))
        {
          var frameworkElement = childVisual as FrameworkElement;

          if (frameworkElement != null && frameworkElement.Name == childName)
          {
            foundChild = (T)childVisual;
            break;
          }

          foundChild = FindChild<T>(childVisual, childName);

          if (foundChild != null) break;
        }
        else
        {
          foundChild = (T)childVisual;
          break;
        }
      }

      return foundChild;
    }
  }
  
}
