internal sealed class ReturnTypeInfo
{
}
