/*
 * Builds the master-password dialogs. One prompt keeps the window open and hands each attempt to
 * the caller's accept callback until it succeeds or the user stops. The other is a new-password
 * form whose first box drives a four-segment strength meter through the caller's evaluate
 * callback. PromptNewPassword builds that form with CreateNewPasswordDialog and reads the first
 * box only after ShowDialog returns true. The NewPasswordDialog record gives internal callers the
 * window and both boxes. Every check runs in the primary button's click handler, and the window
 * closes only when that handler sets DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using RdpClient.Core.Security;

namespace RdpClient.Wpf.Services;

public static partial class Dialogs
{
    /// <summary>Asks for the master password. Calls accept until it succeeds or the user cancels; a failed attempt clears the box.</summary>
    public static bool PromptPassword(string title, string intro, string label, string primary,
        Func<string, bool> accept, Func<string> errorText, string cancel = "Not now", Func<bool>? giveUp = null)
    {
        (Window window, StackPanel content, StackPanel buttons) = Create(title);
        content.Children.Add(Text(intro));

        PasswordBox password = new();
        content.Children.Add(Labeled(label, password));

        TextBlock error = ErrorText();
        content.Children.Add(error);

        AddButton(buttons, primary, isDefault: true, isCancel: false, onClick: () =>
        {
            // accept runs on the UI thread and blocks it, so a wait cursor is shown; the finally
            // block restores the cursor even if accept throws.
            Mouse.OverrideCursor = Cursors.Wait;
            bool ok;
            try { ok = accept(password.Password); } finally { Mouse.OverrideCursor = null; }
            // On failure, giveUp can end the dialog with DialogResult false, so PromptPassword
            // returns false just as if the user had cancelled.
            if (ok)
                window.DialogResult = true;
            else if (giveUp?.Invoke() == true)
                window.DialogResult = false;
            else
            {
                // errorText is called again after each failed attempt, so its message can change
                // from one attempt to the next.
                error.Text = errorText();
                error.Visibility = Visibility.Visible;
                // The wrong password is cleared and the box refocused, so the next attempt starts
                // empty.
                password.Clear();
                Keyboard.Focus(password);
            }
        }, accent: true);
        AddButton(buttons, cancel, isDefault: false, isCancel: true, onClick: () => window.DialogResult = false);

        // Focus is set on Loaded because before that the box is not yet in a shown window.
        window.Loaded += (_, _) => Keyboard.Focus(password);
        return window.ShowDialog() == true;
    }

    /// <summary>
    /// Sets a new master password, with a strength meter. Never stores anything: the caller decides what keeps the result.
    /// Null when the dialog is cancelled.
    /// </summary>
    public static string? PromptNewPassword(string title, string intro, string primary,
        Func<string, PasswordStrength> evaluate, string cancel = "Not now")
    {
        NewPasswordDialog dialog = CreateNewPasswordDialog(title, intro, primary, evaluate, cancel);
        // Only the first box's text is returned; the second box exists only for the match check in
        // CreateNewPasswordDialog.
        return dialog.Window.ShowDialog() == true ? dialog.First.Password : null;
    }

    /// <summary>The strength meter under a password box: four segments plus the verdict, with an auto-sized status text after them.</summary>
    /// <remarks>The brushes come from resources, so the meter follows the theme the app already runs.</remarks>
    internal static FrameworkElement StrengthMeter(PasswordBox box, Func<string, PasswordStrength> evaluate)
    {
        // Two columns: the segment row stretches, and the verdict text takes its own auto width on
        // the right.
        Grid bar = new() { Margin = new Thickness(0, 8, 0, 0) };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        UniformGrid segmentRow = new() { Rows = 1, Columns = 4, VerticalAlignment = VerticalAlignment.Center };
        List<Border> segments = [];
        for (int index = 0; index < 4; index++)
        {
            // Every segment except the last gets a 4-pixel gap on its right, so the row ends flush
            // with the edge.
            Border segment = new()
            {
                Height = 4, CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, index < 3 ? 4 : 0, 0),
            };
            // SetResourceReference keeps the brush as a resource lookup, so the segment recolours
            // if the theme's resources change.
            segment.SetResourceReference(Border.BackgroundProperty, "ControlStrongFillColorDisabledBrush");
            segments.Add(segment);
            segmentRow.Children.Add(segment);
        }
        bar.Children.Add(segmentRow);

        TextBlock strengthText = new() { Margin = new Thickness(12, 0, 0, 0), MinWidth = 72, FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        strengthText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        Grid.SetColumn(strengthText, 1);
        bar.Children.Add(strengthText);

        box.PasswordChanged += (_, _) =>
        {
            PasswordStrength strength = evaluate(box.Password);
            // Score colour: 0 or 1 is critical, 2 is caution, 3 and up is success.
            string brushKey = strength.Score switch { <= 1 => "SystemFillColorCriticalBrush", 2 => "SystemFillColorCautionBrush", _ => "SystemFillColorSuccessBrush" };
            bool isEmpty = box.Password.Length == 0;
            // Lit segments = max(1, Score). A non-empty password with score 0 still lights one
            // critical segment; score 2 lights two caution segments; score 4 or more lights all
            // four. An empty box turns every segment off.
            for (int index = 0; index < segments.Count; index++)
                segments[index].SetResourceReference(Border.BackgroundProperty,
                    !isEmpty && index < Math.Max(1, strength.Score) ? brushKey : "ControlStrongFillColorDisabledBrush");
            // The verdict label and its colour are dropped for an empty box.
            strengthText.Text = isEmpty ? "" : strength.Label;
            strengthText.SetResourceReference(TextBlock.ForegroundProperty, isEmpty ? "TextFillColorSecondaryBrush" : brushKey);
        };
        return bar;
    }

    internal sealed record NewPasswordDialog(Window Window, PasswordBox First, PasswordBox Second);

    /// <summary>
    /// Builds the "choose a master password" window: intro, a box with its strength meter, the minimum length, a second box, an error line and two buttons.
    /// </summary>
    internal static NewPasswordDialog CreateNewPasswordDialog(string title, string intro, string primary,
        Func<string, PasswordStrength> evaluate, string cancel)
    {
        (Window window, StackPanel content, StackPanel buttons) = Create(title);
        content.Children.Add(Text(intro));

        PasswordBox first = new();
        PasswordBox second = new();
        FrameworkElement labeledFirst = Labeled("Master password", first);     // the meter is part of this field group, not a box of its own
        // Labeled adds a 12-pixel bottom margin; zeroing it puts the meter directly under the box.
        labeledFirst.Margin = new Thickness(0);
        content.Children.Add(labeledFirst);
        content.Children.Add(StrengthMeter(first, evaluate));

        TextBlock minimum = new() { Text = $"At least {PasswordPolicy.MinLength} characters. A few random words work well.", FontSize = 12, Margin = new Thickness(0, 6, 0, 16), TextWrapping = TextWrapping.Wrap };
        minimum.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        content.Children.Add(minimum);
        content.Children.Add(Labeled("Repeat master password", second));

        TextBlock error = ErrorText();
        content.Children.Add(error);

        AddButton(buttons, primary, isDefault: true, isCancel: false, onClick: () =>
        {
            // The evaluator's Problem wins; the two boxes are compared only when the first
            // password has no problem. On failure the boxes keep their text and the window stays
            // open.
            string? problem = evaluate(first.Password).Problem
                              ?? (first.Password != second.Password ? "The two passwords don't match." : null);
            if (problem is null)
                window.DialogResult = true;
            else
            {
                error.Text = problem;
                error.Visibility = Visibility.Visible;
            }
        }, accent: true);
        AddButton(buttons, cancel, isDefault: false, isCancel: true, onClick: () => window.DialogResult = false);

        // The first box gets focus when the window loads; the caller shows the window.
        window.Loaded += (_, _) => Keyboard.Focus(first);
        return new NewPasswordDialog(window, first, second);
    }
}
