/*
 * Builds two modal choice dialogs on the shared Create and AddButton scaffolding: a three-button
 * chooser that returns an index, and a file-conflict prompt that returns a ConflictDecision with
 * an apply-to-all flag. Each button's click lambda sets a captured local, then sets DialogResult,
 * which closes the window. ShowDialog blocks until the window closes, so the local is read only
 * after the user has answered.
 */
using System.Windows;
using System.Windows.Controls;
using RdpClient.Core.Sftp;

namespace RdpClient.Wpf.Services;

public static partial class Dialogs
{
    /// <returns>0: first button, 1: second button, -1: cancelled.</returns>
    public static int Choose(string title, string message, string primary, string secondary, string cancel = "Cancel")
    {
        (Window window, StackPanel content, StackPanel buttons) = Create(title);
        content.Children.Add(Text(message));

        // Stays -1 when the cancel button, Escape or the title-bar close ends the dialog.
        int result = -1;
        // This is the default button, so pressing Enter returns 0.
        AddButton(buttons, primary, isDefault: true, isCancel: false, onClick: () => { result = 0; window.DialogResult = true; }, accent: true);
        AddButton(buttons, secondary, isDefault: false, isCancel: false, onClick: () => { result = 1; window.DialogResult = true; });
        AddButton(buttons, cancel, isDefault: false, isCancel: true, onClick: () => window.DialogResult = false);

        window.ShowDialog();
        return result;
    }

    /// <summary>Asks what to do about a file that already exists in the target folder.</summary>
    public static ConflictDecision ChooseConflict(string name, string where)
    {
        (Window window, StackPanel content, StackPanel buttons) = Create("File already exists");
        content.Children.Add(Text($"\"{name}\" already exists {where}."));

        CheckBox applyToAll = new() { Content = "Do this for all remaining files", Margin = new Thickness(0, 12, 0, 0) };
        content.Children.Add(applyToAll);

        // Stop, Escape or closing the window leaves this value in place.
        ConflictChoice choice = ConflictChoice.Cancel;
        AddButton(buttons, "Replace", isDefault: true, isCancel: false, onClick: () => { choice = ConflictChoice.Replace; window.DialogResult = true; }, accent: true);
        AddButton(buttons, "Skip", isDefault: false, isCancel: false, onClick: () => { choice = ConflictChoice.Skip; window.DialogResult = true; });
        AddButton(buttons, "Stop", isDefault: false, isCancel: true, onClick: () => window.DialogResult = false);

        window.ShowDialog();
        // The checkbox is read whether or not the dialog was cancelled; IsChecked is a nullable
        // bool, so "== true" counts null as unchecked.
        return new ConflictDecision(choice, applyToAll.IsChecked == true);
    }
}
