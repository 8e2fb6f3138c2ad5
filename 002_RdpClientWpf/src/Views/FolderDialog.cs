using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RdpClient.Core.Storage;
using RdpClient.Wpf.Services;

namespace RdpClient.Wpf.Views;

/// <summary>
/// "New folder" and "New subfolder": asks for a name and creates the folder. A window type of its own, unlike the plain
/// windows <see cref="Dialogs"/> builds, so the window that Ctrl+Shift+N opens can be told apart; it looks like those.
/// </summary>
public sealed class FolderDialog : Window
{
    private readonly string _parent;
    private readonly TextBox _name = new();
    private readonly TextBlock _error = Dialogs.Text("");

    /// <param name="parent">The folder to create it in; empty for the top level.</param>
    public FolderDialog(string parent)
    {
        _parent = parent;
        Title = parent.Length == 0 ? "New folder" : "New subfolder";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = Application.Current?.TryFindResource("UiFont") as FontFamily ?? SystemFonts.MessageFontFamily;
        // A Window subclass gets no implicit Window style, so the theme's colours are set here.
        SetResourceReference(BackgroundProperty, "SolidBackgroundFillColorBaseBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        _error.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
        _error.Visibility = Visibility.Collapsed;

        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Dialogs.AddButton(buttons, "Create", isDefault: true, isCancel: false, onClick: OnCreate, accent: true);
        Dialogs.AddButton(buttons, "Cancel", isDefault: false, isCancel: true, onClick: () => DialogResult = false);
        Border band = new() { Padding = new Thickness(24, 16, 24, 16), BorderThickness = new Thickness(0, 1, 0, 0), Child = buttons };
        band.SetResourceReference(Border.BackgroundProperty, "LayerFillColorDefaultBrush");
        band.SetResourceReference(Border.BorderBrushProperty, "DividerStrokeColorDefaultBrush");
        Content = new StackPanel
        {
            Children =
            {
                new StackPanel
                {
                    Margin = new Thickness(24, 24, 24, 12),
                    MinWidth = 400,
                    Children =
                    {
                        new TextBlock { Text = Title, FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) },
                        Dialogs.Text(parent.Length == 0 ? "At the top level" : "In " + parent.Replace("/", " › "), 0.75),
                        Dialogs.Labeled("Folder name", _name),
                        _error,
                    },
                },
                band,
            },
        };
        Loaded += (_, _) => Keyboard.Focus(_name);
    }

    private void OnCreate()
    {
        var name = _name.Text.Trim();
        var problem = ConnectionStore.ValidateFolderName(name)
            ?? (AppServices.Connections.FolderExists(ConnectionStore.Combine(_parent, name)) ? $"There's already a folder called \"{name}\" here." : null);
        if (problem is not null)
        {
            _error.Text = problem;
            _error.Visibility = Visibility.Visible;
            Keyboard.Focus(_name);
            return;
        }
        AppServices.Connections.AddFolder(_parent, name);
        DialogResult = true;
    }
}
