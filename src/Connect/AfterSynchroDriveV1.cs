using System;
using DD.ProtMgr.Architecture;
using DD.SysDev.Architecture;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Model;
using ArchitectureLayer.Services;
using ATV32ParametersManager;

namespace ATV32DriveV1DeviceServices.Connect
{
    /// <summary>
    /// Cette classe est une action lancée par le réducteur d'état après que l'échange physique
    /// ait été effectué. Elle permet de verrouiller les protections si nécessaire, déconnecter le protocole actif, ...
    /// </summary>
    internal class AfterSynchroDriveV1 : SynchronousService
    {
        private const string SERVICE_ID = "AfterConnectedMode";

        private readonly IDeviceBrick currentDevice = null;
        private IModel deviceModel = null;
        private readonly IProtocolsManagerPort protocolsManager = null;

        public AfterSynchroDriveV1(IServiceOwner serviceOwner) : base(SERVICE_ID, serviceOwner)
        {
            //par construction ATV32 Prog device, obligation
            currentDevice = (IDeviceBrick)serviceOwner;
            // The owner must implement IDeviceBrick; any other owner makes this cast throw
            // InvalidCastException when the service is constructed.
            protocolsManager = currentDevice.ProtocolsManager;
            // The model may be null; the FBST write below is then skipped.
            deviceModel = currentDevice.ParametersManager.GetModel("DeviceParameters");
        }

        protected override object[] DoExecute(params object[] arguments)
        {

            //Mise à jour des attributs liés à la machine d'état affichée en permanence sur le
            //logiciel Temperature suivant la mise à jour de l'automate d'état du variateur

            // 1) Récupération du composant Parameters du produit racine
            ParametersManagerBrick deviceComponent = (kernel.ElementsProvider.GetElement<ParametersManagerBrick>(kernel.DomainId + "#SystemDeviceModule#SystemDeviceModule.CD.ExtraData.ParameterModel"));

            // 2) Mise à jour de l'attribut ConnexionStatus suivant les infos données par l'automate d'état du variateur
            //État d'initialisation en mode lecture
            string conStatusURI = "MDL#Environment" + "|CFG#ApplicativeStates" + "|PRM#ConnexionStatus" + "|ATB#value";
            // Status is set to 3 before any other step and back to 0 only at the end, so
            // everything in between runs under status 3.
            IAttribute connexionStatus = (IAttribute)deviceComponent.GetElement(conStatusURI);

            //Moteur en fonctionnement
            string motorRunningURI = "MDL#Environment" + "|CFG#DeviceStates" + "|PRM#MotorRunning" + "|ATB#value";
            IAttribute motorRunning = (IAttribute)deviceComponent.GetElement(motorRunningURI);

            //Injection de courant en cours
            string currentInject_URI = "MDL#Environment" + "|CFG#DeviceStates" + "|PRM#CurrentInjection" + "|ATB#value";
            IAttribute currentInject = (IAttribute)deviceComponent.GetElement(currentInject_URI);

            //Etat de pilotage local du variateur
            string localFOrceActif_URI = "MDL#Environment" + "|CFG#ATVCommandState" + "|PRM#State_LocalForcingActive" + "|ATB#command.state";
            IAttribute localForcActif = (IAttribute)deviceComponent.GetElement(localFOrceActif_URI);

            //initialise le paramètre ConnexionStatus avec la valeur 3 correspondant à l'état d'initialisation en mode lecture
            connexionStatus.ChangeFrom(this, (uint)3);

            //initialise le paramètre Pilotage local à state = 0 ==> variateur en pilotage dist
            localForcActif.ChangeFrom(this, false);

            // Relocking runs while the active protocol is still connected; the disconnect only
            // follows it.
            ProtectionRelock(currentDevice);

            object[] beforeCommunicationClosureAnswers = null;
            // With no active protocol, Disconnect is not called and the answers stay null.
            if (protocolsManager.GetActiveProtocol() != null)
            {
                beforeCommunicationClosureAnswers = protocolsManager.Disconnect(new object[0]); // déconnexion du protocole
            }
            IATV32ParametersManagerPort atv32Parameters = currentDevice.ParametersManager as IATV32ParametersManagerPort;

            //Gestion du champ read only
            atv32Parameters.UpdateReadOnlyPropertyOfParameters();

            // gestion de l'allumage du message Gatting sur l'IHM SimplyStart ou Multiloader
            if ((motorRunning.AsBoolean()) || (currentInject.AsBoolean()))
            {
                //le moteur est en fonctionnement => on force l'affichage du message
                //on force affichage Gatting
                if (deviceModel != null)
                {
                    // Only the final Value attribute is checked for null; the configuration and
                    // parameter lookups are used as returned.
                    IAttribute fbstValue = deviceModel.GetConfiguration("RAM").GetParameter("FBST").GetAttribute("Value");
                    if (fbstValue != null)
                    {
                        fbstValue.ChangeFrom(this, 2);
                    }
                }

                // Both flags were read for the test above, so they are cleared together even when
                // only one was set.
                motorRunning.ChangeFrom(this, false);
                currentInject.ChangeFrom(this, false);

                atv32Parameters.UpdateGattingOffStatus();
            }

            //écriture de l'attribut connexionStatus avec 0 pour revenir à l'état normal du Temperature (blocage des écritures vers le variateur)
            connexionStatus.ChangeFrom(this, (uint)0);

            // Always an empty array, never null.
            return new object[0];
        }


        /// <summary>
        /// Depth-first walk: each device is relocked before its sub-devices, and a device without
        /// the ATV32ProtectionRelock service is passed over while its sub-devices are still
        /// visited.
        /// </summary>
        private void ProtectionRelock(IDeviceBrick device)
        {
            if (device.SynchronousServiceExists("ATV32ProtectionRelock"))
            {
                device.ExecuteSynchronousDeviceService("ATV32ProtectionRelock", null);
            }
            
            // Descente sur les sous devices
            foreach (IDeviceBrick subDevice in device.SubDevices.Values)
            {
                ProtectionRelock(subDevice);
            }
        }

        private delegate object[] ExecSyncService(string serviceId, params object[] arguments);

    }
}
