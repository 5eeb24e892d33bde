/// <summary>
/// Names the primitive kind of a value: int, float, string or bool.
/// </summary>
public enum ValueType
{
    intType,
    floatType,
    stringType,
    boolType
}
