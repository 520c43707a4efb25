namespace Clients.PayMe.Interfaces
{
    using Models;
    using RestSharp;

    public interface IPayMeConfig
    {
        /// <summary>JSON-RPC endpoint of the receipts API, e.g. https://checkout.paycom.uz/api</summary>
        string Server { get; }
        string CashRegisterId { get; }
        string CashRegisterPassword { get; }

        /// <summary>The guest's pay link: the server's origin, then /{receipt id}.</summary>
        string GetPayLink(string receiptId);
    }

    /// <summary>
    /// Each call answers a response whose Data is the JSON-RPC answer: Data.Result on success,
    /// Data.Error on an error answer (Code -32504 for bad X-Auth), Data null when no answer came.
    /// </summary>
    public interface IReceiptClient
    {
        /// <summary>A receipt of sum (in sums; sent in tiyin) for the order.</summary>
        IRestResponse<PayMeResponse<ReceiptResult>> CreateReceipt(string orderId, decimal sum, ReceiptDetail detail);
        IRestResponse<PayMeResponse<SendResult>> SendSmsInvoice(string receiptId, string phone);
        IRestResponse<PayMeResponse<CheckResult>> CheckReceipt(string receiptId);
        IRestResponse<PayMeResponse<ReceiptResult>> CancelReceipt(string receiptId);
    }
}
