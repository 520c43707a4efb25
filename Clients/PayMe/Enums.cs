namespace Clients.PayMe.Enums
{
    /// <summary>receipt_type of a receipt's fiscal detail.</summary>
    public enum ReceiptType
    {
        Sell = 0
    }

    /// <summary>state of a receipt.</summary>
    public enum ReceiptState
    {
        /// <summary>Created, not paid.</summary>
        Ok = 0,
        /// <summary>Paid.</summary>
        Success = 4,
        /// <summary>Cancelled.</summary>
        CancelledByUser = 50
    }
}
