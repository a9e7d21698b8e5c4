/*
 * Empty sample class that project conversion skips but folder conversion includes.
 */
namespace Shop
{
    public class Draft
    {
    }
}
