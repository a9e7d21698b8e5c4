// A piece of code text that a pass finds and later rewrites in place.
internal abstract class CodeElement
{
}
