using RepMetier;

namespace norroZo.IMail
{
    /// <summary>
    /// Table des pièces jointes, reached from a message's link through no_piece_jointe.
    /// </summary>
    class Ref_PieceJointe : TRefTable
    {
        public Ref_PieceJointe()
            : base("piece_jointe")
        {
        }
    }
}
