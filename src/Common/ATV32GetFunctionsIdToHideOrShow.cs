/*
 * Reports which function identifiers a user interface should hide and which it should show, as a
 * synchronous service whose only argument is the connection phase. Only the SelfConnect phase
 * gives non-empty lists; any other phase returns two empty arrays.
 */
using ArchitectureLayer.Services;
using DD.SysDev.Architecture;

using DD.FM.Architecture;


namespace ATV32DriveV1DeviceServices.Common
{
    class ATV32GetFunctionsIdToHideOrShow : SynchronousService
    {
        private IDeviceBrick systemDevice;

        public ATV32GetFunctionsIdToHideOrShow(ArchitectureLayer.Architecture.IArchitectureElement serviceOwner)
            : base("GetFunctionsIdToHideOrShow", (IServiceOwner)serviceOwner)
        {
            this.systemDevice = (IDeviceBrick)serviceOwner;
        }

        protected override object[] DoExecute(params object[] arguments)
        {
            // arguments[0] must be an FdtDtmContextPhase: the cast throws on any other type, and
            // an empty argument array throws at the indexing.
            FdtDtmContextPhase context = (FdtDtmContextPhase)arguments[0];

            string[] functions_ids_to_hide = new string[0], functions_ids_to_show = new string[0];

            if (context == FdtDtmContextPhase.SelfConnect)
            {
                functions_ids_to_hide = new string[]{ "Factory Settings", "Configuration", "ExecuteATV32FactorySettingsService", "CustomizeATV32FactorySettingsService", "RestoreATV32ConfigurationService", "SaveATV32ConfigurationService"};
                functions_ids_to_show = new string[] { "SetFactorySettings", "SetMacroConfigurations" };
            }

            return new object[] { functions_ids_to_hide, functions_ids_to_show };
        }
    }
}
