/*
 * Empty sample in the Zoo folder that its project does not list.
 */
namespace Zoo
{
    public class Ignored
    {
    }
}
