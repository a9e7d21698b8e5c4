internal sealed class Block
{
}
