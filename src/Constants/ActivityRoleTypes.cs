namespace Talrenia.Workflow.Constants
{
    /// <summary>
    /// Role types for workflow activities
    /// </summary>
    public static class ActivityRoleTypes
    {
        /// <summary>
        /// Responsible role - the contact who resolves the activity
        /// </summary>
        public const string RESPONSIBLE = "Responsible";

        /// <summary>
        /// Supervising role - the contact who supervises/oversees the activity
        /// </summary>
        public const string SUPERVISING = "Supervising";
    }
}
