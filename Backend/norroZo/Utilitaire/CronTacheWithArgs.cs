/*
 * Gives a cron task a typed configuration that is read and written as XML through the Config
 * string.
 */
using System;
using RepGestionBase.Utilitaire.TacheCron;
using System.Xml.Serialization;
using TemplateObjet;

namespace norroZo.Utilitaire
{
    public abstract class CronTacheWithArgs<TypeConf> : CronTache
        where TypeConf : SerializableXml<TypeConf>, new()
    {
        protected TypeConf _Configuration;

        public override String Config
        {
            get
            {
                return _Configuration.ToXml();
            }
            set
            {
                // An empty string yields a default-constructed configuration instead of being
                // parsed.
                if (value.Length > 0)
                    _Configuration = SerializableXml<TypeConf>.LoadFromXML(value);
                else
                    _Configuration = new TypeConf();
            }
        }
    }
}
