/*
 * Static sample class whose Main runs a counting for loop and then a decrementing while loop.
 */
namespace Shop
{
    public static class Program
    {
        public static int Main()
        {
            int sum = 0;
            for (int i = 0; i < 3; i++)
            {
                sum = sum + i;
            }
            while (sum > 10)
            {
                sum--;
            }
            return sum;
        }
    }
}
