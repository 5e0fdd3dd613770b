/*
 * Builds a JSON-serializable check summary from an order. Undeleted compound, service and product
 * items each become an Item whose name lists its modifiers and size. Tax is summed line by line
 * from each item's own tax percent. Totals, tips, waiter, tables and open and close times are
 * copied straight from the order. Status and AdminFee are never set by the constructor, so they
 * keep their defaults unless assigned later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Newtonsoft.Json;

namespace LormeDor.Front.SevenRooms.Api.Models
{
    public class Basket
    {
        const string _source = "Basket";

        private List<Item> _resultItems;

        public Basket(IOrder order)
        {
            _resultItems = new List<Item>();
            // Seconds since the Unix epoch at construction; the property has no setter, so this
            // value stays fixed.
            Timestamp = DateTimeOffset.Now.ToUnixTimeSeconds();
            var productItems = order.Items
                .OfType<IOrderProductItem>()
                .Where(i => i.Deleted == false)
                .ToList();

            var serviceItems = order.Items
                .OfType<IOrderServiceItem>()
                .Where(i => i.Deleted == false)
                .ToList();

            var compoundItems = order.Items
                .OfType<IOrderCompoundItem>()
                .Where(i => i.Deleted == false)
                .ToList();

            decimal tax = decimal.Zero;
            // The count covers all three item kinds together, not only product items.
            PluginLogger.VerboseLogInfo(_source, $"Product items count in order: {productItems.Count + serviceItems.Count + compoundItems.Count}.");

            // Items lists compound items first, then services, then products, following the order
            // of these loops.
            foreach (var compoundItem in compoundItems)
            {
                var itemName = compoundItem.PrimaryComponent.Product.Name;
                var modifiers = new List<string>();

                foreach (var modifier in compoundItem.CommonModifiers.Where(a => a.Deleted == false))
                {
                    modifiers.Add(modifier.Product.Name);
                }

                if (compoundItem.Size != null)
                {
                    modifiers.Add(compoundItem.Size.Name);
                }

                // A null Modifiers collection is treated as empty. Names are gathered in this
                // order: common modifiers, then size, then primary-component modifiers.
                foreach (var modifier in compoundItem.PrimaryComponent.Modifiers ?? new List<IOrderModifierItem>())
                {
                    modifiers.Add(modifier.Product.Name);
                }

                if (modifiers.Any())
                {
                    // Example: a "Pizza" with modifier "Cheese" and size "Large" becomes "Pizza
                    // (Cheese, Large)".
                    itemName = $"{itemName} ({string.Join(", ", modifiers)})";
                }

                // Cost includes the undeleted common modifiers, the same ones that the name lists.
                var cost = compoundItem.CommonModifiers.Where(a => a.Deleted == false).Sum(s => s.Cost) + compoundItem.PrimaryComponent.Cost;
                // Tax is worked out on the combined cost; for example, 10 percent of 20.00 adds
                // 2.00 to the running tax.
                var itemTax = CalculateTax(compoundItem.PrimaryComponent.TaxPercent, cost);
                tax += itemTax;
                _resultItems.Add(
                    new Item(itemName, compoundItem.Amount, cost));
            }

            foreach (var serviceItem in serviceItems)
            {
                var itemName = serviceItem.Service.Name;
                var cost = serviceItem.Cost;
                var itemTax = CalculateTax(serviceItem.TaxPercent, cost);
                tax += itemTax;
                // Service lines always get quantity one, whatever the order says.
                _resultItems.Add(
                    new Item(itemName, decimal.One, cost));
            }

            foreach (var item in productItems)
            {
                var modifiers = new List<string>();

                foreach (var modifier in item.AssignedModifiers.Where(a => a.Deleted == false))
                {
                    modifiers.Add(modifier.Product.Name);
                }

                if (item.Size != null)
                {
                    modifiers.Add(item.Size.Name);
                }

                var itemName = item.Product.Name;
                if (modifiers.Any())
                {
                    itemName = $"{itemName} ({string.Join(", ", modifiers)})";
                }

                // As with compound items, the cost sums the undeleted assigned modifiers.
                var cost = item.AssignedModifiers.Where(a => a.Deleted == false).Sum(s => s.Cost) + item.Cost;
                var itemTax = CalculateTax(item.TaxPercent, cost);
                tax += itemTax;
                _resultItems.Add(
                    new Item(itemName, item.Amount, cost));
            }

            // Tips is zero when the order has no donations.
            Tips = order.Donations.Sum(x => x.Sum);
            Tax = tax;
            // Subtotal and Total come from the order's own sums rather than from the item costs,
            // so they need not match Items or Tax.
            Subtotal = order.FullSum;
            Items = _resultItems;

            CheckNumber = order.Number.ToString();
            // Without a waiter, both employee fields become empty strings rather than null.
            EmployeeName = order.Waiter?.Name ?? "";
            EmployeeId = order.Waiter?.Id.ToString() ?? "";
            Total = order.ResultSum;
            // Table numbers are joined with commas and no spaces, so tables 4 and 12 give "4,12".
            // No tables gives an empty string.
            TableNo = String.Join(",", order.Tables.Select(table => table.Number));
            StartTime = order.OpenTime;
            EndTime = order.CloseTime;
        }

        [JsonProperty("check_number")]
        public string CheckNumber { get; set; }

        [JsonProperty("tax")]
        public decimal Tax { get; set; }

        /// <summary>
        /// Never set here, so it serializes as 0 unless assigned.
        /// </summary>
        [JsonProperty("admin_fee")]
        public decimal AdminFee { get; set; }

        [JsonProperty("tips")]
        public decimal Tips { get; set; }

        [JsonProperty("subtotal")]
        public decimal Subtotal { get; set; }

        [JsonProperty("total")]
        public decimal Total { get; set; }

        [JsonProperty("items")]
        public List<Item> Items { get; set; }

        [JsonProperty("employee_name")]
        public string EmployeeName { get; set; }

        [JsonProperty("employee_id")]
        public string EmployeeId { get; set; }

        /// <summary>
        /// Not set by the constructor, so it stays UNKNOWN (0) unless assigned.
        /// </summary>
        [JsonProperty("status")]
        public SiteReserveStatuses Status { get; set; }

        [JsonProperty("table_no")]
        public string TableNo { get; set; }

        [JsonProperty("start_time")]
        public DateTime StartTime { get; set; }

        [JsonProperty("end_time")]
        public DateTime? EndTime { get; set; }

        [JsonProperty("timestamp")]
        public long Timestamp { get; }

        private decimal CalculateTax(decimal? taxPercent, decimal cost)
        {
            // A null or zero percent gives zero tax. Otherwise a percent of 8 on a cost of 50
            // gives 8 / 100 × 50 = 4.
            if (taxPercent.HasValue && taxPercent.Value != decimal.Zero)
            {
                return taxPercent.Value / 100 * cost;
            }

            return decimal.Zero;
        }
    }
}
