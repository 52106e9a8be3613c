namespace sydaZo.Parametrages
{
    /// <summary>
    /// How one of the four variant levels becomes an attribute of the shop's combinations; see
    /// LinkApi.LevelsUses.
    /// </summary>
    public enum PrestaShopNiveauDetail
    {
        Toujours,
        Automatique,
        Inutilise
    }
}
