/*
 * Five value kinds with no explicit numbers, so String is 0 and Boolean is 4.
 */
namespace FENREVIA.Framework.Backend.AdvancedRequests;
public enum AdvancedRequestFieldType
{
    String,
    Int,
    Decimal,
    DateTime,
    Boolean
}
