/*
 * Wraps one row of the pays table as a business object. NewClass creates the single table handle
 * _Pays; the getters and setters read and write its columns, and the setters trim and normalise
 * case. The static loaders build a fresh instance and load it by country number or ISO code.
 * Before commit, a save that changes pays or province queues revisions for that country's magasin
 * and societe rows. The telephone helpers chain together: EstUnPortable may call
 * ObtenirPaysCorrespondantAuNumeroTelephone, which calls LoadFromPays, so a foreign number is
 * checked against its own country's regex.
 */
using System;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using RepMetier;
using RepMetier.Attributes;
using TemplateObjet.API;

namespace norroZo
{
    public class MetierPays : CMetier
    {
        /// <summary>
        /// Stays null until NewClass assigns it; every getter, setter and the save hook go through
        /// this handle.
        /// </summary>
        private TClassTable _Pays;

        public MetierPays()
        {
            TransactionClient = false;
            RepPriorities = RepPriorities.Asap;

            // Runs after the row is written but before commit, and acts only when
            // _Pays.IsPrimaryKey holds and the pays or province column was modified.
            EvApresSauvegardeAvantCommit += (sender, e) => {
                if (_Pays.IsPrimaryKey && _Pays.GetIsModifDonnee("pays", "province")) {
                    // envoyer une révision à tous les magasins du pays
                    var lsmags = e.ContexteMetier.SqlQueryListInt64(String.Format("SELECT no_magasin FROM magasin WHERE no_pays = {0}", _Pays["no_pays"]));
                    // No replicator call is made when the country has no stores; otherwise one
                    // batch holds one InsRevEntite per store, e.g. stores 4 and 9 give a
                    // two-instruction batch.
                    if ( lsmags.Count > 0 ) {
                        var ins = new Instructions();
                        foreach ( var mag in lsmags ) {
                            ins.Add(new InsRevEntite(new Field("no_magasin", mag)));
                        }
                        e.ContexteMetier.SendToReplicateur(ins, RepPriorities.Asap, JobTypes.Object);
                    }
                    // envoyer une révision à toutes les sociétés du pays
                    var lssoc = e.ContexteMetier.SqlQueryListInt64(String.Format("SELECT no_societe FROM societe WHERE no_pays = {0}", _Pays["no_pays"]));
                    // Companies get their own batch, built the same way as the store batch, so
                    // each entity type is sent separately.
                    if ( lssoc.Count > 0 ) {
                        var ins = new Instructions();
                        foreach ( var soc in lssoc ) {
                            ins.Add(new InsRevEntite(new Field("no_societe", soc)));
                        }
                        e.ContexteMetier.SendToReplicateur(ins, RepPriorities.Asap, JobTypes.Object);
                    }
                }
            };
        }

        protected override RepMetier.TClassTable[] NewClass(RepMetier.TClassTable Parent, RepMetier.CMetier.ContexteCMetier ContexteCMetier)
        {
            // Ref_Pays supplies the table name and construction defaults; the handle is returned
            // as the only table of this object.
            _Pays = new TClassTable(Parent, new Ref_Pays(), ContexteCMetier);

            return new TClassTable[] { _Pays };
        }

        #region Getteurs

        public string GetPaysPays()
        {
            return (string)_Pays["pays"];
        }

        public string GetPaysRegexTel1()
        {
            return (string)_Pays["regextel1"];
        }

        public string GetPaysRegexTel2()
        {
            return (string)_Pays["regextel2"];
        }

        public string GetPaysRegexATel1()
        {
            return (string)_Pays["regexatel1"];
        }

        public string GetPaysRegexAFax()
        {
            return (string)_Pays["regexafax"];
        }

        public string GetPaysProvince()
        {
            return (string)_Pays["province"];
        }

        public string GetPaysCodeISO()
        {
            return (string)_Pays["codeiso"];
        }

        public int GetPaysCodeISO3166n1()
        {
            return (int)_Pays["iso_3166n1"];
        }
        public string GetPaysCodeISO3166a2()
        {
            // The setter stores this code lowercase and the getter returns it uppercase, e.g. "fr"
            // comes back as "FR"; ?. passes a null column through as null.
            return ((string)_Pays["iso_3166a2"])?.ToUpper();
        }
        public string GetPaysCodeISO3166a3()
        {
            return ((string)_Pays["iso_3166a3"])?.ToUpper();
        }
        public string GetPaysPrefixTelephoneInternational()
        {
            return (string)_Pays["phone_prefix"];
        }
        #endregion

        #region Setteurs
        public void SetPaysRegexTel1(string Regex)
        {
            // Every string setter calls Trim on its argument, so passing null throws
            // NullReferenceException.
            _Pays["regextel1"] = Regex.Trim();
        }
        public void SetPaysRegexTel2(string Regex)
        {
            _Pays["regextel2"] = Regex.Trim();
        }
        public void SetPaysRegexATel1(string Regex)
        {
            _Pays["regexatel1"] = Regex.Trim();
        }
        public void SetPaysRegexAFax(string Regex)
        {
            _Pays["regexafax"] = Regex.Trim();
        }
        public void SetPaysPays(string Pays)
        {
            // The name is stored trimmed and lowercase, e.g. " France " becomes "france".
            _Pays["pays"] = Pays.Trim().ToLower();
        }

        public void SetPaysProvince(string Province)
        {
            _Pays["province"] = Province.Trim();
        }

        public void SetPaysCodeISO(string CodeISO)
        {
            _Pays["codeiso"] = CodeISO.Trim();
        }

        public void SetPaysCodeISO3166n1(int code)
        {
            _Pays["iso_3166n1"] = code;
        }
        public void SetPaysCodeISO3166a2(string code)
        {
            _Pays["iso_3166a2"] = code.Trim().ToLower();
        }
        public void SetPaysCodeISO3166a3(string code)
        {
            _Pays["iso_3166a3"] = code.Trim().ToLower();
        }
        public void SetPaysPrefixTelephoneInternational(string prefix)
        {
            // Only trailing whitespace is removed, so any leading characters of the prefix are
            // kept; Internationalize prepends this value to numbers exactly as stored.
            _Pays["phone_prefix"] = prefix.TrimEnd();
        }
        #endregion

        #region Loads
        //Loads
        public static MetierPays LoadFromPays(ContexteMetier Contexte, string No_Pays)
        {
            var metier = new MetierPays();

            long noPays;
            // Text that is not a number returns an unloaded instance instead of failing, and the
            // parsed long is what goes into the WHERE clause.
            if (!long.TryParse(No_Pays, out noPays))
                return metier;

            metier.Load(Contexte,
                new ChampWhere("pays", String.Format("pays.no_pays = {0}", noPays))
            );

            return metier;
        }

        public static MetierPays GetPaysByISO3166n1(ContexteMetier Contexte, int code)
        {
            var metier = new MetierPays();

            metier.Load(Contexte,
                new ChampWhere("pays", String.Format("pays.iso_3166n1 = {0}", code))
            );

            return metier;
        }

        public static MetierPays GetPaysByISO3166a2(ContexteMetier Contexte, string code)
        {
            var metier = new MetierPays();

            // The code is lowercased to match how SetPaysCodeISO3166a2 stores it, and escaped
            // because it sits inside a quoted SQL literal.
            metier.Load(Contexte,
                new ChampWhere("pays", String.Format("pays.iso_3166a2 = '{0}'", TemplateObjet.API.FormatString.SqlEscape(code.ToLower())))
            );

            return metier;
        }

        public static MetierPays GetPaysByISO3166a3(ContexteMetier Contexte, string code)
        {
            var metier = new MetierPays();

            metier.Load(Contexte,
                new ChampWhere("pays", String.Format("pays.iso_3166a3 = '{0}'", TemplateObjet.API.FormatString.SqlEscape(code.ToLower())))
            );

            return metier;
        }

        #endregion

        /// <summary>
        /// Returns error codes named by the attribute, and an empty list when no check fails; code
        /// 1 is the only one and is added when pays is null or empty.
        /// </summary>
        [ErreurAttribut("1 : Nom du pays non défini")]
        public override System.Collections.Generic.List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            System.Collections.Generic.List<int> errlist = new System.Collections.Generic.List<int>();

            if (GetPaysPays() == "" || GetPaysPays() == null)
                errlist.Add(1);

            return errlist;
        }

        #region Méthodes spécifiques

        /// <summary>
        /// Vérifie si le numéro passé en paramètre est ou non au format international.
        /// </summary>
        /// <param name="numero"></param>
        /// <returns></returns>
        public static bool TelephoneAuFormatInternational(string numero) 
        {
            // Null is not international; any other string qualifies only if it begins with the
            // exact marker passed to StartsWith.
            if (numero == null)
                return false;
            return numero.StartsWith(" + ");
        }

        /// <summary>
        /// Retourne le pays correspondant au préfix de numéro de téléphone international.
        /// </summary>
        /// <param name="numero"></param>
        /// <returns></returns>
        public static MetierPays ObtenirPaysCorrespondantAuNumeroTelephone(ContexteMetier ctx, string numero)
        {
            if (!TelephoneAuFormatInternational(numero)) 
                return null;
            string no_pays = null;
            // Prefixes are read in descending order and the first one the number starts with wins,
            // so a longer prefix beats its own shorter start, e.g. "12" sorts before "1" and
            // number "123" matches "12"; the return leaves the read loop.
            ctx.SQLReader("SELECT phone_prefix, no_pays FROM pays WHERE phone_prefix <> '' ORDER BY phone_prefix DESC", delegate(RepGestionSQL.SQLDirectReader t, RepGestionSQL.SQLReaderResult r) {
                while (r.DataReader.Read()) {
                    if (numero.StartsWith(r.DataReader.GetString(0))) {
                        no_pays = r.DataReader.GetString(1);
                        return;
                    }
                }
            });
            if (no_pays != null) {
                var metier = LoadFromPays(ctx, no_pays);
                // A country number found here is reloaded through LoadFromPays, and the instance
                // is returned only if IsCreation is false; otherwise null is returned.
                if (metier != null && !metier.IsCreation())
                    return metier;
            }
            return null;
        }

        /// <summary>
        /// Etend le numéro en prenant en compte le pays sélectionné.
        /// </summary>
        /// <param name="numero">Le numéro à traiter</param>
        /// <params name="exceptionSiImpossible">Vrai si une exception doit être lancée si le traitement est impossible</param>
        /// <returns></returns>
        public string Internationalize(string numero, bool exceptionSiImpossible = false)
        {
            // Résultat null si null
            if (numero == null) return null;

            // Si le numéro est déjà au format international, le retourner directement
            if (TelephoneAuFormatInternational(numero)) return numero;

            // Ajouter le préfix international
            string prefix = GetPaysPrefixTelephoneInternational();
            // An empty prefix throws only when exceptionSiImpossible is set, and the message adds
            // the province in parentheses when one is stored; otherwise the number is returned
            // unchanged because an empty prefix adds nothing.
            if (prefix == "" & exceptionSiImpossible) {
                throw new ArgumentException(
                    (GetPaysProvince() == ""
                    ? LoadResources.LoadPack.StringFormat("le préfix international du pays {0} n'est pas renseigné", GetPaysPays())
                    : LoadResources.LoadPack.StringFormat("le préfix international du pays {0} ({1}) n'est pas renseigné", GetPaysPays(), GetPaysProvince())
                ));
            }
            // Concatenation only, e.g. prefix "P" and number "0612" give "P0612".
            return prefix + numero;
        }

        /// <summary>
        /// Détecte si le numéro donné est un numéro de téléphone mobile.
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="numero"></param>
        /// <returns></returns>
        public bool EstUnPortable(ContexteMetier ctx, string numero)
        {
            if (numero == null || numero == "")
                return false;
            // An international number with another country's prefix is passed to that country's
            // instance; its own prefix matches the number, so the nested call skips this branch
            // and goes straight to the regex test.
            if (TelephoneAuFormatInternational(numero) && !numero.StartsWith(GetPaysPrefixTelephoneInternational()))
            {
                var con = ObtenirPaysCorrespondantAuNumeroTelephone(ctx, numero);
                return con != null && !con.IsCreation() && con.EstUnPortable(ctx, numero);
            }
            // Only regextel1 decides; when it is empty, no local number counts as a mobile.
            if (GetPaysRegexTel1() != "" && numero.IsPhone(GetPaysRegexTel1()))
                return true;
            return false;
        }

        /// <summary>
        /// Retourne le premier numéro de portable parmi ceux donnés, sinon le premier numéro non vide
        /// </summary>
        /// <param name="numeros"></param>
        public string ObtenirNumeroPortableDePreferenceParmi(ContexteMetier ctx, params string[] numeros)
        {
            if (numeros == null)
                return null;
            // The first non-empty number that EstUnPortable accepts wins; if none does, the first
            // non-empty entry from PremiereChaineNonVide is returned.
            foreach (var num in numeros)
                if (num != "" && num != null && EstUnPortable(ctx, num))
                    return num;
            return numeros.PremiereChaineNonVide();
        }
        #endregion

        class Ref_Pays : TRefTable
        {
            /// <summary>
            /// On construction, quarantaine is forced read-only, and SetLecture is called with
            /// "fr-FR" for codeiso and 0 for iso_3166n1.
            /// </summary>
            public Ref_Pays() : base("pays")
            {
                EvConstruction += (sender, e) => {
                    e.Parent.Comportement.Force(RepCommon.TypeRW.ReadOnly, "quarantaine");
                    e.Parent.SetLecture("codeiso", "fr-FR");
                    e.Parent.SetLecture("iso_3166n1", 0);
                };
            }
        }
    }
}
