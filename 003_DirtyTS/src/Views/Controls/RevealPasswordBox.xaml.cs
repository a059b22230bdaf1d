/*
 * Keeps one secret in whichever of two overlapping editors is visible: the masked box while
 * hidden, the plain box while revealed. The eye toggle's handler moves the text across, swaps
 * visibility, relabels the button and restores focus. Edits in either editor raise
 * PasswordChanged.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace DirtyTS.Views.Controls;

/// <summary>
/// Password/PIN box with an inline eye toggle. Crosses the native
/// PasswordBox (proper Windows masking, never exposed as plain text in
/// the tree) with a TextBox layered over it in the same cell, so the
/// switch changes neither position, size, clipping nor padding.
/// </summary>
public partial class RevealPasswordBox : UserControl
{
    public RevealPasswordBox() => InitializeComponent();

    public bool IsRevealed => Eye.IsChecked == true;

    public event EventHandler? PasswordChanged;

    private void Text_Changed(object sender, RoutedEventArgs e)
        => PasswordChanged?.Invoke(this, EventArgs.Empty);

    public string Password
    {
        get => IsRevealed ? Plain.Text : Masked.Password;
        set
        {
            // Unchecking first lets Eye_Changed copy any revealed text back, which the next line
            // overwrites, so a new value always lands in the masked box.
            Eye.IsChecked = false;
            Masked.Password = value ?? "";
            Plain.Text = "";
        }
    }

    public void Clear() => Password = "";

    public bool Focus() => (IsRevealed ? (UIElement)Plain : Masked).Focus();

    private void Eye_Changed(object sender, RoutedEventArgs e)
    {
        bool show = IsRevealed;
        // Read before the swap, so focus follows only if the user was typing or clicked the eye.
        bool hadKeyboardFocus = Masked.IsKeyboardFocusWithin || Plain.IsKeyboardFocusWithin;

        if (show)
        {
            Plain.Text = Masked.Password;
            Plain.Visibility = Visibility.Visible;
            Masked.Visibility = Visibility.Hidden;
        }
        else
        {
            Masked.Password = Plain.Text;
            // Emptying the plain box keeps the secret out of it while masked.
            Plain.Text = "";
            Masked.Visibility = Visibility.Visible;
            Plain.Visibility = Visibility.Hidden;
        }

        Eye.ToolTip = show ? "Hide password" : "Show password";
        AutomationProperties.SetName(Eye, (string)Eye.ToolTip);

        if (hadKeyboardFocus || Eye.IsMouseOver)
        {
            if (show)
            {
                Plain.Focus();
                // Caret goes to the end, e.g. index 4 after "abcd".
                Plain.CaretIndex = Plain.Text.Length;
            }
            else Masked.Focus();
        }
    }
}
