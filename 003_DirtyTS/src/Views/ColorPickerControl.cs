/*
 * Offers one choice among preset swatches, Inherit and Custom, all in the radio group "color", so
 * checking one option unchecks the others. Every check and every hex edit raises Changed. SetColor
 * and SetNone load a value while _setting is raised, and that flag only stops the hex field from
 * taking focus, so Changed still fires during a load. TryGetColor reads the choice back as a
 * preset's hex, a normalized custom value, or null for Inherit or for nothing selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DirtyTS.Core.Model;
using DirtyTS.ViewModels;

namespace DirtyTS.Views;

/// <summary>
/// Color selection for a connection or folder: a row of preset swatches, an "Inherit"
/// choice and a custom hex field, plus an explicit "none" state with nothing selected.
/// </summary>
public sealed class ColorPickerControl : StackPanel
{
    /// <summary>
    /// Each preset string is also its swatch's Tag and tooltip. SetColor matches stored values
    /// against these strings case-insensitively.
    /// </summary>
    public static readonly string[] Presets =
    [
        "#FF7B72", "#FFA657", "#E3B341", "#7EE787",
        "#79C0FF", "#D2A8FF", "#FF9BCE", "#8B949E"
    ];

    // Swatches get a template that turns a RadioButton into a plain color square with
    // rounded corners, whose border lights up when checked. The fill binds to each button's
    // Background, so the template is shared by every swatch.
    private static ControlTemplate BuildSwatchTemplate()
    {
        var box = new FrameworkElementFactory(typeof(Border), "Box");
        box.SetValue(WidthProperty, 22d);
        box.SetValue(HeightProperty, 22d);
        box.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        box.SetValue(Border.BorderThicknessProperty, new Thickness(2));
        box.SetValue(Border.BorderBrushProperty, Brushes.Transparent);
        box.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        // Binding to the templated parent's Background is what lets one shared template show each
        // swatch's own color.
        box.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
        {
            RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
        });

        var template = new ControlTemplate(typeof(RadioButton)) { VisualTree = box };
        var selected = new Trigger { Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, Value = true };
        // The trigger targets the border named "Box". While a swatch is unchecked its border stays
        // transparent, so the 2-pixel edge keeps its space without being visible.
        selected.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(0xCF, 0xD2, 0xD6)), "Box"));
        template.Triggers.Add(selected);
        return template;
    }

    private static readonly ControlTemplate SwatchTemplate = BuildSwatchTemplate();

    public event Action? Changed;

    private readonly List<RadioButton> _swatches;
    private readonly RadioButton _inherit;
    private readonly RadioButton _custom;
    private readonly TextBox _hex;
    /// <summary>
    /// Raised while SetColor or SetNone runs, so that checking Custom from code does not move focus
    /// into the hex field.
    /// </summary>
    private bool _setting;

    public ColorPickerControl()
    {
        _swatches = [];
        var swatches = new WrapPanel();
        foreach (var preset in Presets)
        {
            var swatch = new RadioButton
            {
                GroupName = "color",
                Tag = preset,
                ToolTip = preset,
                Margin = new Thickness(0, 0, 6, 0),
                Background = TreeNodeViewModel.BrushFromHex(preset),
                Template = SwatchTemplate
            };
            swatch.Checked += (_, _) => Changed?.Invoke();
            _swatches.Add(swatch);
            swatches.Children.Add(swatch);
        }

        _inherit = new RadioButton { Content = "Inherit", GroupName = "color", Margin = new Thickness(0, 6, 12, 0) };
        _custom = new RadioButton { Content = "Custom", GroupName = "color", Margin = new Thickness(0, 6, 6, 0) };
        // Enabled only while Custom is checked.
        _hex = new TextBox { Width = 90, Margin = new Thickness(0, 4, 0, 0), IsEnabled = false };

        var choices = new StackPanel { Orientation = Orientation.Horizontal };
        choices.Children.Add(_inherit);
        choices.Children.Add(_custom);
        choices.Children.Add(_hex);

        Children.Add(swatches);
        Children.Add(choices);

        // Choosing Custom by hand focuses the field for typing, while loading a custom color from
        // code leaves focus where it is.
        _custom.Checked += (_, _) => { _hex.IsEnabled = true; if (!_setting) _hex.Focus(); };
        _custom.Unchecked += (_, _) => _hex.IsEnabled = false;
        _custom.Checked += (_, _) => Changed?.Invoke();
        _inherit.Checked += (_, _) => Changed?.Invoke();
        // Fires on every keystroke, even for invalid text; validation waits until TryGetColor.
        _hex.TextChanged += (_, _) => Changed?.Invoke();

        // Inherit is the default.
        _inherit.IsChecked = true;
    }

    /// <summary>Nothing selected, for a folder that is outside any group.</summary>
    public void SetNone()
    {
        _setting = true;
        try
        {
            foreach (var swatch in _swatches)
                swatch.IsChecked = false;
            _inherit.IsChecked = false;
            _custom.IsChecked = false;
            // Clearing the text also raises TextChanged and therefore Changed.
            _hex.Text = "";
        }
        finally { _setting = false; }
    }

    public void SetColor(string? color)
    {
        _setting = true;
        try
        {
            // Cleared first so that a preset or Inherit choice does not carry a stale custom
            // value. For a custom color the text is filled in again below, after Custom is
            // checked.
            _hex.Text = "";
            if (color is null)
            {
                _inherit.IsChecked = true;
                return;
            }
            // For example, "#79c0ff" checks the "#79C0FF" swatch, while "#123456" matches no
            // preset and goes to Custom with the text exactly as given.
            var preset = _swatches.FirstOrDefault(s =>
                string.Equals((string?)s.Tag, color, StringComparison.OrdinalIgnoreCase));
            if (preset is not null)
                preset.IsChecked = true;
            else
            {
                _custom.IsChecked = true;
                _hex.Text = color;
            }
        }
        finally { _setting = false; }
    }

    public bool TryGetColor(out string? color, out string? error)
    {
        color = null;
        error = null;
        // The shared group lets at most one option be checked, so at most one of these branches
        // can apply.
        if (_swatches.FirstOrDefault(s => s.IsChecked == true) is { } preset)
        {
            color = (string?)preset.Tag;
            return true;
        }
        if (_custom.IsChecked == true)
        {
            // The text is trimmed before parsing, and the value returned is the normalized form
            // from ColorValue.TryParse, not the raw text.
            if (ColorValue.TryParse(_hex.Text.Trim(), out var normalized))
            {
                color = normalized;
                return true;
            }
            error = "Custom color must look like #RGB or #RRGGBB.";
            return false;
        }
        // Inherit, or nothing selected: no color of its own.
        return true;
    }
}
