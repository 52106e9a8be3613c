/*
 * Holds the description of a cron task to launch (label, plugin, entry, options, configuration and
 * report recipient) as an XML-serializable object, and wraps it into a network query packet.
 */
using System;
using System.Xml.Serialization;
using RepGestionBase.Utilitaire.TacheCron;

namespace norroZo.Utilitaire
{
    public class CronTacheLaunchArgs : TemplateObjet.SerializableXml<CronTacheLaunchArgs>
    {
        public CronTabOptions Flags;
        public string Libelle = "";
        public string PluginName = "";
        public string EntryName = "";
        public string ConfigurationString = "";
        public string SendReportTo = "";

        public CronTacheLaunchArgs() { }

        public CronTacheLaunchArgs(string Libelle, string PluginName, string EntryName, CronTabOptions Options, string Configuration, string SendReportTo = "")
        {
            this.Libelle = Libelle;
            this.PluginName = PluginName;
            this.EntryName = EntryName;
            this.Flags = Options;

            this.ConfigurationString = Configuration;
            this.SendReportTo = SendReportTo;
        }

        /// <summary>
        /// Uses the type's full name as EntryName and leaves SendReportTo empty.
        /// </summary>
        public CronTacheLaunchArgs(string Libelle, string PluginName, Type TypeOfEntry, CronTabOptions Options, string Configuration)
            : this(Libelle, PluginName, TypeOfEntry.FullName, Options, Configuration) { }
        

        public NetworkLayer.Comm.VNWPacket GetQuery()
        {
            // The command text is fixed and the payload is this object's XML.
            return NetworkLayer.Comm.VNWPacket.BuildQuery("LAUNCHCRON new", this.ToXml());
        }
    }
}
