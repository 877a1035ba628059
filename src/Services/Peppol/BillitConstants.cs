/*
 * String constants grouped into static classes, one class per value set. In every class except
 * BillitVentilationCode, each value equals its constant's name exactly, including case. Because
 * they are const, the values are copied into calling assemblies at compile time, so changing one
 * requires rebuilding those assemblies.
 */
namespace FENREVIA.Framework.Backend.Services.Peppol;

public static class BillitAddressType
{
    public const string DeliveryAddress = "DeliveryAddress";
    public const string InvoiceAddress = "InvoiceAddress";
}
public static class BillitOrderApprovalStatus
{
    public const string Pending = "Pending";
    public const string Approved = "Approved";
    public const string Rejected = "Rejected";
    public const string ToApproveByMe = "ToApproveByMe";
}
public static class BillitOrderDirection
{
    public const string Income = "Income";
    public const string Cost = "Cost";
}
/// <summary>
/// Seventeen distinct values, each spelled exactly as its name.
/// </summary>
public static class BillitOrderStatus
{
    public const string Draft = "Draft";
    public const string ToSend = "ToSend";
    public const string ToPay = "ToPay";
    public const string ToInvoice = "ToInvoice";
    public const string ToDeliver = "ToDeliver";
    public const string ToDomiciliate = "ToDomiciliate";
    public const string Sent = "Sent";
    public const string Invoiced = "Invoiced";
    public const string DeliveryNoteCreated = "DeliveryNoteCreated";
    public const string OrderFormCreated = "OrderFormCreated";
    public const string Credited = "Credited";
    public const string Refused = "Refused";
    public const string Canceled = "Canceled";
    public const string Paid = "Paid";
    public const string ApprovalNeeded = "ApprovalNeeded";
    public const string Delivered = "Delivered";
    public const string PaymentFileGenerated = "PaymentFileGenerated";
}
public static class BillitOrderType
{
    public const string Invoice = "Invoice";
    public const string CreditNote = "CreditNote";
    public const string Offer = "Offer";
    public const string DeliveryNote = "DeliveryNote";
    public const string OrderForm = "OrderForm";
}
public static class BillitPartyType
{
    public const string Customer = "Customer";
    public const string Supplier = "Supplier";
}
/// <summary>
/// Ten transport names. Each value keeps its name's exact mixed or upper case, as in "KSeF".
/// </summary>
public static class BillitTransportType
{
    public const string SMTP = "SMTP";
    public const string Letter = "Letter";
    public const string Peppol = "Peppol";
    public const string SDI = "SDI";
    public const string KSeF = "KSeF";
    public const string OSA = "OSA";
    public const string ANAF = "ANAF";
    public const string SAT = "SAT";
    public const string Chorus = "Chorus";
    public const string MyInvois = "MyInvois";
}
/// <summary>
/// Values are numeric strings, not the names, and they don't follow name order: BE_0 is "1" while
/// VATReversedCharge is "21". Compare against the constant, never its name.
/// </summary>
public static class BillitVentilationCode
{
    public const string BE_0 = "1";
    public const string BE_6 = "2";
    public const string BE_12 = "3";
    public const string BE_21 = "4";
    public const string VATReversedCharge = "21";
    public const string MiscExcludingVAT = "22";
    public const string Margin = "24";
    public const string ICGoods = "51";
    public const string ICServices = "55";
    public const string ImportExport = "70";
    public const string InternationalTransportPeople = "101";
    public const string ImportViaEU = "102";
    public const string OSS = "104";
}
/// <summary>
/// Unlike the other classes, this one has no prefix. Its values still equal their names.
/// </summary>
public static class PaymentType
{
    public const string Other = "Other";
    public const string Visa = "Visa";
    public const string Bancontact = "Bancontact";
    public const string Cash = "Cash";
    public const string Wired = "Wired";
    public const string Online = "Online";
    public const string Domiciliation = "Domiciliation";
    public const string PrivateAccount = "PrivateAccount";
}
