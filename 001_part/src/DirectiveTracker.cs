internal sealed class DirectiveTracker
{
}
