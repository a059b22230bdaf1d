namespace DirtyTS.Core.Input
{
    /// <summary>What an unhandled Ctrl+key does.</summary>
    public enum AppCommand { NextTab, PreviousTab, FocusFilter, CloseTab }
}
