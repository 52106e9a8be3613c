/*
 * Accumulates reserved stock quantities. Entries without an attribute id are summed per product
 * id, and entries with one are summed per attribute id. Lookups follow the same choice of
 * dictionary and return 0 when nothing was added under that key.
 */
using System.Collections.Generic;
namespace sydaZo.PrestaShop.Types
{
    public class PrestaShopReservedStock
    {
        /// <summary>
        /// Keyed by attribute id alone: the product id passed with an attribute id plays no part in
        /// this total.
        /// </summary>
        private Dictionary<string, int> StockByCritmod = new Dictionary<string, int>();
        // ProductId -> stock
        private Dictionary<string, int> StockByModele = new Dictionary<string, int>();

        public void Add(string productId, string attributeId, int stocks)
        {
            // An empty, null or "0" attribute id means the whole product. For example,
            // Add("7","",2) followed by Add("7","0",3) gives 5 for product 7.
            if (attributeId == "" || attributeId == null || attributeId == "0")
            {
                if (this.StockByModele.ContainsKey(productId))
                    this.StockByModele[productId] += stocks;
                else
                    this.StockByModele.Add(productId, stocks);
            }
            else
            {
                if (this.StockByCritmod.ContainsKey(attributeId))
                    this.StockByCritmod[attributeId] += stocks;
                else
                    this.StockByCritmod.Add(attributeId, stocks);
            }
        }

        public int GetReservedStocksFor(string productId, string attributeId = null)
        {
            if (attributeId == "" || attributeId == null || attributeId == "0")
            {
                if (this.StockByModele.ContainsKey(productId))
                    return this.StockByModele[productId];
            }
            else
            {
                if (this.StockByCritmod.ContainsKey(attributeId))
                    return this.StockByCritmod[attributeId];
            }
            return 0;
        }
    }
}
