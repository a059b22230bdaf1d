namespace DirtyTS.Core.Input
{
    /// <summary>What an unhandled Ctrl+key does, or where focus goes when it runs off a tab's
    /// content (FocusPrevious, FocusNext).</summary>
    public enum AppCommand { NextTab, PreviousTab, FocusFilter, CloseTab, NoCommand, FocusPrevious, FocusNext }
}
