/*
 * Fades WPF elements in and out by animating Opacity and switches Visibility, so an element that
 * has faded out also gives up its layout space.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace FolderConnect.Client.Services;

/// Small reusable WPF animation helpers for subtle UI motion.
public static class UiAnimations
{
    public static void FadeIn(UIElement element, double durationMs = 150)
    {
        // The element is made visible first so the fade can be seen; the animation always starts
        // at 0, even if the element was already partly visible.
        element.Visibility = Visibility.Visible;
        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(durationMs)));
    }

    public static void FadeOut(UIElement element, double durationMs = 150)
    {
        var animation = new DoubleAnimation(element.Opacity, 0, TimeSpan.FromMilliseconds(durationMs));
        // The element collapses only once the fade has finished, and until then it keeps its place
        // in the layout.
        animation.Completed += (_, _) => element.Visibility = Visibility.Collapsed;
        element.BeginAnimation(UIElement.OpacityProperty, animation);
    }
}
