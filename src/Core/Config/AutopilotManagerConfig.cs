/*
 * Holds the settings bound from the AppSettings configuration section: device filters, the
 * optional function endpoints, approval behaviour, access groups, the Graph login details and the
 * Log Analytics options. The services read it through IOptions on each call.
 */
namespace AutopilotManager.Core.Config
{
    public class AutopilotManagerConfig
    {
        public bool UseManufacturersFilter { get; set; }
        public string Manufacturers { get; set; }
        public bool UseModelsFilter { get; set; }
        public string Models { get; set; }

        public bool UseValidationFunction { get; set; }
        public string ValidationFunctionUrl { get; set; }
        public bool UseGroupTagFunction { get; set; }
        public string GroupTagFunctionUrl { get; set; }
        public bool UseAutoApprovalFunction { get; set; }
        public string AutoApprovalFunctionUrl { get; set; }

        public bool ApprovalMode { get; set; }
        public bool AllowDeletionInApprovalMode { get; set; }
        public bool UseApprovalModeGroupTags { get; set; }
        public string ApprovalModeGroupTags { get; set; }
        public string GroupTag { get; set; }
        public bool UseApprovalUserAsAssignedUser { get; set; }
        /// <summary>
        /// Defaults to 60 when configuration leaves it unset.
        /// </summary>
        public int Timeout { get; set; } = 60;

        public string AuthorizationSecurityGroup { get; set; }
        public string ViewerSecurityGroup { get; set; }
        public string ApproverSecurityGroup { get; set; }

        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        /// <summary>
        /// LoginUrl gets TenantId appended directly and GraphUrl gets relative paths such as
        /// deviceManagement/... appended directly, so both must end with a slash.
        /// </summary>
        public string LoginUrl { get; set; }
        public string GraphUrl { get; set; }
        /// <summary>
        /// Delay in seconds between polls of an import's status. The tests lower it to 1.
        /// </summary>
        public int ImportStatusPollSeconds { get; set; } = 5;

        public bool UseLogAnalytics { get; set; }
        public bool LogAnalyticsReportHardwareHash { get; set; }
        public string LogAnalyticsUrl { get; set; }
        public string LogAnalyticsWorkspaceId { get; set; }
        /// <summary>
        /// Base64 text, decoded with Convert.FromBase64String before signing, so any other text
        /// throws a FormatException when a record is written.
        /// </summary>
        public string LogAnalyticsSharedKey { get; set; }
    }
}
