/*
 * Request and response bodies for checking whether the user holds a valid subscription to one
 * feature.
 */
namespace IxlaZo.Shared
{
    public class CheckSubscriptionRequest
    {
        public FeatureName FeatureName { get; set; }
    }

    public class CheckSubscriptionResponse
    {
        public bool HasValidSubscription { get; set; }
        public string Message { get; set; }
        public string EntitlementToken { get; set; }
    }
}
