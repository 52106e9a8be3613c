using System;

namespace sydaZo.GestionCdes.Enums
{
    /// <summary>
    /// Bit flags; combine them with | and test them with &amp;. Each value is a distinct power of
    /// two.
    /// </summary>
    [Flags]
    public enum FlagsConfigSite
    {
        /// <summary>
        /// Activer les notifications par courriel
        /// </summary>
        MailEnabled = 0x1,
        RatingPostModeration = 0x2,
        RatingEnabled = 0x4,
        PreparateurIsVendeur = 0x8,
        /// <summary>
        /// Le site accepte le paiement par chèque ou virement (pris en charge historiquement)
        /// </summary>
        PaiementParCheque = 0x10,
        /// <summary>
        /// Le site accepte le paiement par carte bancaire (pris en charge)
        /// </summary>
        PaiementCC = 0x20,
        /// <summary>
        /// Le site accepte le paiement par SWIFT (pris en charge)
        /// </summary>
        PaiementSwift = 0x40,
        /// <summary>
        /// Le site accepte le paiement par bons (pris en charge)
        /// </summary>
        PaiementBons = 0x80,
        /// <summary>
        /// Ne pas bloquer les cdes en courses sur cdecli
        /// </summary>
        DoNotBlockReservation = 0x100,
        /// <summary>
        /// New values must use the next free bit, 0x400.
        /// </summary>
        SendSMS = 0x200
    }

    [Flags]
    public enum FlagsCdeCli
    {
        /// <summary>
        /// Zero means no flag, so test for it by equality and not with HasFlag.
        /// </summary>
        Normale = 0x000,
        ConfirmationDemandee = 0x0001
    }
}
