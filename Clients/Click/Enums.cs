namespace Clients.Click.Enums
{
    /// <summary>payment_status of the Click Merchant API; negative values are errors or cancellations.</summary>
    public enum PaymentStatus
    {
        Success = 2
    }
}
