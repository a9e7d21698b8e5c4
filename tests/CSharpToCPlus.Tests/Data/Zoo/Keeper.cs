/*
 * Minimal sample class, with one field and one method, in the Zoo project.
 */
namespace Zoo
{
    public class Keeper
    {
        private int animals;

        public void Feed(int count)
        {
            animals = animals + count;
        }
    }
}
