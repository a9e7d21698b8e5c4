internal sealed class IncludeTracker
{
}
