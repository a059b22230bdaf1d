namespace DirtyTS.Core.Input;

/// <summary>The modifier keys held during a global shortcut key event, read by the hook at the event.</summary>
/// <param name="LCtrl">True when left Control is held for the event.</param>
/// <param name="RCtrl">True when right Control is held for the event.</param>
/// <param name="LAlt">True when left Alt is held for the event.</param>
/// <param name="RAlt">True when right Alt is held for the event.</param>
/// <param name="Shift">True when Shift is held for the event.</param>
/// <param name="Win">True when the Win key is held for the event.</param>
public readonly record struct ModifierState(bool LCtrl, bool RCtrl, bool LAlt, bool RAlt, bool Shift, bool Win);
