/*
 * Walks the logical parent chain upward from an element and returns the nearest ancestor of type
 * T, or null when there is none.
 */
using System.Windows;

public static class FrameworkElementExtensions
{
    public static T FindParent<T>(this FrameworkElement element) where T : FrameworkElement
    {
        // start the parenting chain
        var parentCandidate = element.Parent as FrameworkElement;

        // keep walking the parenting chain until you reach the first it is the desired element or null
        while (parentCandidate != null)
        {
            var expected = parentCandidate as T;

            if (expected != null)
            {
                return expected;
            }

            // Parent is the logical parent, so the walk also ends at any parent that is not a
            // FrameworkElement.
            parentCandidate = parentCandidate.Parent as FrameworkElement;
        }

        // was not able to find an ancestor T in the hierarchy
        return null;
    }
}
