internal sealed class VariableRecord
{
}
