using System.Windows;

namespace RdpClient.Wpf.Views;

/// <summary>
/// The window of "New folder" and "New subfolder" (<see cref="Services.Dialogs.PromptNewFolderName"/>). A type of its
/// own, unlike the plain windows <see cref="Services.Dialogs"/> builds, so the window that Ctrl+Shift+N opens can be
/// told apart.
/// </summary>
public sealed class FolderDialog : Window
{
    /// <summary>A Window subclass gets no implicit Window style; it takes the theme's, as the plain dialogs do.</summary>
    public FolderDialog() => SetResourceReference(StyleProperty, typeof(Window));
}
