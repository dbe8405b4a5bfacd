using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Specifies that type of subscription being handled
    /// </summary>
    [Flags]
    [Serializable]
    public enum SubscriptionType : byte
    {
        /// <summary>
        /// All is 255, so it sets every bit, including any flag added later.
        /// </summary>
        All = Byte.MaxValue,
        None = 0,

        // Corresponds to the UserSubscriptionType.Reviews
        Reviews = 1
    }
}
