namespace ValriLor
{
    // One card's definition.
    public sealed class FixSpec
    {
        public string Id;
        public string Title;
        public string Explanation;
        /// <summary>
        /// Null for cards that need no confirmation, such as the frozen-app card.
        /// </summary>
        public string Confirm;       // shown before running
        /// <summary>
        /// True shows the app picker instead of a plain run.
        /// </summary>
        public bool IsFrozen;         // app picker
    }
}
