namespace SenseSettings
{
    /// <summary>
    /// Settings values as the pages' pickers show them.
    /// </summary>
    public static class SettingsState
    {
        /// <summary>
        /// Index of the activity tracking picker item: 0 "basic", 1 "detailed".
        /// </summary>
        public enum ActiveTrackToggle
        {
            DISABLED = 0,
            ENABLED = 1
        }
    }
}
