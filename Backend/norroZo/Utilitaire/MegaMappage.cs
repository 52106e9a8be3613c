/*
 * Keeps two-way correspondences between 64-bit internal numbers and external strings, grouped by
 * named map and by category, in the tables mega_mappage_map, mega_mappage_category and
 * mega_mappage_item. MegaMappage finds or creates its map row, then hands out one shared
 * MegaMappageCategory per category name, creating that category's row when it is absent. Reads go
 * straight through SQLReader, while every insert or delete is sent as a RepJob to the replicator.
 * Each category answers lookups according to its mode, keeping a pair of dictionaries in step
 * under its own lock. Throughout, internal number 0 and a null external number both mean "no
 * mapping".
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using TemplateObjet.API;
using RepGestionBase;
using RepGestionSQL;
using RepGestionBase.Replication;

namespace norroZo.Utilitaire
{
    /// <summary>
    /// Pour stocker des correspondances 1:1 entre un no interne (int64) et un no externe string, par catégorie
    /// Mode Buffered (par défaut) : toute la catégorie est préchargée dans deux ConcurrentDictionary, l'un du no interne vers le no externe, l'autre du no externe vers le no interne
    /// Mode Cached : les correspondances lues sont gardées au fur et à mesure dans ces dictionnaires
    /// Mode Direct : lecture en base à chaque appel
    /// </summary>
    public class MegaMappage : IDisposable
    {
        /// <summary>
        /// Key of this map's mega_mappage_map row, either read or freshly inserted by the
        /// constructor; every category lookup is scoped by it.
        /// </summary>
        readonly ulong _NoInterne;

        public ulong MappageID { get { return _NoInterne; } }

		/// <summary>
		/// One category object per name, shared by every caller of GetCategory so that all of them
		/// see the same caches.
		/// </summary>
		readonly ConcurrentDictionary<string, MegaMappageCategory> _Categories = new ConcurrentDictionary<string, MegaMappageCategory>();

        MegaMappageMode _DefaultMode = MegaMappageMode.Buffered;
        /// <param name="mappageName">Vous pouvez être multiple ou const en fonction du code client</param>
        public MegaMappage (ContexteMetier ctx, string mappageName, MegaMappageMode defaultMode = MegaMappageMode.Buffered)
        {
            _DefaultMode = defaultMode;

            ulong no_interne = 0;
            // If no row matches the name, the callback never runs and no_interne stays 0, which
            // triggers the insert below.
            ctx.SQLReader("SELECT no_mega_mappage_map FROM mega_mappage_map WHERE nom = '" + FormatString.SqlEscape(mappageName) + "'", result =>
			{
                no_interne = System.Convert.ToUInt64(result.DataReader.GetInt64(0));
            });

            if (no_interne == 0)
			{
                InstructionInsert instruction = new InstructionInsert( "mega_mappage_map", new Field[] { new Field("nom", mappageName) });
                NoReturns retour = ctx.SendToReplicateur( new RepJob (instruction));

                // The key comes back from the replicator's reply instead of from a second SELECT.
                no_interne = System.Convert.ToUInt64(retour.ReturnNo_Interne("mega_mappage_map"));
            }

            _NoInterne = no_interne;
		}

        /// <summary>
        /// Drops each category's caches, then forgets the category objects. A later GetCategory
        /// builds new objects, and any object handed out earlier still works but is no longer
        /// tracked here.
        /// </summary>
        public void ResetCache()
		{
            foreach( MegaMappageCategory category in _Categories.Values )
			{
                // Free(null) takes the category lock without a context, so this call cannot be
                // cancelled.
                category.Free(null);
			}

            _Categories.Clear();
		}


        /// <param name="categoryName">Peut être chaine vide mais pas null</param>
        public MegaMappageCategory GetCategory(ContexteMetier ctx, string categoryName)
		{
            return GetCategory(ctx, categoryName, _DefaultMode);
        }

        /// <summary>
        /// Synchronized locks this MegaMappage instance for the whole call, so two threads asking
        /// for a new name cannot both insert a category row.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public MegaMappageCategory GetCategory(ContexteMetier ctx, string categoryName, MegaMappageMode mode)
        {
            MegaMappageCategory category;
            if ( ! _Categories.TryGetValue(categoryName, out category) )
            {
                ctx.SQLReader("SELECT no_mega_mappage_category FROM mega_mappage_category WHERE no_mega_mappage_map = " + _NoInterne + " AND nom = '" + FormatString.SqlEscape(categoryName) + "'", result =>
                {
                    // The category is always built with the map's default mode; the mode the
                    // caller requested is applied afterwards through ChangeMode.
                    category = new MegaMappageCategory(ctx, System.Convert.ToUInt64(result.DataReader.GetInt64(0)), categoryName, _DefaultMode);
                });

                if (category == null)
                {
                    InstructionInsert instruction = new InstructionInsert("mega_mappage_category", new Field[] { new Field("no_mega_mappage_map", _NoInterne.ToString()), new Field("nom", categoryName) });
                    NoReturns retour = ctx.SendToReplicateur(new RepJob( instruction));

                    category = new MegaMappageCategory(ctx, System.Convert.ToUInt64(retour.ReturnNo_Interne("mega_mappage_category")), categoryName, _DefaultMode);
                }

                if (category != null)
                {
                    _Categories.TryAdd(categoryName, category);
                }
            }

            if (category != null)
            {
                // This also runs for a category that already exists, so asking for a different
                // mode switches the single shared object for every holder. For example, Buffered
                // to Direct drops its caches.
                category.ChangeMode(ctx, mode);
            }

            return category;
		}

        public void Dispose()
        {
			foreach( MegaMappageCategory category in _Categories.Values )
			{
                category.Dispose();
			}
        }
    }

    /// <summary>
    /// One category's correspondences. Lookups take _SyncObj and then behave according to _Mode.
    /// Buffered loads every row of the category once. Cached remembers each pair it reads. Direct
    /// queries the table on every call.
    /// </summary>
    public class MegaMappageCategory : IDisposable
    {
        MegaMappageMode _Mode;

        readonly ulong _NoInterne;
        readonly string _CategoryName;
        public string CategoryName { get { return _CategoryName; } }


        /// <summary>
        /// Guards the creation, filling and clearing of the two caches, together with the table
        /// reads and writes made while they are in use.
        /// </summary>
        object _SyncObj = new object();

        /// <summary>
        /// The two caches are created together and set to null together, so one being null means
        /// the other is too; null means nothing is cached (Direct mode, before the first lookup, or
        /// after Free).
        /// </summary>
        ConcurrentDictionary<string, long> _CacheOut2In;
        ConcurrentDictionary<long, string> _CacheIn2Out;
        /// <summary>
        /// Held only in memory and unaffected by mode or Free; the code only ever writes it to this
        /// dictionary, never to the table.
        /// </summary>
        ConcurrentDictionary<long, object> _CacheCustomProperty = new ConcurrentDictionary<long, object>();

        public int MapCacheCount
        {
            get
            {
                int count = 0;
                // Copied to a local first because Free may set the field to null on another thread
                // between the test and the read.
                ConcurrentDictionary<long, string> cache = _CacheIn2Out;
                if (cache != null)
                {
                    count = cache.Count;
                }

                return count;
            }
        }

        public long MapCacheApproxSize
        {
            get
            {
                long count = 0;
                ConcurrentDictionary<long, string> cache = _CacheIn2Out;
                if (cache != null)
                {
                    foreach(KeyValuePair<long,string> item in cache)
					{
                        count += 8 + 8; // long + reference
                        // Example: a value of 5 chars adds 16 + 5 × 2 × 2 = 36 bytes.
                        count += item.Value.Length * 2 * 2; // N car x 2 bytes (chars utf16) x 2 (deux dictionnaires)
                    }
				}

                return count;
            }
        }

        public object GetCustomVolatilePropertyForNoInterne( ContexteMetier ctx, long no_interne)
		{
            // 0 is the "not mapped" value that Externe2Interne returns, so an unknown external
            // number yields null here.
            if (no_interne == 0)
			{
                return null;
			}

            object o;
            if ( _CacheCustomProperty.TryGetValue(no_interne, out o) )
			{
                return o;
			}

            return null;
		}

        /// <summary>
        /// Version de convenance qui ne devrait pas être appelée systématiquement dans des boucles
        /// </summary>
        public object GetCustomVolatilePropertyForNoExterne(ContexteMetier ctx, string no_externe)
		{
            return GetCustomVolatilePropertyForNoInterne(ctx, Externe2Interne( ctx, no_externe));
		}

        public void SetCustomVolatilePropertyForNoInterne ( ContexteMetier ctx, long no_interne, object propertyValue)
		{
            if (no_interne == 0)
			{
                return;
			}

            if (propertyValue != null)
			{
                // Replaces any earlier value for the same internal number.
                _CacheCustomProperty.AddOrUpdate(no_interne, propertyValue, (k,o) => { return propertyValue; });
            }
            else
			{
                // A null value removes the entry, so storing null and never having stored a value
                // read back the same way.
                _CacheCustomProperty.TryRemove(no_interne, out propertyValue);
			}
        }

        public void SetCustomVolatilePropertyForNoExterne( ContexteMetier ctx, string no_externe, object propertyValue)
		{
            SetCustomVolatilePropertyForNoInterne(ctx, Externe2Interne(ctx, no_externe), propertyValue);
		}

        public string Interne2Externe (ContexteMetier ctx, string no_interne)
        {
            if (no_interne == null)
            {
                return null;
            }

            // Convert.ToInt64 throws a FormatException on text that is not an integer; only null
            // is handled as "no mapping".
            return Interne2Externe(ctx, System.Convert.ToInt64(no_interne));
        }

        public string Interne2Externe(ContexteMetier ctx, long no_interne)
        {
            if (no_interne == 0)
            {
                return null;
            }

            string no_externe = null;

            ctx.ProgressTraitment.CancelableEnterMonitor(_SyncObj);
            try
            {
                if (_Mode == MegaMappageMode.Buffered)
                {
                    if (_CacheIn2Out == null)
                    {
                        // The first lookup on a Buffered category loads the whole category. After
                        // that, a miss returns null without querying the table, since every stored
                        // row is assumed to be loaded.
                        PreLoad(ctx);
                    }

                    if (_CacheIn2Out.TryGetValue(no_interne, out no_externe))
                    {
                        return no_externe;
                    }

                    // Returning inside the try still releases the monitor through the finally
                    // block.
                    return null;
                }

                if (_Mode == MegaMappageMode.Cached)
                {
                    if (_CacheIn2Out == null)
                    {
                        // Both dictionaries are created together to keep the invariant that they
                        // are null or non-null as a pair.
                        _CacheIn2Out = new ConcurrentDictionary<long, string>();
                        _CacheOut2In = new ConcurrentDictionary<string, long>();
                    }

                    if (_CacheIn2Out.TryGetValue(no_interne, out no_externe))
                    {
                        return no_externe;
                    }
                }

                // Reached in Cached mode on a miss, and always in Direct mode; if no row matches,
                // no_externe stays null.
                ctx.SQLReader("SELECT no_externe FROM mega_mappage_item WHERE no_mega_mappage_category = " + _NoInterne + " AND no_interne = " + no_interne, result =>
                {
                    no_externe = result.DataReader.GetString(0);
                });

                if (no_externe != null)
                {
                    // Only found pairs are cached, so an unknown number is queried again on each
                    // call.
                    if (_Mode == MegaMappageMode.Cached)
                    {
                        _CacheIn2Out.TryAdd(no_interne, no_externe);
                        _CacheOut2In.TryAdd(no_externe, no_interne);
                    }
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(_SyncObj);
            }

            return no_externe;
        }

        public long Externe2Interne(ContexteMetier ctx, string no_externe)
        {
            if (no_externe == null)
            {
                return 0;
            }

            long no_interne = 0;

            ctx.ProgressTraitment.CancelableEnterMonitor(_SyncObj);
            try
            {
                if (_Mode == MegaMappageMode.Buffered)
                {
                    if (_CacheOut2In == null)
                    {
                        // Same lazy full load as in Interne2Externe; either direction fills both
                        // dictionaries.
                        PreLoad(ctx);
                    }

                    if (_CacheOut2In.TryGetValue(no_externe, out no_interne))
                    {
                        return no_interne;
                    }

                    return 0;
                }


                if (_Mode == MegaMappageMode.Cached)
                {
                    if (_CacheOut2In == null)
                    {
                        _CacheIn2Out = new ConcurrentDictionary<long, string>();
                        _CacheOut2In = new ConcurrentDictionary<string, long>();
                    }

                    if (_CacheOut2In.TryGetValue(no_externe, out no_interne))
                    {
                        return no_interne;
                    }
                }

                ctx.SQLReader("SELECT no_interne FROM mega_mappage_item WHERE no_mega_mappage_category = " + _NoInterne + " AND no_externe = '" + FormatString.SqlEscape(no_externe) + "'", result =>
                {
                    no_interne = result.DataReader.GetInt64(0);
                });

                if (no_interne != 0)
                {
                    if (_Mode == MegaMappageMode.Cached)
                    {
                        _CacheIn2Out.TryAdd(no_interne, no_externe);
                        _CacheOut2In.TryAdd(no_externe, no_interne);
                    }
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(_SyncObj);
            }

            return no_interne;
        }

        /// <summary>
        /// Removes the pair from the caches, from the custom properties and from the table. Either
        /// number may be given; with both, modeOR chooses whether a row must match both or just one
        /// of them.
        /// </summary>
        public void Delete(ContexteMetier ctx, long no_interne, string no_externe = null, bool modeOR = false)
        {
            ctx.ProgressTraitment.CancelableEnterMonitor(_SyncObj);
            try
            {
                if (_CacheIn2Out != null)
                {
                    string raz;
                    long raz2;
                    // The external key to evict is looked up from the internal number, falling
                    // back to the given no_externe and then to "". ConcurrentDictionary rejects a
                    // null key, so "" stands in when neither is known. Example: Delete(ctx, 0,
                    // "ABC") looks up null for 0, evicts "ABC", and raz2 receives its internal
                    // number, say 42.
                    _CacheOut2In.TryRemove(Interne2Externe(ctx, no_interne) ?? no_externe ?? "", out raz2);
                    // When no_interne is 0, raz2 (42 in the example above) selects the reverse
                    // entry to evict.
                    _CacheIn2Out.TryRemove(no_interne != 0 ? no_interne : raz2, out raz);
                }

                // With internal number 0 this does nothing, so a property stored under the pair's
                // internal number stays when only no_externe is given.
                SetCustomVolatilePropertyForNoInterne(ctx, no_interne, null);

                InstructionDeleteWithCondition deleteCommand = null;
                if (no_interne != 0)
                {
                    if (no_externe == null)
                    {
                        deleteCommand = new InstructionDeleteWithCondition("mega_mappage_item", "no_mega_mappage_category = " + _NoInterne + " AND no_interne = " + no_interne);
                    }
                    else
                    {
                        deleteCommand = new InstructionDeleteWithCondition("mega_mappage_item", "no_mega_mappage_category = " + _NoInterne + " AND (no_interne = " + no_interne + " " + (modeOR ? "OR" : "AND") +  " no_externe = '" + FormatString.SqlEscape(no_externe) + "')" );
                    }
                }
                else if ( no_externe != null)
                {
                    deleteCommand = new InstructionDeleteWithCondition("mega_mappage_item", "no_mega_mappage_category = " + _NoInterne + " AND no_externe = '" + FormatString.SqlEscape(no_externe) + "'");
                }


                // When both numbers are missing, no statement is sent and only the cache steps
                // above have run.
                if (deleteCommand != null)
                {
                    ctx.SendToReplicateur(new RepJob( deleteCommand));
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(_SyncObj);
            }
        }

        public void Set(ContexteMetier ctx, long no_interne, string no_externe, object customVolatilePropertyValue = null)
        {
            if (no_externe == null)
            {
                return;
            }

            // The property is stored before the comparison below, so it is recorded even when the
            // mapping itself is unchanged.
            if (customVolatilePropertyValue != null)
            {
                SetCustomVolatilePropertyForNoInterne(ctx, no_interne, customVolatilePropertyValue);
            }

            // Called outside _SyncObj because it takes the lock itself. In Buffered mode this may
            // trigger the full load, in Direct mode it queries the table. An identical existing
            // pair sends nothing to the replicator.
            if (Interne2Externe(ctx, no_interne) == no_externe)
            {
                return;
            }

            ctx.ProgressTraitment.CancelableEnterMonitor(_SyncObj);
            try
            {
                if (_CacheIn2Out != null)
                {
                    // When the internal number already had an external one, the old reverse entry
                    // is removed. Example: remapping 7 from "A" to "B" removes "A" from
                    // _CacheOut2In, then the next line adds "B" → 7.
                    _CacheIn2Out.AddOrUpdate(no_interne, no_externe, (k, o) => { long raz; _CacheOut2In.TryRemove(o, out raz); return no_externe; } );
                    _CacheOut2In.AddOrUpdate(no_externe, no_interne, (k, o) => { return no_interne; } );
                }

                // A single replicated job carries category, internal and external numbers; the
                // caches above are only touched when they exist, so Direct mode skips them.
                Instruction addReplaceClone = new InstInsToUpdate("mega_mappage_item", new Field[] { new Field("no_mega_mappage_category", _NoInterne.ToString()), new Field("no_interne", no_interne.ToString()), new Field("no_externe", no_externe) });
                ctx.SendToReplicateur(new RepJob( addReplaceClone));
            }
            finally
            {
                System.Threading.Monitor.Exit(_SyncObj);
            }
        }

        /// <summary>
        /// Internal so that categories are only built by MegaMappage.GetCategory, after their row
        /// key is known.
        /// </summary>
        internal MegaMappageCategory(ContexteMetier ctx, ulong noInterne, string categoryName, MegaMappageMode mode)
        {
            _NoInterne = noInterne;
            _CategoryName = categoryName;
            _Mode = mode;
        }

        public void ChangeMode(ContexteMetier ctx, MegaMappageMode mode)
        {
            if (mode == _Mode)
            {
                return;
            }

            switch (mode)
            {
                // Direct and Buffered both discard current caches: Direct uses none, and Buffered
                // rebuilds a complete set on its next lookup. Cached keeps what is loaded, so a
                // switch from Buffered to Cached starts with the full set.
                case MegaMappageMode.Direct:
                case MegaMappageMode.Buffered:
                    Free(ctx); // flush les anciennes
					break;
                case MegaMappageMode.Cached:
                    break;
                default:
                    // Thrown before _Mode is assigned, so an unknown value leaves the category
                    // unchanged.
                    throw new NotSupportedException();

            }

            _Mode = mode;
        }

        public void PreLoad(ContexteMetier ctx)
        {
            ctx.ProgressTraitment.CancelableEnterMonitor(_SyncObj);
            try
            {
                // Returning early keeps repeated calls from reloading or duplicating; a reload
                // needs Free first.
                if (_CacheIn2Out != null)
                {
                    return;
                }

                _CacheIn2Out = new ConcurrentDictionary<long, string>();
                _CacheOut2In = new ConcurrentDictionary<string, long>();

                ctx.SQLReader("SELECT no_interne, no_externe FROM mega_mappage_item WHERE no_mega_mappage_category = " + _NoInterne, result =>
                {
                    long no_interne = result.DataReader.GetInt64(0);
                    string no_externe = result.DataReader.GetString(1);

                    // TryAdd keeps the first row read if a number appears twice in the table.
                    _CacheIn2Out.TryAdd(no_interne, no_externe);
                    _CacheOut2In.TryAdd(no_externe, no_interne);
                });
            }
            finally
            {
                System.Threading.Monitor.Exit(_SyncObj);
            }


        }

        public void Free(ContexteMetier ctx)
        {
            // Dispose and ResetCache have no context, so they use a plain Monitor.Enter, which
            // waits without the cancellation that the context's call offers.
            if (ctx == null)
            {
                System.Threading.Monitor.Enter(_SyncObj);
            }
            else
            {
                ctx.ProgressTraitment.CancelableEnterMonitor(_SyncObj);

            }

            try
            {
                // Only the two mapping caches are dropped; custom properties and _Mode stay, and
                // the next Buffered or Cached lookup recreates them.
                _CacheIn2Out = null;
                _CacheOut2In = null;
            }
            finally
            {
                System.Threading.Monitor.Exit(_SyncObj);
            }

        }

        /// <summary>
        /// Leaves the object usable, since a later lookup simply rebuilds the caches.
        /// </summary>
        public void Dispose()
        {
            Free(null);
        }
    }
}
