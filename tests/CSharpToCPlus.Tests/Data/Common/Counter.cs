/*
 * Sample class that the Zoo project pulls in as a linked file.
 */
namespace Common
{
    public class Counter
    {
        private int value;

        public int Next()
        {
            value++;
            return value;
        }
    }
}
