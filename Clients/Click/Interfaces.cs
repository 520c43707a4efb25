namespace Clients.Click.Interfaces
{
    using Models;

    public interface IClickConfig
    {
        /// <summary>Merchant API origin, e.g. https://api.click.uz</summary>
        string Server { get; }
        int ServiceId { get; }
        int MerchantId { get; }
        string SecretKey { get; }
        int MerchantUserId { get; }
    }

    public interface IMerchantClient
    {
        /// <summary>Sends an invoice for the amount (in sums) to the phone; false on any failure.</summary>
        bool CreateInvoice(string phone, decimal amount, string merchantTransId);

        /// <summary>The payment made for merchantTransId and its status; null when it cannot be had.</summary>
        PaymentStatusResponse GetPaymentStatus(string merchantTransId);

        bool PaymentReversal(string paymentId);

        bool PaymentFiscalization(FiscalRequest request);

        string GetPayLink(decimal amount, string transactionParam);
    }
}
