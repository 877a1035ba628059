namespace FENREVIA.Framework.Backend.Services.Peppol
{
    /// <summary>
    /// An order (an invoice, a credit note, ...) sent through Billit; BillitValidator checks it.
    /// </summary>
    public class BillitOrder
    {
        public string OrderNumber { get; set; } = "";
        public DateTime OrderDate { get; set; }
        public DateTime ExpiryDate { get; set; }
        public BillitCustomer? Customer { get; set; }
        public List<BillitOrderLine>? Orderlines { get; set; }
        public BillitOrderPDF? OrderPDF { get; set; }
    }

    public class BillitCustomer
    {
        public string Name { get; set; } = "";
        public List<BillitAddress>? Addresses { get; set; }
    }

    public class BillitAddress
    {
        public string AddressType { get; set; } = BillitAddressType.InvoiceAddress;
    }

    public class BillitOrderLine
    {
        public string Description { get; set; } = "";
        public decimal Quantity { get; set; }
        public decimal UnitPriceExcl { get; set; }
        public decimal VATPercentage { get; set; }
    }

    /// <summary>
    /// A PDF attached to an order, its content in base64.
    /// </summary>
    public class BillitOrderPDF
    {
        public string FileName { get; set; } = "";
        public string FileContent { get; set; } = "";
    }

    /// <summary>
    /// What Billit answers for GET /v1/peppol/participantInformation/{VAT or CBE}.
    /// </summary>
    public class BillitPeppolParticipantInfo
    {
        public bool Registered { get; set; }
        public string? Identifier { get; set; }
    }
}
