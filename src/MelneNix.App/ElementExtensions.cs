/*
 * A fluent helper for building WPF trees in code: With runs an action on an element and hands the
 * same element back, so it can be set up inside an expression.
 */
namespace MelneNix.App;

public static class ElementExtensions
{
    /// <summary>Lefuttatja az action-t az elemen, és visszaadja az elemet.</summary>
    public static T With<T>(this T element, Action<T> action)
    {
        action(element);
        return element;
    }
}
