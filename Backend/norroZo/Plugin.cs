/*
 * Declares the plugin named core.System, which has no entries. At initialization it lets
 * IMail.UMessage be serialized as a RepQueuedWork subtype and registers five UMessage processing
 * handlers. It also adds one administrator-level boolean option to the parameter set.
 */
using System;

using RepCommon;
using LoadResources;
using PlugIns;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace norroZo
{
    public class Plugin : PlugIns.Plugin
    {
        protected override string GetName()
        {
            return "core.System";
        }
        protected override PluginEntry[] GetEntries()
        {
            return new PluginEntry[0];
        }      
        protected override void OnInitialization()
        {
            // The base initialization runs before the message types and handlers are registered.
            base.OnInitialization();
            // Adds UMessage as an inheritance of RepQueuedWork for XML serialization, so queued
            // work can hold messages of this type.
            SerializableXml<RepQueuedWork>.AddInheritance(typeof(IMail.UMessage));
            IMail.UMessage.RegisterProcessingHandler(new IMail.UMessageIMSG(), false);
            IMail.UMessage.RegisterProcessingHandler(new IMail.UMessageMAIL(), false);
            IMail.UMessage.RegisterProcessingHandler(new IMail.UMessageFTP(), false);
            IMail.UMessage.RegisterProcessingHandler(new IMail.UMessageFILE(), false);
            IMail.UMessage.RegisterProcessingHandler(new IMail.UMessageSMS(), false);
        }

        public override void SetParamsList(ParamsSet Params)
        {
            base.SetParamsList(Params);
            
            // REMOTE_CONFIGURATION sits under OptionsGenerales, defaults to true, and both its
            // label and help text pass through LoadPack.Translate.
            Params.AddParam(new Param( 
                "OptionsGenerales", "REMOTE_CONFIGURATION",
                LoadPack.Translate("Configurer le logiciel automatiquement depuis ZALVAREN Informatique"), 
                ParamType.BooleanChoice /* Type of input */, true /* default value */, 
                ParamLocation.Administrator /* The administrator can only configure this parameter */,
                LoadPack.Translate("Quand cette option est cochée, votre logiciel se configure tout seul grâce aux informations que vous avez communiqué à nos consultants.")));
        }
    }
}
