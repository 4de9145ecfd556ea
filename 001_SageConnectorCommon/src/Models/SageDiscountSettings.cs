namespace SageConnector.Common.Models
{
    /// <summary>
    /// The company's discount settings, sent as a one-row discount_settings set.
    /// Nothing reads a field of it yet, so it has none.
    /// </summary>
    public class SageDiscountSettings
    {
    }
}
