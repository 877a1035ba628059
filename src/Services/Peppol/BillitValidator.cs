/*
 * Checks a BillitOrder and throws on the first rule that fails. ValidateInvoice runs the header,
 * customer, order line and PDF checks in that fixed order, so an order with several problems
 * reports only the earliest one. Each check throws BillitValidationException naming the offending
 * field, while a null order throws ArgumentNullException and ValidateOrderId throws
 * ArgumentException instead. ValidateOrderId stands apart and is not called by ValidateInvoice.
 */
using System;
using System.Linq;

namespace FENREVIA.Framework.Backend.Services.Peppol
{
    /// <summary>
    /// Validates BillitOrder DTOs.
    /// </summary>
    public static class BillitValidator
    {
        /// <summary>
        /// Validates a BillitOrder object.
        /// </summary>
        /// <param name="invoice">The BillitOrder to validate.</param>
        /// <exception cref="BillitValidationException">Thrown when validation fails.</exception>
        public static void ValidateInvoice(BillitOrder invoice)
        {
            if (invoice == null)
                throw new ArgumentNullException(nameof(invoice));

            // Validate order header
            ValidateOrderHeader(invoice);

            // Validate customer
            ValidateCustomer(invoice.Customer);

            // Validate order lines
            ValidateOrderLines(invoice.Orderlines);

            // Validate PDF attachment if present
            ValidateOrderPDF(invoice.OrderPDF);
        }

        /// <summary>
        /// Both dates must be set and the expiry must be strictly later; an expiry equal to the
        /// order date fails.
        /// </summary>
        private static void ValidateOrderHeader(BillitOrder invoice)
        {
            if (string.IsNullOrWhiteSpace(invoice.OrderNumber))
                throw new BillitValidationException("OrderNumber", "OrderNumber is required");

            if (invoice.OrderDate == default)
                throw new BillitValidationException("OrderDate", "OrderDate must be set");

            if (invoice.ExpiryDate == default)
                throw new BillitValidationException("ExpiryDate", "ExpiryDate must be set");

            if (invoice.ExpiryDate <= invoice.OrderDate)
                throw new BillitValidationException("ExpiryDate", "ExpiryDate must be after OrderDate");
        }

        /// <summary>
        /// The customer needs a non-blank name and at least one address; the addresses themselves
        /// are not inspected.
        /// </summary>
        private static void ValidateCustomer(BillitCustomer? customer)
        {
            if (customer == null)
                throw new BillitValidationException("customer", "Customer is required");

            if (string.IsNullOrWhiteSpace(customer.Name))
                throw new BillitValidationException("Name", "Customer.Name is required");

            if (customer.Addresses == null || !customer.Addresses.Any())
                throw new BillitValidationException("Addresses", "At least one customer address is required");
        }

        /// <summary>
        /// Lines are checked one by one, and the first bad line stops validation. Quantity must be
        /// above zero, a unit price of 0 passes, and VAT 0 and 100 are both allowed while 101
        /// fails.
        /// </summary>
        private static void ValidateOrderLines(System.Collections.Generic.List<BillitOrderLine>? orderlines)
        {
            if (orderlines == null || !orderlines.Any())
                throw new BillitValidationException("orderlines", "At least one order line is required");

            foreach (var line in orderlines)
            {
                if (string.IsNullOrWhiteSpace(line.Description))
                    throw new BillitValidationException("Description", "OrderLine.Description is required");

                if (line.Quantity <= 0)
                    throw new BillitValidationException("Quantity", "OrderLine.Quantity must be greater than 0");

                if (line.UnitPriceExcl < 0)
                    throw new BillitValidationException("UnitPriceExcl", "OrderLine.UnitPriceExcl cannot be negative");

                if (line.VATPercentage < 0 || line.VATPercentage > 100)
                    throw new BillitValidationException("VATPercentage", "OrderLine.VATPercentage must be between 0 and 100");
            }
        }

        /// <summary>
        /// The PDF is optional, but once present it needs a file name and content that decodes as
        /// base64; any decode error becomes a BillitValidationException.
        /// </summary>
        private static void ValidateOrderPDF(BillitOrderPDF? orderPDF)
        {
            if (orderPDF == null) return; // Optional

            if (string.IsNullOrWhiteSpace(orderPDF.FileName))
                throw new BillitValidationException("FileName", "OrderPDF.FileName is required when PDF is provided");

            if (string.IsNullOrWhiteSpace(orderPDF.FileContent))
                throw new BillitValidationException("FileContent", "OrderPDF.FileContent is required when PDF is provided");

            // Try to validate base64
            try
            {
                // The decoded bytes are discarded; decoding is done only to test the format.
                Convert.FromBase64String(orderPDF.FileContent);
            }
            catch
            {
                throw new BillitValidationException("FileContent", "OrderPDF.FileContent must be valid base64");
            }
        }

        /// <summary>
        /// Rejects null, empty or whitespace-only ids, so an id of " " throws.
        /// </summary>
        public static void ValidateOrderId(string orderId)
        {
            if (string.IsNullOrWhiteSpace(orderId))
                throw new ArgumentException("OrderId cannot be null or empty", nameof(orderId));
        }
    }
}
