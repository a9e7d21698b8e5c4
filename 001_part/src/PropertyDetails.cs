internal sealed class PropertyDetails
{
}
