namespace FENREVIA.Framework.Backend.Services.Peppol
{
    /// <summary>
    /// A BillitOrder part that is missing or wrong; Field names it.
    /// </summary>
    public class BillitValidationException : Exception
    {
        public string Field { get; }

        public BillitValidationException(string field, string message) : base(message)
        {
            Field = field;
        }
    }
}
