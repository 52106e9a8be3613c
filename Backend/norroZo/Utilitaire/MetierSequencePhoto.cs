/*
 * Models one slideshow as a tree of rows: a sequencephoto root, its ordered listesequencephoto
 * entries, and one photo row under each entry, with the tree declared by the nested TRefTable
 * classes in their construction events. Callers load a slideshow by number, then add, replace,
 * move or delete photos; each of these edits takes MutexRead and resets the photo count cache.
 * Saving runs three handlers in turn: renumber the entries and drop an empty slideshow, build one
 * replication batch inside the transaction, then discard deleted entries. _CacheCountPhoto,
 * _ModifOrdre and the link fields are state shared between the public edit methods and these save
 * handlers, and load progress is tracked through read-context events.
 */
using Drawing = System.Drawing;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using LoadResources;
using RepCommon;
using RepGestionBase;
using RepMetier;
using RepGestionBase.Replication;
using IOLicence;
using RepCommon.Constantes;
using RepMetier.CMetier;
using System.Data;
using logger;
using TemplateObjet.ParamsControl;
using RepGestionSQL;

namespace norroZo.Utilitaire
{
    /// <summary>
    /// Business object for one slideshow, its ordered photo list and the photos, with replication
    /// of saves.
    /// </summary>
    public class MetierSequencePhoto : CMetier
    {
        /// <summary>
        /// Used both as the alias of the root filter in the loads and to read that filter back in
        /// EvAvantLoad, where the sequencephoto. prefix of the same text is rewritten for the count
        /// query.
        /// </summary>
        const string AliasSequencePhoto = "sequencephoto";

        /// <summary>
        /// Root table definition; each new slideshow row gets the listesequencephoto collection and
        /// a translated read label for its nom column.
        /// </summary>
        class Ref_SequencePhoto : TRefTable
        {
            public Ref_SequencePhoto()
                : base("sequencephoto")
            {
                this.EvConstruction += delegate(object sender, TRefTable.EventArgsConstruction e)
                {
                    // Every later GetTables("listesequencephoto") call on the root row depends on
                    // this collection being attached here.
                    new TClassTables(e.Parent, new Ref_ListeSequencePhoto());
                    // The quarantine flag is read-only here; it is only set by the replicated
                    // update in EvApresSauvegardeAvantCommit.
                    e.Parent.Comportement.Force(TypeRW.ReadOnly, new string[] { "quarantaine" });
                    e.Parent.SetLecture("nom", LoadPack.Translate("Diaporama"));
                };
            }
        }

        /// <summary>
        /// Entry table between a slideshow and its photos; each entry carries an index and a
        /// no_photo and owns one photo child.
        /// </summary>
        class Ref_ListeSequencePhoto : TRefTable
        {
            public Ref_ListeSequencePhoto()
                : base("listesequencephoto")
            {
                this.TypeInsWrite = TypeInsWrite.AUTO_INSERT_GENERATED_NUMBER;

                this.EvConstruction += delegate(object sender, TRefTable.EventArgsConstruction e)
                {
                    // The child is a TPhoto, which is what the casts in AddPhoto and
                    // SetSequencePhotoPhoto rely on when they call SetImage.
                    new TPhoto(e.Parent);
                };
            }
        }

        /// <summary>
        /// Photo row that can decode its stored image and write new image data with its hash, size
        /// and quarantine flag.
        /// </summary>
        class TPhoto : TClassTable
        {
            Drawing.Image _Image;
            public Drawing.Image Image
            {
                get
                {
                    // Decoded from the stored data column on first read, then cached.
                    if (_Image == null)
                        _Image = StringSQL.ImgFromSQL((string)this["data"]);

                    return _Image;
                }
            }

            public TPhoto(TClassTable Parent)
                : base(Parent, new Ref_Photo())
            {
                // Each photo row read raises the read context's event, which the handler added in
                // EvAvantLoad counts to compute PercentageLoad.
                this.EvImplementation += delegate(object sender, RepMetier.ContexteDeLecture.ContexteDeLectureEventArgs e)
                {
                    e.ContexteDeLecture.OnEvContexteDeLecture();
                };
            }

            /// <summary>
            /// Resizes, encodes, hashes the encoded bytes and stores them as Base64 with their byte
            /// size; the photo leaves quarantine.
            /// </summary>
            public void SetImage(Drawing.Image Image, Int32 TailleMax)
            {
                //On réduit la taille
                _Image = LoadPack.RetailImg(Image, TailleMax);

                //Choix du codec selon la nature de l'image
                Byte[] Data = LoadPack.HiResSaveImg(_Image);

                //On créer le hash
                string MD5 = Md5Hash.HexaHash(Data);
                // size is the raw byte count, not the Base64 length; for example 3000 encoded
                // bytes become 4000 Base64 characters in data while size stores 3000.
                this["data"] = Convert.ToBase64String(Data);
                this["md5"] = MD5;
                this["size"] = Data.Length;
                this["quarantaine"] = 0;

                this.SetCreation();
            }

            /// <summary>
            /// Stores the given bytes and hash without resizing or checking that the hash matches.
            /// </summary>
            public void SetImage(string Md5, byte[] PhotoBytes)
            {
                this["data"] = Convert.ToBase64String(PhotoBytes);
                this["md5"] = Md5;
                this["size"] = PhotoBytes.Length;
                this["quarantaine"] = 0;

                this.SetCreation();
            }
        }

        /// <summary>
        /// Photo table definition; last_modified is forced read-only so it cannot be written
        /// through this object.
        /// </summary>
        class Ref_Photo : TRefTable
        {
            public Ref_Photo()
                : base("photo")
            {
                this.TypeInsWrite = TypeInsWrite.AUTO_MODIFY;

                this.EvConstruction += delegate(object sender, TRefTable.EventArgsConstruction e)
                {
                    e.Parent.Comportement.Force(TypeRW.ReadOnly, new string[] { "last_modified" });
                };
            }
        }

        /// <summary>
        /// When true, the image overloads of AddPhoto overwrite the last displayed entry instead of
        /// appending one.
        /// </summary>
        bool _OnePictureOnly;
        public bool OnePictureOnly
        {
            get { return _OnePictureOnly; }
            set { _OnePictureOnly = value; }
        }

        public MetierSequencePhoto(IParamsValues ParamsValues)
        {
            TransactionClient = true;
            // This priority is passed with the replication batch in EvApresSauvegardeAvantCommit;
            // SetRepPriorities can change it afterwards.
            this.RepPriorities = RepPriorities.LOW;
            // One instruction per block; ConditionCoupureInstruction also cuts at every photo
            // instruction.
            this.TailleBlockInstructions = 1;
            // Kept for the default size limit in GetPhotoMaxSize and passed on to the object built
            // by Clone.
            this._ParamsValues = ParamsValues;
            

            // Resets load progress and the count cache before each load so values from an earlier
            // load do not carry over.
            this.EvAvantLoad += (object sender, ContexteMetierForLoadEventArgs e) =>
            {
                this._CacheCountPhoto = -1;
                this._PercentageLoad = 0;
                // _NbPhoto starts at 1 and is forced back to 1 when the count is 0, so the
                // percentage never divides by zero.
                this._NbPhoto = 1;
                this._CptPhoto = 0;

                // An empty condition skips the count query, leaving _NbPhoto at 1.
                string Conditions = e.ReturnCondition(AliasSequencePhoto);
                if (Conditions != "")
                {
                    // The filter written for the sequencephoto alias is rewritten to the l alias
                    // to count photos with the same conditions.
                    SQLDirectReader QueryCountPhoto = new SQLDirectReader(e.ContexteMetier.Pool, String.Format("SELECT COUNT(no_photo) FROM listesequencephoto AS l WHERE {0}", Conditions.Replace("sequencephoto.", "l.")));
                    // Only the first result row is read; with no row, _NbPhoto keeps its value of
                    // 1.
                    QueryCountPhoto.DatasTraitment += (SQLDirectReader Reader, SQLReaderResult SqlDataResult) =>
                    {
                        if (SqlDataResult.DataReader.Read())
                            _NbPhoto = SqlDataResult.DataReader.GetInt32(0);
                    };
                    // Runs inside the before-load handler, so the divisor is set before the read
                    // handler subscribed below starts counting.
                    QueryCountPhoto.Execute(e.ContexteMetier.ProgressTraitment);
                }

                if (_NbPhoto == 0)
                    _NbPhoto = 1;

                // The handler is attached to this load's read context, so counting starts from the
                // _CptPhoto value of 0 set above.
                e.ContexteDeLecture.EvContexteDeLecture += delegate(object sender2, EventArgs e2)
                {
                    this._CptPhoto++;
                    // Example: 3 photos read out of 4 gives 3 * 100 / 4 = 75 percent.
                    this._PercentageLoad = this._CptPhoto * 100 / _NbPhoto;
                };
            };

            // The loaded rows replace what was counted before, so the next CountPhoto recounts
            // them.
            this.EvApresLoad += (object sender, ContexteMetierForLoadEventArgs e) =>
            {
                this._CacheCountPhoto = -1;
            };

            this.EvAvantSauvegarde += (object sender, ContexteMetierEventArgs e) =>
            {
                // Renumbers the kept photos 0, 1, 2... in list order; any deletion or changed
                // index marks the order as modified.
                int Cpt = 0;
                // Walks every entry, including those marked for deletion, unlike the A_Afficher
                // loops used by the getters.
                foreach (TClassTable ListePhoto in this._SequencePhoto.GetTables("listesequencephoto"))
                {
                    if (!ListePhoto.A_Supprimer)
                    {
                        // Example: entries A, deleted B and C get index 0 and 1 for A and C, and
                        // B's deletion sets _ModifOrdre.
                        ListePhoto["index"] = Cpt++;
                        if (ListePhoto.GetIsModifDonnee("index"))
                            _ModifOrdre = true;
                    }
                    else
                    {
                        _ModifOrdre = true;
                    }
                }

                // A slideshow left with no photo is deleted as a whole.
                if (Cpt == 0)
                    this.DeleleSequencePhoto();
            };

            // Builds the replication batch while the transaction is still open, after the local
            // save and before commit.
            this.EvApresSauvegardeAvantCommit += (object sender, ContexteMetierNoReturnsEnTransactionEventArgs e) =>
            {
                Instructions Inst = new Instructions();
                List<Fields> PhotosAsGroupe = new List<Fields>();

                // Cpt counts the entries kept by this save; their field sets become the grouped
                // list instruction below.
                int Cpt = 0;
                foreach (TClassTable ListePhoto in this._SequencePhoto.GetTables("listesequencephoto"))
                    if (!ListePhoto.A_Supprimer)
                    {
                        Cpt++;
                        PhotosAsGroupe.Add(ListePhoto.AutoFields(e.ContexteDeSauvegarde, true));
                    }

                // The whole ordered list is sent again only when the order changed and at least
                // one photo remains.
                if (_ModifOrdre && Cpt != 0)
                {
                    //MAG_BLOCK_INSERTUPDATEWITHLINK: table|No_Ref|MagicNumber|Datas_Fields
                    InstBlockLienMagic Instruction = new InstBlockLienMagic("listesequencephoto", PhotosAsGroupe.ToArray(), "no_sequencephoto");
                    Inst.Add(Instruction);
                }

                // Updates the linked record's no_sequencephoto column: %nil% when the slideshow is
                // deleted, otherwise the not-yet-assigned magic number or the known id.
                if (this._NoRefLien != 0)
                {
                    // One update instruction is built for the linked record, chosen by whether the
                    // slideshow is deleted.
                    Instruction ins = null;

                    // A slideshow marked deleted here, for example by EvAvantSauvegarde when no
                    // entry is left, clears the link column with %nil%.
                    if (this._SequencePhoto.A_Supprimer)
                    {
                        //MAG_REPLACE_INTO: table|Datas_Champs|Nom_Cle|ReplaceUniqueMagic|MagicReplace
                        ins = new InsUpdateMagic(this._TableLien, new Field[]{new Field("no_sequencephoto", "%nil%")}, this._NoRefLien.ToString());
                    }
                    else
                    {
                        Fields Champs = new Fields();
                        // The magic field is preferred over the stored id, and the stored id over
                        // %nil%.
                        var f = this._SequencePhoto.GetMagicField("no_sequencephoto");
                        if (f != null)
                        {
                            Champs.Add(f);
                        } 
                        else if (this._SequencePhoto["no_sequencephoto"] != null)
                        {
                            // The stored id is unboxed as long, so this column must hold a long
                            // value.
                            Champs.Add(new Field("no_sequencephoto", (long)this._SequencePhoto["no_sequencephoto"]));
                        }
                        else
                        {
                            Champs.Add(new Field("no_sequencephoto", "%nil%"));
                        }
                        //MAG_REPLACE_INTO: table|Datas_Champs|Nom_Cle|ReplaceUniqueMagic|MagicReplace
                        ins = new InsUpdateMagic(this._TableLien, Champs, this._NoRefLien.ToString());
                    }

                    Inst.Add(ins);
                }

                // The former slideshow is quarantined only when at most one critmod row still
                // refers to it; errors from this update are ignored.
                if (this._NoOLDSequencePhoto != null)
                {
                    // The old number is passed as a Field and fills both {0} placeholders of the
                    // condition.
                    InstructionUpdateWithCondition UpRef = new InstructionUpdateWithCondition("SequencePhoto", new Field[] { new Field("quarantaine", 1) }, "no_sequencephoto = '{0}' AND (SELECT count(*) FROM critmod WHERE no_sequencephoto = '{0}') <= 1", new Field[] { new Field("No_SequencePhoto", this._NoOLDSequencePhoto.Value) }, false);
                    UpRef.Erreur = false;
                    Inst.Add(UpRef);
                }

                // The whole batch goes out in one call with the object's priority and job types,
                // and the returned number is added to e.NoReturns.
                e.NoReturns.Add(e.ContexteMetier.SendToReplicateur(Inst, this.RepPriorities, this.JobTypes));
            };

            // Runs after the save, when deleted entries can be dropped from memory.
            this.EvApresSauvegarde += (object sender, ContexteMetierNoReturnsEventArgs e) =>
            {
                List<TClassTable> ClassTable2Remove = new List<TClassTable>();

                TClassTables Photos = this._SequencePhoto.GetTables("listesequencephoto");
                // Deleted photos are collected first and removed after the loop, as the collection
                // cannot change while it is enumerated.
                foreach (TClassTable ListePhoto in Photos)
                    if (ListePhoto.A_Supprimer)
                        ClassTable2Remove.Add(ListePhoto);

                if (ClassTable2Remove.Count > 0)
                    Photos.RemoveRange(ClassTable2Remove);

                // The entry list has changed, so the count is recomputed on the next CountPhoto.
                this._CacheCountPhoto = -1;
            };
        }

        /// <summary>
        /// Root row of the tree, set by NewClass; the accessors and edit methods all read it, so
        /// NewClass must have run before they are used.
        /// </summary>
        TClassTable _SequencePhoto;
        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            // A new tree invalidates any count taken from the previous one.
            this._SequencePhoto = new TClassTable(Parent, new Ref_SequencePhoto(), ContexteCMetier);
            this._CacheCountPhoto = -1;

            return new TClassTable[] { this._SequencePhoto };
        }

        //Renvoi True si on doit quitter la requête pour procéder au transfert
        protected override bool ConditionCoupureInstruction(Instructions InsTemp, Instruction InsEnCours, int ConditionCoupureInstruction)
        {
            // True splits the instruction batch before each photo instruction.
            return (InsEnCours.Table == "photo");
        }

        /// <summary>
        /// Example: PhotosSizeMax of 800 returns 800, while the default 0 returns
        /// DiaporamaInsertPhotoMaxSize from the parameters.
        /// </summary>
        public Int32 GetPhotoMaxSize()
        {
            // 0 means no size was set on this object, so the user parameter limit applies.
            if (this._PhotosSizeMax == 0)
                return this._ParamsValues.LocalComportement.DiaporamaInsertPhotoMaxSize;

            return this._PhotosSizeMax;
        }

        #region GetInfoSequencePhoto

        public string GetSequencePhotoNom()
        {
            return (string)this._SequencePhoto["nom"];
        }

        /// <summary>
        /// A slideshow that has not been saved has no number yet and reports 0.
        /// </summary>
        public long GetSequencePhotoNoSequencePhoto()
        {
            if (this._SequencePhoto["no_sequencephoto"] == null)
                return 0;
            
            return (long)this._SequencePhoto["no_sequencephoto"];
        }

        /// <summary>
        /// Returns only the normal, non-quarantined photos; a displayed photo marked for removal
        /// has its photo row deleted as a side effect.
        /// </summary>
        public List<Photo> GetPhotos()
        {
            List<Photo> Photos = new List<Photo>();

            // Only displayed entries are walked; quarantined photos are skipped whether marked for
            // deletion or not.
            foreach (TClassTable ListePhoto in this._SequencePhoto.GetTables("listesequencephoto").A_Afficher)
            {
                TClassTable DataPhoto = ListePhoto.GetTable("photo");
                if ((TypeQuarantaine)DataPhoto["quarantaine"] == TypeQuarantaine.Normal)
                {
                    if (!ListePhoto.A_Supprimer)
                    {
                        Photos.Add(new Photo(ListePhoto));
                    }
                    else
                    {
                        DataPhoto.Delete();
                    }
                }
            }

            return Photos;
        }

        /// <summary>
        /// No quarantine or deletion filter applies here; the entry is looked up by its magic
        /// number alone.
        /// </summary>
        public Photo GetPhoto(MagicNumber MagicPhoto)
        {
            return new Photo(this._SequencePhoto.GetTables("listesequencephoto")[MagicPhoto]);
        }

        /// <summary>
        /// Unlike GetPhotos, lists the numbers of all displayed entries, with no quarantine or
        /// deletion filter.
        /// </summary>
        public List<String> GetNoPhotos()
        {
            List<String> No_Photos = new List<String>();

            foreach (TClassTable ListePhoto in this._SequencePhoto.GetTables("listesequencephoto").A_Afficher)
            {
                TClassTable DataPhoto = ListePhoto.GetTable("photo");
                No_Photos.Add(DataPhoto["no_photo"].ToString());
            }

            return No_Photos;
        }

        /// <summary>
        /// -1 marks the cache stale; a value of 0 or more is the last computed count.
        /// </summary>
        private Int32 _CacheCountPhoto = -1;
        public int CountPhoto()
        {
            // A negative cache means stale; any add, delete, load or save resets it to -1, and a
            // failed count leaves it stale.
            if (this._CacheCountPhoto < 0)
            {
                Int32 CountPhoto = 0;

                try
                {
                    foreach (TClassTable ListePhoto in this._SequencePhoto.GetTables("listesequencephoto").A_Afficher)
                    {
                        // Counts the same entries that GetPhotos returns: displayed, not marked
                        // for deletion, and in normal quarantine state.
                        if (ListePhoto.A_Supprimer == false && (TypeQuarantaine)ListePhoto.GetTable("photo")["quarantaine"] == TypeQuarantaine.Normal)
                            CountPhoto++;
                    }

                    this._CacheCountPhoto = CountPhoto;
                }
                catch
                {
                    // Leaves the cache stale so the next call tries the count again.
                    this._CacheCountPhoto = -1;
                }
            }

            // The cache is never above zero when empty, so this returns 0 for both empty and
            // stale-after-error cases.
            return (this._CacheCountPhoto > 0 ? this._CacheCountPhoto : 0);
        }
        #endregion

        #region Ajout y Suppression Photos

        /// <summary>
        /// Adds an entry that points at an existing photo number; no image data is written here.
        /// </summary>
        public MagicNumber AddPhoto(Int64 No_Photo)
        {
            // MutexRead is the lock shared by every add and delete method, so edits to the entry
            // list do not interleave.
            lock (this.MutexRead)
            {
                TClassTable TPhoto = this._SequencePhoto.GetTables("listesequencephoto").AddNewClassTable();
                TPhoto["no_photo"] = No_Photo;

                this._CacheCountPhoto = -1;

                return TPhoto.MagicNumber;
            }
        }

        /// <summary>
        /// Adds an entry with no image; SetSequencePhotoPhoto can fill it later through the
        /// returned magic number.
        /// </summary>
        public MagicNumber AddPhoto()
        {
            lock (this.MutexRead)
            {
                TClassTable TPhoto = this._SequencePhoto.GetTables("listesequencephoto").AddNewClassTable();

                this._CacheCountPhoto = -1;

                return TPhoto.MagicNumber;
            }
        }

        public MagicNumber AddPhoto(String FileName)
        {
            lock (this.MutexRead)
            {
                // An empty file name adds nothing and returns null.
                if (FileName == "")
                    return null;

                try
                {
                    // The image read from the file is disposed as soon as AddPhoto returns.
                    using (Drawing.Image oImage = Drawing.Image.FromFile(FileName))
                    {
                        // C# locks are re-entrant, so the nested lock on MutexRead in
                        // AddPhoto(Image) does not block this thread.
                        return this.AddPhoto(oImage);
                    }
                }
                catch (OutOfMemoryException)
                {
                    // Image.FromFile throws OutOfMemoryException for a file whose image format is
                    // not recognized, which is mapped here to an incompatible file error.
                    throw new UEG_Exception(16777379, LoadPack.Translate("Fichier incompatible"));
                }
            }
        }

        public MagicNumber AddPhoto(Drawing.Image Photo)
        {
            lock (this.MutexRead)
            {
                TClassTables Photos = this._SequencePhoto.GetTables("listesequencephoto");
                TClassTable TPhoto = null;

                // In single-photo mode the last displayed entry is reused and its image replaced
                // instead of adding a row.
                if (OnePictureOnly)
                    foreach (TClassTable Ph in Photos.A_Afficher)
                    {
                        // The loop keeps the last displayed entry; with none displayed, TPhoto
                        // stays null and a new entry is added.
                        TPhoto = Ph;
                    }

                if (TPhoto == null)
                    TPhoto = Photos.AddNewClassTable();

                ((TPhoto)TPhoto.GetTable("photo")).SetImage(Photo, this.GetPhotoMaxSize());

                this._CacheCountPhoto = -1;

                return TPhoto.MagicNumber;
            }
        }

        /// <summary>
        /// Same entry choice as the image overload, but the given bytes and hash are stored as they
        /// are.
        /// </summary>
        public MagicNumber AddPhoto(String MD5, byte[] PhotoBytes)
        {
            lock (this.MutexRead)
            {
                TClassTables Photos = this._SequencePhoto.GetTables("listesequencephoto");
                TClassTable TPhoto = null;

                if (OnePictureOnly)
                    foreach (TClassTable Ph in Photos.A_Afficher)
                    {
                        TPhoto = Ph;
                    }

                if (TPhoto == null)
                    TPhoto = Photos.AddNewClassTable();

                ((TPhoto)TPhoto.GetTable("photo")).SetImage(MD5, PhotoBytes);

                this._CacheCountPhoto = -1;

                return TPhoto.MagicNumber;
            }
        }

        public void DeletePhoto(Int64 No_Photo)
        {
            lock (this.MutexRead)
            {
                // Stays null when no entry has the number, and then nothing is deleted.
                MagicNumber TPhoto = null;

                foreach (TClassTable ListePhoto in this._SequencePhoto.GetTables("listesequencephoto"))
                {
                    // Only the first entry with that number is deleted; an unsaved one has none.
                    if ((ListePhoto["no_photo"] as long?) == No_Photo)
                    {
                        TPhoto = ListePhoto.MagicNumber;
                        break;
                    }
                }

                if (TPhoto != null)
                {
                    // Deletion goes through the collection by magic number, the same path as the
                    // magic-number overload.
                    this._SequencePhoto.GetTables("listesequencephoto").Delete(TPhoto);
                    this._CacheCountPhoto = -1;
                }
            }
        }

        /// <summary>
        /// Deletes by magic number, which also reaches entries not yet saved.
        /// </summary>
        public void DeletePhoto(MagicNumber MagicListPhoto)
        {
            lock (this.MutexRead)
            {
                this._SequencePhoto.GetTables("listesequencephoto").Delete(MagicListPhoto);
                this._CacheCountPhoto = -1;
            }
        }

        /// <summary>
        /// If this leaves no kept entry, the next save's EvAvantSauvegarde deletes the slideshow
        /// itself.
        /// </summary>
        public void DeleteAllPhoto()
        {
            lock (this.MutexRead)
            {
                this._SequencePhoto.GetTables("listesequencephoto").Delete();
                this._CacheCountPhoto = -1;
            }
        }

        /// <summary>
        /// Marks the root for deletion; on save the linked record's no_sequencephoto is set to
        /// %nil% when a link is set.
        /// </summary>
        public void DeleleSequencePhoto()
        {
            lock (this.MutexRead)
            {
                this._SequencePhoto.Delete();
                this._CacheCountPhoto = -1;
            }
        }
        #endregion


        #region SetInfoSequencePhoto

        /// <summary>
        /// 0 by default, which makes GetPhotoMaxSize fall back to the parameter limit.
        /// </summary>
        private Int32 _PhotosSizeMax;
        public Int32 PhotosSizeMax
        {
            get { return _PhotosSizeMax; }
            set { _PhotosSizeMax = value; }
        }

        public void SetSequencePhotoNom(String Nom)
        {
            // Names are stored trimmed and lower-cased.
            _SequencePhoto["nom"] = Nom.Trim().ToLower();
        }

        public void SetSequencePhotoPhoto(MagicNumber MagicListPhoto, String FileName)
        {
            try
            {
                using (Drawing.Image oImage = Drawing.Image.FromFile(FileName))
                {
                    this.SetSequencePhotoPhoto(MagicListPhoto, oImage);
                }
            }
            catch (OutOfMemoryException)
            {
                throw new UEG_Exception(16777379, LoadPack.Translate("Fichier incompatible"));
            }
        }

        /// <summary>
        /// Replaces the image of an existing entry; the number of entries is unchanged, so the
        /// count cache is not reset.
        /// </summary>
        public void SetSequencePhotoPhoto(MagicNumber MagicListPhoto, Drawing.Image Photo)
        {
            (
                (TPhoto)this._SequencePhoto.GetTables("listesequencephoto")[MagicListPhoto].GetTable("photo")
            ).SetImage(Photo, this.GetPhotoMaxSize());
        }

        /// <summary>
        /// Moves the entry to Pos; the saved index is still renumbered by list order before saving.
        /// </summary>
        public void SetSequencePhotoPhotoPosition(MagicNumber MagicListPhoto, Int32 Pos, Boolean Fixe)
        {
            // Only the in-memory position changes here; EvAvantSauvegarde turns it into the saved
            // index.
            this._SequencePhoto.GetTables("listesequencephoto").SetTablePosition(MagicListPhoto, Pos, Fixe);
        }
        #endregion


        #region SetModeQuarantaine

        /// <summary>
        /// Set by EvAvantSauvegarde and read by EvApresSauvegardeAvantCommit to decide whether the
        /// whole list is replicated.
        /// </summary>
        bool _ModifOrdre;
        /// <summary>
        /// Number of a former slideshow to quarantine on save; null means none.
        /// </summary>
        private Int64? _NoOLDSequencePhoto = null;
        public void SetOldNoSequencePhoto(Int64? NoSequencePhoto)
        {
            this._NoOLDSequencePhoto = NoSequencePhoto;
        }

        public void SetOldNoSequencePhoto(String NoSequencePhoto)
        {
            // Empty or %nil% means there is no former slideshow to quarantine.
            if (NoSequencePhoto == "" || NoSequencePhoto == "%nil%")
            {
                // The cast selects the nullable overload, since a bare null would match both the
                // string and the Int64? overloads.
                this.SetOldNoSequencePhoto((Int64?)null);
            }
            else
                this.SetOldNoSequencePhoto(Convert.ToInt64(NoSequencePhoto));
        }

        /// <summary>
        /// _TableLien and _NoRefLien name the record whose no_sequencephoto column is updated on
        /// save; a _NoRefLien of 0 means no link update.
        /// </summary>
        string _TableLien = "";
        string _NomRefLien = "";
        Int64 _NoRefLien = 0;
        public void SetLien(string Table, string NomRef, Int64 NoRef)
        {
            this._TableLien = Table;
            this._NomRefLien = NomRef;
            this._NoRefLien = NoRef;
        }

        public void SetLien(string Table, string NomRef, string NoRef)
        {
            // Convert.ToInt64 throws FormatException when NoRef is not numeric.
            this.SetLien(Table, NomRef, Convert.ToInt64(NoRef));
        }
        #endregion


        #region LOAD
        /// <summary>
        /// Non-numeric input parses to 0, so only digits reach the SQL filter.
        /// </summary>
        static Int64 ToNoSequencePhoto(string No_SequencePhoto)
        {
            Int64 No;
            // TryParse leaves No at 0 when parsing fails; example: "12a" gives the filter
            // sequencephoto.no_sequencephoto = 0.
            Int64.TryParse(No_SequencePhoto, out No);
            return No;
        }

        public static MetierSequencePhoto LoadFromSequencePhoto(ContexteMetier Contexte, string No_SequencePhoto)
        {
            MetierSequencePhoto Metier = new MetierSequencePhoto(Contexte.UserParams);

            // Entries are ordered by index ascending, so the in-memory list order matches the
            // index written by EvAvantSauvegarde.
            Metier.Load(Contexte,
                new ChampWhere(MetierSequencePhoto.AliasSequencePhoto, String.Format("sequencephoto.no_sequencephoto = {0}", ToNoSequencePhoto(No_SequencePhoto)), "", ""),
                new ChampWhere("listesequencephoto", "", "listesequencephoto.index ASC", "")
            );

            return Metier;
        }

        public void Load(ContexteMetier Contexte, string No_SequencePhoto)
        {
            // Same filters as LoadFromSequencePhoto, applied to this existing object.
            base.Load(Contexte,
                new ChampWhere(MetierSequencePhoto.AliasSequencePhoto, String.Format("sequencephoto.no_sequencephoto = {0}", ToNoSequencePhoto(No_SequencePhoto)), "", ""),
                new ChampWhere("listesequencephoto", "", "listesequencephoto.index ASC", "")
            );
        }

        #endregion

        /// <summary>
        /// Copies only the normal photos, re-encoded through AddPhoto, and the name; ids and links
        /// are not copied.
        /// </summary>
        public MetierSequencePhoto Clone()
        {
            MetierSequencePhoto Metier = new MetierSequencePhoto(this._ParamsValues);

            foreach (Photo Ref in this.GetPhotos())
            {
                // Each photo is resized again with the clone's own size limit; the clone's
                // OnePictureOnly is false, so every photo becomes a separate entry.
                Metier.AddPhoto(Ref.Image);
            }

            Metier.SetSequencePhotoNom(this.GetSequencePhotoNom());

            return Metier;
        }

        /// <summary>
        /// No data checks are defined for this object; an empty list is returned.
        /// </summary>
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            return new List<Int32>();
        }

        private Int32 _PercentageLoad;
        private IParamsValues _ParamsValues;
        private Int32 _NbPhoto;
        private Int32 _CptPhoto;

        /// <summary>
        /// Example: 2 photo rows read out of 8 counted gives 25 percent.
        /// </summary>
        public Int32 PercentageLoad
        {
            get { return _PercentageLoad; }
        }

        public void SetRepPriorities(RepPriorities RepPriorities)
        {
            this.RepPriorities = RepPriorities;
        }

        /// <summary>
        /// Read-only view over one entry and its photo row, as returned by GetPhotos and GetPhoto.
        /// </summary>
        public class Photo
        {
            TPhoto _Photo;
            TClassTable _ListeSequencePhoto;

            public MagicNumber MagicRef 
            {
                get { return _ListeSequencePhoto.MagicNumber; }
            }

            internal Photo(TClassTable listesequencephoto)
            {
                _ListeSequencePhoto = listesequencephoto;
                _Photo = (TPhoto)listesequencephoto.GetTable("photo");
            }

            public String MD5
            {
                get
                {
                    return (string)_Photo["md5"];
                }
            }

            public Int32 Size
            {
                get
                {
                    // The stored size is unboxed as Int32, so the column must hold an Int32 value.
                    return (Int32)_Photo["size"];
                }
            }

            public String Data
            {
                get
                {
                    return (String)_Photo["data"];
                }
            }

            public Drawing.Image Image
            {
                get
                {
                    return _Photo.Image;
                }
            }

            public Int64 No_Photo
            {
                get
                {
                    // A photo not yet saved has no number and reports 0.
                    if (_Photo["no_photo"] == null)
                        return 0;

                    return (Int64)_Photo["no_photo"];
                }
            }

            public TypeQuarantaine Quarantaine
            {
                get
                {
                    return (TypeQuarantaine)_Photo["quarantaine"];
                }
            }
        }
    }
}
