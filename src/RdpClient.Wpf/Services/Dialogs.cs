using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RdpClient.Core.Security;
using RdpClient.Core.Sftp;
using RdpClient.Core.Storage;

namespace RdpClient.Wpf.Services;

/// <summary>
/// Modal dialogs that match the app's look. WPF UI ships no dialog service (ContentDialog needs a XAML root), so this
/// builds them in code from the app's own resources: the UI text font, the display font for the title, and the layer/divider brushes.
/// </summary>
public static partial class Dialogs
{
    /// <summary>The visible window to center on: the active one, else the main window. GetActiveWindow misses windows on another monitor.</summary>
    public static Window? Owner => Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible)
                                   ?? Application.Current?.MainWindow;

    /// <summary>A message with a single OK button.</summary>
    public static void Message(string title, string message)
    {
        (Window window, StackPanel content, StackPanel buttons) = Create(title);
        // The message wraps inside the content panel's width limits, so long text grows the window
        // downwards, not sideways.
        content.Children.Add(Text(message));

        // One button is both default and cancel, so Enter and Esc both close the dialog. The
        // result is never read.
        AddButton(buttons, "OK", isDefault: true, isCancel: true, onClick: () => window.DialogResult = true);

        window.ShowDialog();
    }

    /// <summary>Asks to confirm an action. For a dangerous one, the cancel button is the default.</summary>
    public static bool Confirm(string title, string message, string primary, string cancel = "Cancel", bool dangerous = false)
    {
        (Window window, StackPanel content, StackPanel buttons) = Create(title);
        content.Children.Add(Text(message));

        // For a dangerous action Enter presses Cancel, so a stray Enter can't run it. The primary
        // action needs an explicit click.
        AddButton(buttons, primary, isDefault: !dangerous, isCancel: false, onClick: () => window.DialogResult = true, accent: true);
        AddButton(buttons, cancel, isDefault: dangerous, isCancel: true, onClick: () => window.DialogResult = false);

        // Closing from the title bar leaves DialogResult unset, and that counts as false here.
        return window.ShowDialog() == true;
    }

    /// <summary>Asks for the user name (when none is known) and the password of a connection. Null if the user backs out.</summary>
    public static CredentialPromptResult? PromptCredentials(string title, string host, string userName, bool canSave, string passwordLabel = "Password")
    {
        // A name that is only whitespace counts as unknown, so the user is asked for one.
        bool needUser = string.IsNullOrWhiteSpace(userName);
        (Window window, StackPanel content, StackPanel buttons) = Create(title);
        content.Children.Add(Text(needUser ? host : userName + " @ " + host, 0.75));

        // The box is created even when it isn't shown, so the focus and result code can use it
        // either way.
        TextBox user = new() { Text = userName };
        if (needUser)
            content.Children.Add(Labeled("User name", user));

        PasswordBox password = new();
        content.Children.Add(Labeled(passwordLabel, password));

        // The box exists even when it isn't shown. The result honours it only when canSave is
        // true, so a hidden checked box never saves.
        CheckBox save = new() { Content = "Save in the encrypted vault", IsChecked = true, Margin = new Thickness(0, 4, 0, 0) };
        if (canSave)
            content.Children.Add(save);

        AddButton(buttons, "Connect", isDefault: true, isCancel: false, onClick: () => window.DialogResult = true, accent: true);
        AddButton(buttons, "Cancel", isDefault: false, isCancel: true, onClick: () => window.DialogResult = false);

        // Focus is set on Loaded because a control can't take keyboard focus before the window is
        // loaded.
        window.Loaded += (_, _) => Keyboard.Focus(needUser ? user : (IInputElement)password);
        if (window.ShowDialog() != true)
            return null;
        // A typed user name is trimmed, and a given one comes back unchanged. The password is
        // never trimmed.
        return new CredentialPromptResult(needUser ? user.Text.Trim() : userName, password.Password, canSave && save.IsChecked == true);
    }

    /// <summary>Modal window with a title, content and a button bar.</summary>
    /// <remarks>
    /// The button bar is a LayerFillColorDefaultBrush band bleeding to the window edges, separated from
    /// the content by a DividerStrokeColorDefaultBrush line.
    /// </remarks>
    internal static (Window Window, StackPanel Content, StackPanel Buttons) Create(string title) => Create<Window>(title);

    /// <summary>The same, as a window of type <typeparamref name="T"/>, which tells it apart (e.g. <see cref="Views.FolderDialog"/>).</summary>
    internal static (Window Window, StackPanel Content, StackPanel Buttons) Create<T>(string title) where T : Window, new()
    {
        // With SizeToContent, text only wraps once MaxWidth is reached. MinWidth stops short
        // messages from giving a narrow window.
        StackPanel content = new()
        {
            Margin = new Thickness(24, 24, 24, 12),
            MinWidth = 400,
            MaxWidth = 520,
        };
        TextBlock titleText = new() { Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) };
        // The display font is optional. Without it the title uses the window font.
        if (Application.Current?.TryFindResource("UiDisplayFont") is FontFamily displayFont)
            titleText.FontFamily = displayFont;
        content.Children.Add(titleText);

        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Border buttonBand = new() { Padding = new Thickness(24, 16, 24, 16), BorderThickness = new Thickness(0, 1, 0, 0), Child = buttons };
        // Resource references, not fixed brushes, so an open dialog follows a theme change.
        buttonBand.SetResourceReference(Border.BackgroundProperty, "LayerFillColorDefaultBrush");
        buttonBand.SetResourceReference(Border.BorderBrushProperty, "DividerStrokeColorDefaultBrush");
        DockPanel root = new();
        // The band is docked at the bottom and added first. The last child (the content) then
        // fills the rest of the DockPanel.
        DockPanel.SetDock(buttonBand, Dock.Bottom);
        root.Children.Add(buttonBand);
        root.Children.Add(content);

        // The owner is used only if it is visible, because WPF rejects an Owner window that has
        // never been shown. Otherwise the dialog centers on the screen.
        T window = new()
        {
            Title = title,
            Content = root,
            FontFamily = Application.Current?.TryFindResource("UiFont") as FontFamily ?? SystemFonts.MessageFontFamily,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = Owner is { IsVisible: true } ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Owner = Owner is { IsVisible: true } owner ? owner : null,
        };
        // Fluent's window style leaves the background to the Windows 11 backdrop, drawn only with Application.ThemeMode set (the theme is merged by hand): black without this.
        window.SetResourceReference(Control.BackgroundProperty, "SolidBackgroundFillColorBaseBrush");
        return (window, content, buttons);
    }

    internal static TextBlock Text(string text, double opacity = 1) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, Opacity = opacity, Margin = new Thickness(0, 0, 0, 12) };

    /// <summary>
    /// The line starts collapsed and takes no space until a check fails.
    /// </summary>
    private static TextBlock ErrorText() =>
        new()
        {
            Foreground = Application.Current?.TryFindResource("SystemFillColorCriticalBrush") as Brush ?? Brushes.IndianRed,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 4, 0, 0),
        };

    internal static FrameworkElement Labeled(string label, Control control) =>
        new StackPanel { Margin = new Thickness(0, 0, 0, 12), Children = { new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 4) }, control } };

    /// <remarks>
    /// <paramref name="initialFocus"/> focuses the button once shown, unless the window's own Loaded
    /// handler (which runs first) has already focused a control.
    /// </remarks>
    internal static void AddButton(StackPanel buttons, string text, bool isDefault, bool isCancel, Action onClick, bool accent = false, bool initialFocus = false)
    {
        // A shared MinWidth keeps short labels the same width. The left margin spaces the buttons
        // apart.
        Button button = new() { Content = text, IsDefault = isDefault, IsCancel = isCancel, MinWidth = 120, Margin = new Thickness(8, 0, 0, 0) };
        // Without AccentButtonStyle the button keeps the default style.
        if (accent && Application.Current.TryFindResource("AccentButtonStyle") is Style style)
            button.Style = style;
        button.Click += (_, _) => onClick();
        if (initialFocus)
            button.Loaded += (_, _) => { if (Keyboard.FocusedElement is null or Window) Keyboard.Focus(button); };
        buttons.Children.Add(button);
    }
}
