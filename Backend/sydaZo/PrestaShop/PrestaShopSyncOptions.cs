using System;

namespace sydaZo.PrestaShop
{
    /// <summary>
    /// Parts of the export a site turns on or off.
    /// </summary>
    [Flags]
    public enum PrestaShopSyncOptions
    {
        /// <summary>
        /// Also send the purchase price.
        /// </summary>
        SyncPurchasePrice = 0x1,
        DontManagePrice = 0x2,
        DontUseGENCODEToSync = 0x4,
        NoStockSync = 0x8
    }
}
