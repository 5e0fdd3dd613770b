/*
 * Defines one basket line, serialized as name, quantity and price; Basket builds these from order
 * items.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.SevenRooms.Api.Models
{
    public class Item
    {
        /// <summary>
        /// The constructor fills all three properties, and the setters stay public.
        /// </summary>
        public Item(string name, decimal quantity, decimal price)
        {
            Name = name;
            Quantity = quantity;
            Price = price;
        }

        #region Public Properties

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }
        #endregion
    }
}
