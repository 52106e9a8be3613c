/*
 * Maps the piece_jointe_imessage link table, nesting an attachment table that exposes only four
 * readable columns, and naming each new row from its first supplied value.
 */
using RepCommon;
using RepGestionSQL;
using RepMetier;
using TemplateObjet;
using RepGestionBase;
using RepClient;
using System.Web;

namespace norroZo.IMail
{
  /// <summary>
  /// Table des liens entre les pièces jointes et les messages.
  /// </summary>
  class Ref_PieceJointeMessage : TRefTable
  {
    public Ref_PieceJointeMessage()
      : base("piece_jointe_imessage")
    {
      TypeInsWrite = TypeInsWrite.OuvranteGroup;

      EvConstruction += delegate(object sender, TRefTable.EventArgsConstruction e)
      {
        new TClassTable(e.Parent, new Ref_PieceJointe());
        // Deny everything first so the next line reopens only the listed columns.
        e.Parent.Comportement.ForceAll(TypeRW.Deny);
        e.Parent.Comportement.Force(TypeRW.R, "no_piece_jointe_imessage", "no_imessage", "no_piece_jointe", "nom");
      };

      EvAddNewClassTable += delegate(object sender, TRefTable.EventArgsAddNewClassTable e)
      {
        // Champs must be a non-empty object array; its element at index 0 becomes nom.
        e.ClassTable["nom"] = ((object[])e.Champs)[0];
      };

    }
  }
}
