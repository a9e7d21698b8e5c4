internal sealed class ReturnTypeDetails
{
}
