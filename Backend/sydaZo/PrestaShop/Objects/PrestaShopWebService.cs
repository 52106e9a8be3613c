namespace sydaZo.PrestaShop.Objects
{
    /// <summary>
    /// The shop's webservice whose resources the typed values are read from and written to.
    /// </summary>
    public class PrestaShopWebService
    {
    }
}
