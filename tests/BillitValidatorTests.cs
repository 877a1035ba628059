/*
 * Tests BillitValidator.ValidateInvoice. A complete order passes, and each check is probed by
 * spoiling one field of a new valid order and reading the Field of the BillitValidationException.
 * The field names show what the validator reports: property names for inner fields, and lower-case
 * "customer" and "orderlines" for a missing customer or line list.
 */
using FENREVIA.Framework.Backend.Services.Peppol;
using Xunit;

namespace FENREVIA.Framework.Backend.Tests;

public class BillitValidatorTests
{
    /// <summary>
    /// Built at the edges that are still allowed: unit price 0 and VAT 100. With the refusals
    /// below, this shows that 0 passes and -1 fails for price, and 100 passes while 100.5 fails for
    /// VAT.
    /// </summary>
    private static BillitOrder CompleteOrder() => new()
    {
        OrderNumber = "INV-1",
        OrderDate = new DateTime(2026, 3, 1),
        ExpiryDate = new DateTime(2026, 3, 31),
        Customer = new BillitCustomer { Name = "Customer", Addresses = [new BillitAddress()] },
        Orderlines = [new BillitOrderLine { Description = "Work", Quantity = 1, UnitPriceExcl = 0, VATPercentage = 100 }],
        OrderPDF = new BillitOrderPDF { FileName = "invoice.pdf", FileContent = Convert.ToBase64String("%PDF"u8.ToArray()) }
    };

    /// <summary>
    /// Builds a new order on each call, so one spoil never leaks into the next case.
    /// </summary>
    private static string RefusedField(Action<BillitOrder> spoil)
    {
        var order = CompleteOrder();
        spoil(order);
        return Assert.Throws<BillitValidationException>(() => BillitValidator.ValidateInvoice(order)).Field;
    }

    [Fact]
    public void A_complete_order_passes_and_an_order_without_pdf_too()
    {
        BillitValidator.ValidateInvoice(CompleteOrder());
        var withoutPdf = CompleteOrder();
        withoutPdf.OrderPDF = null;
        BillitValidator.ValidateInvoice(withoutPdf);
        // A null order raises ArgumentNullException, not a validation exception.
        Assert.Throws<ArgumentNullException>(() => BillitValidator.ValidateInvoice(null!));
    }

    [Fact]
    public void The_header_needs_a_number_and_an_expiry_after_the_order_date()
    {
        Assert.Equal("OrderNumber", RefusedField(o => o.OrderNumber = " "));
        Assert.Equal("OrderDate", RefusedField(o => o.OrderDate = default));
        Assert.Equal("ExpiryDate", RefusedField(o => o.ExpiryDate = default));
        // An expiry equal to the order date is refused, so it must be strictly later.
        Assert.Equal("ExpiryDate", RefusedField(o => o.ExpiryDate = o.OrderDate));
    }

    [Fact]
    public void The_customer_needs_a_name_and_an_address()
    {
        Assert.Equal("customer", RefusedField(o => o.Customer = null));
        Assert.Equal("Name", RefusedField(o => o.Customer!.Name = ""));
        Assert.Equal("Addresses", RefusedField(o => o.Customer!.Addresses = []));
    }

    [Fact]
    public void Each_line_needs_a_description_a_quantity_a_price_and_a_vat_rate_in_range()
    {
        Assert.Equal("orderlines", RefusedField(o => o.Orderlines = null));
        Assert.Equal("Description", RefusedField(o => o.Orderlines![0].Description = ""));
        Assert.Equal("Quantity", RefusedField(o => o.Orderlines![0].Quantity = 0));
        Assert.Equal("UnitPriceExcl", RefusedField(o => o.Orderlines![0].UnitPriceExcl = -1));
        Assert.Equal("VATPercentage", RefusedField(o => o.Orderlines![0].VATPercentage = 100.5m));
    }

    [Fact]
    public void A_pdf_needs_a_name_and_base64_content()
    {
        Assert.Equal("FileName", RefusedField(o => o.OrderPDF!.FileName = ""));
        Assert.Equal("FileContent", RefusedField(o => o.OrderPDF!.FileContent = ""));
        // Non-empty content is refused too unless it decodes as base64.
        Assert.Equal("FileContent", RefusedField(o => o.OrderPDF!.FileContent = "not base64!"));
    }
}
