/*
 * Runs the command named by the first argument, each branch guarded by its argument count, against
 * the business context it is given. A command this class does not match, including a known one
 * with the wrong count, goes to Example001Taches and then Example001Fidelite. Each of those
 * returns -1 when it does not handle the command, and if both do, the combined usage is printed
 * and 2 returned. The Print helpers show a country or slideshow as reloaded after each change, and
 * Scalar runs a one-parameter SQL query that the other two classes also use.
 */
using System;
using System.IO;
using System.Linq;
using norroZo.IMail;
using norroZo;
using norroZo.Utilitaire;
using Npgsql;
using RepGestionBase;
using RepGestionBase.Utilitaire.IMessage;

namespace Examples
{
    /// <summary>
    /// The business objects of 001: countries and their phone rules, photo slideshows; a
    /// message to recipients of every kind, given to the service.
    /// </summary>
    public static class Example001
    {
        /// <summary>
        /// The other two classes' usage texts are appended, so one message lists every command of
        /// all three.
        /// </summary>
        private const string Usage = @"usage: Examples.exe 001 <commande>
  pays-creer <nom> <iso-numérique> <alpha-2> <alpha-3> <préfixe> [motif-mobile]
  pays <no:N|n:NNN|a2:XX|a3:XXX>
  pays-renommer <alpha-2> <nom>
  tel <alpha-2 du pays local> <numéro>...
  diaporama-creer <fichier-image>...
  diaporama <no>
  diaporama-deplacer <no> <no_photo> <position>
  diaporama-supprimer <no> <no_photo>
  message <no_profil expéditeur> <sujet> <texte court> <corps html> [--zip] [pj=<fichier>]... <destinataire>..." + Example001Taches.Usage + Example001Fidelite.Usage;

        /// <summary>
        /// Returns 0 when a command ran and 2 on a usage error; a malformed number makes int.Parse
        /// or long.Parse throw out of Run.
        /// </summary>
        public static int Run(ContexteMetier ctx, string[] args)
        {
            switch (args.FirstOrDefault())
            {
                // Needs name, numeric code, alpha-2, alpha-3 and phone prefix; the mobile pattern
                // is optional and saved as empty when absent.
                case "pays-creer" when args.Length >= 6:
                    var pays = new MetierPays();
                    pays.SetPaysPays(args[1]);
                    pays.SetPaysCodeISO3166n1(int.Parse(args[2]));
                    pays.SetPaysCodeISO3166a2(args[3]);
                    pays.SetPaysCodeISO3166a3(args[4]);
                    pays.SetPaysPrefixTelephoneInternational(args[5]);
                    pays.SetPaysRegexTel1(args.Length > 6 ? args[6] : "");
                    pays.Save(ctx);
                    // Reloaded by alpha-2 after Save, so what is printed is what the lookup finds.
                    Print(ctx, MetierPays.GetPaysByISO3166a2(ctx, args[3]));
                    return 0;
                case "pays" when args.Length == 2:
                    // The code is the text after the first ':' and the key the text before it:
                    // "a2:FR" gives key "a2" and code "FR". With no colon, IndexOf gives -1, so
                    // "FRA" is both key and code and falls to the alpha-3 lookup.
                    var code = args[1].Substring(args[1].IndexOf(':') + 1);
                    switch (args[1].Split(':')[0])
                    {
                        case "no": Print(ctx, MetierPays.LoadFromPays(ctx, code)); break;
                        case "n": Print(ctx, MetierPays.GetPaysByISO3166n1(ctx, int.Parse(code))); break;
                        case "a2": Print(ctx, MetierPays.GetPaysByISO3166a2(ctx, code)); break;
                        // Covers "a3" and any key not listed above.
                        default: Print(ctx, MetierPays.GetPaysByISO3166a3(ctx, code)); break;
                    }
                    return 0;
                case "pays-renommer" when args.Length == 3:
                    var renomme = MetierPays.GetPaysByISO3166a2(ctx, args[1]);
                    renomme.SetPaysPays(args[2]);
                    renomme.Save(ctx);
                    Print(ctx, renomme);
                    return 0;
                // For each number, prints whether it is in international form, its country,
                // whether it is a mobile for the local country, and its international form.
                case "tel" when args.Length >= 3:
                    var local = MetierPays.GetPaysByISO3166a2(ctx, args[1]);
                    foreach (var numero in args.Skip(2))
                    {
                        var proprietaire = MetierPays.ObtenirPaysCorrespondantAuNumeroTelephone(ctx, numero);
                        // A number matching no country prints "-" as its country.
                        Console.WriteLine("'{0}': international {1}, pays {2}, portable {3}, forme internationale '{4}'", numero,
                            MetierPays.TelephoneAuFormatInternational(numero) ? "oui" : "non", proprietaire?.GetPaysPays() ?? "-",
                            local.EstUnPortable(ctx, numero) ? "oui" : "non", local.Internationalize(numero));
                    }
                    // All the numbers are given at once to pick the preferred mobile.
                    Console.WriteLine("portable de préférence : '{0}'", local.ObtenirNumeroPortableDePreferenceParmi(ctx, args.Skip(2).ToArray()));
                    return 0;
                case "diaporama-creer" when args.Length >= 2:
                    // The photos are added in the order of the files, and the slideshow is
                    // reloaded by the number it got on Save.
                    var diaporama = new MetierSequencePhoto(ctx.UserParams);
                    foreach (var fichier in args.Skip(1))
                        diaporama.AddPhoto(fichier);
                    diaporama.Save(ctx);
                    Print(MetierSequencePhoto.LoadFromSequencePhoto(ctx, diaporama.GetSequencePhotoNoSequencePhoto().ToString()));
                    return 0;
                case "diaporama" when args.Length == 2:
                    Print(MetierSequencePhoto.LoadFromSequencePhoto(ctx, args[1]));
                    return 0;
                case "diaporama-deplacer" when args.Length == 4:
                    var deplace = MetierSequencePhoto.LoadFromSequencePhoto(ctx, args[1]);
                    // First throws InvalidOperationException when the slideshow has no photo of
                    // that number.
                    var photo = deplace.GetPhotos().First(p => p.No_Photo == long.Parse(args[2]));
                    // The photo is moved through its MagicRef, not its number.
                    deplace.SetSequencePhotoPhotoPosition(photo.MagicRef, int.Parse(args[3]), true);
                    deplace.Save(ctx);
                    Print(MetierSequencePhoto.LoadFromSequencePhoto(ctx, args[1]));
                    return 0;
                case "diaporama-supprimer" when args.Length == 3:
                    var reduit = MetierSequencePhoto.LoadFromSequencePhoto(ctx, args[1]);
                    reduit.DeletePhoto(long.Parse(args[2]));
                    reduit.Save(ctx);
                    Print(MetierSequencePhoto.LoadFromSequencePhoto(ctx, args[1]));
                    return 0;
                case "message" when args.Length >= 6:
                    // The profile and its user name are set on the context before the message is
                    // built; with no profil row, ExecuteScalar gives null and Convert.ToString
                    // gives an empty name.
                    ctx.UserParams.No_Profil = args[1];
                    ctx.UserParams.Username = Convert.ToString(Scalar(ctx, "SELECT utilisateur FROM profil WHERE no_profil = @p", long.Parse(args[1])));
                    var message = new UMessage() { Subject = args[2], SmallBody = args[3], BigBody = args[4] };
                    // One zip choice for every attachment, wherever --zip stands among the
                    // arguments.
                    var zip = args.Contains("--zip") ? UMessageAttachmentZipMethod.Zip : UMessageAttachmentZipMethod.No_zip;
                    // From the sixth argument on, "pj=/tmp/a.pdf" attaches /tmp/a.pdf under the
                    // name a.pdf, and any other argument is a recipient.
                    foreach (var argument in args.Skip(5).Where(a => a != "--zip"))
                    {
                        if (argument.StartsWith("pj="))
                            message.AddAttachment(UMessageAttachment.CreateFromFile(argument.Substring(3), Path.GetFileName(argument.Substring(3)), null, false), "", zip);
                        else
                            message.AddRecipient(argument);
                    }
                    message.Send(ctx);
                    // Counts the recipients as the message holds them after AddRecipient.
                    Console.WriteLine("message '{0}' remis au service pour {1} destinataires", message.Subject, message.Recipients.Length);
                    return 0;
                default:
                    var result = Example001Taches.Run(ctx, args);
                    // A negative result means Example001Taches did not handle the command.
                    if (result < 0)
                        result = Example001Fidelite.Run(ctx, args);
                    if (result >= 0)
                        return result;
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }

        private static void Print(ContexteMetier ctx, MetierPays pays)
        {
            // IsCreation marks a country that the lookup did not load from the database.
            if (pays.IsCreation())
            {
                Console.WriteLine("pays introuvable");
                return;
            }
            // The country number is read again by SQL, with the alpha-2 code lower-cased.
            Console.WriteLine("pays n°{0} '{1}' : ISO {2} / {3} / {4}, préfixe '{5}', mobile '{6}'", Scalar(ctx, "SELECT no_pays FROM pays WHERE iso_3166a2 = @p", pays.GetPaysCodeISO3166a2().ToLower()), pays.GetPaysPays(),
                pays.GetPaysCodeISO3166n1(), pays.GetPaysCodeISO3166a2(), pays.GetPaysCodeISO3166a3(), pays.GetPaysPrefixTelephoneInternational(), pays.GetPaysRegexTel1());
        }

        internal static object Scalar(ContexteMetier ctx, string sql, object value)
        {
            // The pooled connection is cast to NpgsqlConnection and disposed with the command when
            // the query ends.
            using (var connection = (NpgsqlConnection)ctx.Pool.GetConnection(ctx.ProgressTraitment))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                // The single value binds to @p, the only parameter name the queries use.
                command.Parameters.AddWithValue("p", value);
                // Returns the first column of the first row, or null when there is no row.
                return command.ExecuteScalar();
            }
        }

        private static void Print(MetierSequencePhoto diaporama)
        {
            if (diaporama.IsCreation())
            {
                Console.WriteLine("diaporama introuvable");
                return;
            }
            Console.WriteLine("diaporama n°{0} '{1}', {2} photos", diaporama.GetSequencePhotoNoSequencePhoto(), diaporama.GetSequencePhotoNom(), diaporama.CountPhoto());
            // One line per photo: dimensions, size in bytes and MD5.
            foreach (var photo in diaporama.GetPhotos())
                Console.WriteLine("  photo n°{0} : {1}x{2}, {3} octets, md5 {4}", photo.No_Photo, photo.Image.Width, photo.Image.Height, photo.Size, photo.MD5);
        }
    }
}
