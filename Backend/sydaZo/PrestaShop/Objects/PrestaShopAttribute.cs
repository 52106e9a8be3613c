using System;

namespace sydaZo.PrestaShop.Objects
{
    /// <summary>
    /// Marks a field of a webservice resource as one of its XML values.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class PrestaShopAttribute : Attribute
    {
    }
}
