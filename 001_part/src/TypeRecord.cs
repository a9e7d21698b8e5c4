internal sealed class TypeRecord
{
}
