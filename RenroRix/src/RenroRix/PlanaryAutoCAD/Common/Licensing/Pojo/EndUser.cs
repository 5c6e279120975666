namespace RenroRix.PlanaryAutoCAD.Common.Licensing.Pojo
{
    /// <summary>
    /// What the user chose in the activation dialog.
    /// </summary>
    public enum DialogActionTaken
    {
        Activate,
        Continue,
        Cancel,
    }

    /// <summary>
    /// The licensed user, as the licensing service describes them.
    /// </summary>
    public class EndUserInformation
    {
        public string SubscriptionId { get; set; }

        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Body of a login, keep-alive or logout request to the licensing service.
    /// </summary>
    public class EndUserLoginRequest
    {
        public string ProductName { get; set; }

        public string LicenseKey { get; set; }

        public string AccountSID { get; set; }

        public string WindowsUserName { get; set; }

        public string ExtraData { get; set; }

        public EndUserAction Action { get; set; }
    }

    /// <summary>
    /// The licensing service's answer; ValidThroughEpoch is in Unix seconds.
    /// </summary>
    public class EndUserLoginResponse
    {
        public LicenseValidationResult ValidationResult { get; set; }

        public bool AllowContinue { get; set; }

        public long ValidThroughEpoch { get; set; }

        public EndUserInformation EndUserInformation { get; set; }
    }
}
