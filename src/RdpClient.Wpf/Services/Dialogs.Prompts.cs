/*
 * Builds single-value modal prompts. PromptValidatedText passes the box text to the caller's
 * validate callback on each click of the primary button, shows any message it returns, and closes
 * only when it returns null. Its generic form creates the window as type T, and
 * PromptNewFolderName uses that with FolderDialog plus the store's folder-name rules and a
 * duplicate check. PromptChoice shows a drop-down and returns the selected index, or -1 when
 * cancelled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RdpClient.Core.Sftp;
using RdpClient.Core.Storage;

namespace RdpClient.Wpf.Services;

public static partial class Dialogs
{
    /// <summary>A single-line text prompt, validated when the primary button is pressed. Returns null if the user backs out.</summary>
    public static string? PromptValidatedText(string title, string intro, string label, string initial, string primary, Func<string, string?> validate) =>
        PromptValidatedText<Window>(title, intro, label, initial, primary, validate);

    /// <summary>The same prompt, in a window of type <typeparamref name="T"/>.</summary>
    public static string? PromptValidatedText<T>(string title, string intro, string label, string initial, string primary, Func<string, string?> validate)
        where T : Window, new()
    {
        (Window window, StackPanel content, StackPanel buttons) = Create<T>(title);
        // An empty intro adds no line, so the dialog does not show a blank gap.
        if (!string.IsNullOrEmpty(intro))
            content.Children.Add(Text(intro, 0.75));

        TextBox box = new() { Text = initial };
        content.Children.Add(Labeled(label, box));

        TextBlock error = ErrorText();
        content.Children.Add(error);

        AddButton(buttons, primary, isDefault: true, isCancel: false, onClick: () =>
        {
            // validate receives the untrimmed text, while the returned value is trimmed; the
            // validator should allow for leading and trailing spaces.
            string? problem = validate(box.Text);
            if (problem is null)
                window.DialogResult = true;
            else
            {
                error.Text = problem;
                error.Visibility = Visibility.Visible;
                Keyboard.Focus(box);
            }
        }, accent: true);
        AddButton(buttons, "Cancel", isDefault: false, isCancel: true, onClick: () => window.DialogResult = false);

        // Selecting all lets typing replace the initial text at once.
        window.Loaded += (_, _) => { Keyboard.Focus(box); box.SelectAll(); };
        // A successful result is trimmed, so "  Work " comes back as "Work".
        return window.ShowDialog() == true ? box.Text.Trim() : null;
    }

    /// <summary>"New folder": where it will go, and the name.</summary>
    public static string? PromptNewFolderName(string parent, Func<string, bool> existsInParent) =>
        PromptValidatedText<Views.FolderDialog>(
            parent.Length == 0 ? "New folder" : "New subfolder",
            parent.Length == 0 ? "" : "In " + parent.Replace("/", " › "),
            "Folder name", "", "Create",
            text =>
            {
                // The store's name rules come first; the duplicate check runs only on a name that
                // passes them.
                string? problem = ConnectionStore.ValidateFolderName(text);
                // existsInParent receives the raw text, but the message quotes the trimmed name.
                return problem ?? (existsInParent(text) ? $"There's already a folder called \"{text.Trim()}\" here." : null);
            });

    /// <summary>
    /// Picks one of the options with a drop-down.
    /// -1 when the user backs out.
    /// </summary>
    public static int PromptChoice(string title, string intro, string label, IReadOnlyList<string> options, int selected, string primary)
    {
        (Window window, StackPanel content, StackPanel buttons) = Create(title);
        if (!string.IsNullOrEmpty(intro))
            content.Children.Add(Text(intro, 0.75));

        // The clamp keeps the start index in range: selected 5 with 3 options becomes 2, a
        // negative value becomes 0, and an empty list gives 0.
        ComboBox list = new() { ItemsSource = options, SelectedIndex = Math.Clamp(selected, 0, Math.Max(0, options.Count - 1)) };
        content.Children.Add(Labeled(label, list));

        AddButton(buttons, primary, isDefault: true, isCancel: false, onClick: () => window.DialogResult = true, accent: true);
        AddButton(buttons, "Cancel", isDefault: false, isCancel: true, onClick: () => window.DialogResult = false);

        window.Loaded += (_, _) => Keyboard.Focus(list);
        // Cancel, Escape or closing the window returns -1.
        return window.ShowDialog() == true ? list.SelectedIndex : -1;
    }
}
