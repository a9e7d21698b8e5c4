/*
 * Sample input with a list field, a foreach sum, a guarded add, and property use on a type from
 * another file.
 */
using System.Collections.Generic;
using Shop.Model;

namespace Shop
{
    public class Cart
    {
        private List<int> quantities = new List<int>();

        public int Count()
        {
            int total = 0;
            foreach (int quantity in quantities)
            {
                total += quantity;
            }
            return total;
        }

        public double Halve(Item item)
        {
            // After conversion this line becomes setPrice and getPrice calls.
            item.Price = item.Price / 2;
            return item.Price;
        }

        public void Add(int quantity)
        {
            if (quantity > 0)
            {
                quantities.Add(quantity);
            }
        }
    }
}
