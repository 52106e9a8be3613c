/*
 * Lists the three bases a tier can be measured on: ordered quantity, goods value and product bulk.
 */
using System.ComponentModel;

namespace sydaZo.GestionFP
{
    public enum TypePalier
    {
        [Description("Quantité commandée")]
        Qte,
        [Description("Valeur des marchandises")]
        Valeur,
        [Description("Encombrement des produits")]
        Encombrement
    }
}
