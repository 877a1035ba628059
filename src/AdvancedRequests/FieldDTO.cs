/*
 * One node of a request expression tree, serialized to and from JSON under camelCase names. A node
 * can be a field reference (FieldName plus an alias), a constant (ConstantValue), or an operator
 * applied to an ordered Operands array of further nodes, so expressions nest to any depth. The
 * static factories build operator nodes, and the implicit conversions turn plain C# values into
 * constants. WithAlias and WithGroupBy change a node in place and return it, so calls can be
 * chained. Nothing here checks that a node's members agree with each other.
 */
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.AdvancedRequests;

public class FieldDTO
{
    [JsonPropertyName("fieldName")]
    public string FieldName { get; set; }
    [JsonPropertyName("fieldAlias")]
    public string FieldAlias { get; set; }
    [JsonPropertyName("operator")]
    public string Operator { get; set; }
    [JsonPropertyName("operands")]
    public FieldDTO[] Operands { get; set; }
    [JsonPropertyName("constantValue")]
    public object ConstantValue { get; set; }
    /// <summary>
    /// Nullable so JSON can send null. Every constructor leaves it false except the copy
    /// constructor, which takes the source's value.
    /// </summary>
    [JsonPropertyName("groupBy")]
    public bool? GroupBy { get; set; } = false;

    public FieldDTO() { }
    /// <summary>
    /// Deep-copies the operand tree recursively, so the copy's Operands can change without touching
    /// the source. A null Operands stays null.
    /// </summary>
    public FieldDTO(FieldDTO source)
    {
        FieldName = source.FieldName;
        FieldAlias = source.FieldAlias;
        Operator = source.Operator;
        Operands = source.Operands?
            .Select(o => new FieldDTO(o))
            .ToArray();
        // Assigned by reference, so a mutable constant object is shared between the source and the
        // copy.
        ConstantValue = source.ConstantValue;
        GroupBy = source.GroupBy;
    }
    /// <summary>
    /// Builds a field reference whose alias starts equal to the field name. Operator, Operands and
    /// ConstantValue stay null.
    /// </summary>
    public FieldDTO(string fieldName)
    {
        FieldName = fieldName;
        FieldAlias = fieldName;
    }
    /// <summary>
    /// Does not copy: every holder of this node sees the new alias.
    /// </summary>
    public FieldDTO WithAlias(string alias)
    {
        FieldAlias = alias;
        return this;
    }
    public FieldDTO WithGroupBy(bool groupBy = true)
    {
        GroupBy = groupBy;
        return this;
    }

    /// <summary>
    /// A string becomes a constant, not a field reference. FieldDTO.Equals(new FieldDTO("status"),
    /// "Paid") compares the status field with the constant "Paid", while passing "status" bare
    /// would compare two constants.
    /// </summary>
    public static implicit operator FieldDTO(string value) => new() { ConstantValue = value };
    public static implicit operator FieldDTO(int value) => new() { ConstantValue = value };
    public static implicit operator FieldDTO(long value) => new() { ConstantValue = value };
    public static implicit operator FieldDTO(float value) => new() { ConstantValue = value };
    public static implicit operator FieldDTO(double value) => new() { ConstantValue = value };
    public static implicit operator FieldDTO(decimal value) => new() { ConstantValue = value };
    public static implicit operator FieldDTO(bool value) => new() { ConstantValue = value };
    public static implicit operator FieldDTO(DateTime value) => new() { ConstantValue = value };

    /// <summary>
    /// Covers values with no implicit conversion above, such as null, and stores them as given.
    /// </summary>
    public static FieldDTO Constant(object value) => new FieldDTO { ConstantValue = value };
    /// <summary>
    /// The params factories keep operands in call order and accept any count. With no arguments,
    /// Operands is an empty array, not null.
    /// </summary>
    public static FieldDTO Add(params FieldDTO[] fields) => new() { Operator = "ADD", Operands = fields };
    public static FieldDTO And(params FieldDTO[] fields) => new() { Operator = "AND", Operands = fields };
    public static FieldDTO Concat(params FieldDTO[] fields) => new() { Operator = "CONCAT", Operands = fields };
    public static FieldDTO Count(params FieldDTO[] fields) => new() { Operator = "COUNT", Operands = fields };
    /// <summary>
    /// The fixed-arity factories always produce exactly as many operands as they have parameters,
    /// in parameter order. Date_format puts the value first and the format second.
    /// </summary>
    public static FieldDTO Date(FieldDTO field) => new() { Operator = "DATE", Operands = [field] };
    public static FieldDTO Date_format(FieldDTO field, FieldDTO format) => new() { Operator = "DATE_FORMAT", Operands = [field, format] };
    public static FieldDTO Divide(params FieldDTO[] fields) => new() { Operator = "DIVIDE", Operands = fields };
    public static FieldDTO GroupConcat(FieldDTO field, FieldDTO separator) => new() { Operator = "GROUP_CONCAT", Operands = [field, separator] };
    public static FieldDTO If(FieldDTO conditionField, FieldDTO trueField, FieldDTO falseField) => new() { Operator = "IF", Operands = [conditionField, trueField, falseField] };
    public static FieldDTO IfNull(FieldDTO field, FieldDTO value) => new() { Operator = "IFNULL", Operands = [field, value] };
    public static FieldDTO In(params FieldDTO[] fields) => new() { Operator = "IN", Operands = fields };
    public static FieldDTO IsNull(FieldDTO field) => new() { Operator = "ISNULL", Operands = [field] };
    public static FieldDTO IsNotNull(FieldDTO field) => new() { Operator = "ISNOTNULL", Operands = [field] };
    public static FieldDTO JsonObject(params FieldDTO[] fields) => new() { Operator = "JSON_OBJECT", Operands = fields };
    public static FieldDTO Length(FieldDTO field) => new() { Operator = "LENGTH", Operands = [field] };
    public static FieldDTO Like(FieldDTO field, FieldDTO value) => new() { Operator = "LIKE", Operands = [field, value] };
    public static FieldDTO Modulo(params FieldDTO[] fields) => new() { Operator = "MODULO", Operands = fields };
    public static FieldDTO Multiply(params FieldDTO[] fields) => new() { Operator = "MULTIPLY", Operands = fields };
    public static FieldDTO Not(FieldDTO field) => new() { Operator = "NOT", Operands = [field] };
    public static FieldDTO NotLike(FieldDTO field, FieldDTO value) => new() { Operator = "NOT LIKE", Operands = [field, value] };
    public static FieldDTO Or(params FieldDTO[] fields) => new() { Operator = "OR", Operands = fields };
    public static FieldDTO Subtract(params FieldDTO[] fields) => new() { Operator = "SUBTRACT", Operands = fields };
    public static FieldDTO Sum(params FieldDTO[] fields) => new() { Operator = "SUM", Operands = fields };
    public static FieldDTO Trim(FieldDTO field) => new() { Operator = "TRIM", Operands = [field] };

    /// <summary>
    /// Comparison nodes carry symbol operators rather than words, with the field first and the
    /// compared value second.
    /// </summary>
    public static FieldDTO Equals(FieldDTO field, FieldDTO value) => new() { Operator = "=", Operands = [field, value] };
    public static FieldDTO NotEquals(FieldDTO field, FieldDTO value) => new() { Operator = "!=", Operands = [field, value] };
    public static FieldDTO GreaterThan(FieldDTO field, FieldDTO value) => new() { Operator = ">", Operands = [field, value] };
    public static FieldDTO GreaterThanOrEqual(FieldDTO field, FieldDTO value) => new() { Operator = ">=", Operands = [field, value] };
    public static FieldDTO LessThan(FieldDTO field, FieldDTO value) => new() { Operator = "<", Operands = [field, value] };
    public static FieldDTO LessThanOrEqual(FieldDTO field, FieldDTO value) => new() { Operator = "<=", Operands = [field, value] };
}
