/*
 * Sample type in a subfolder and nested namespace, with a constructor, a field-backed property and
 * string concatenation.
 */
namespace Shop.Model
{
    public class Item
    {
        private string name;
        private double price;

        public Item(string name, double price)
        {
            this.name = name;
            this.price = price;
        }

        public double Price { get { return price; } set { price = value; } }

        public string Describe()
        {
            return name + " costs " + price.ToString();
        }
    }
}
