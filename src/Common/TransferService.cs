using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;

using ArchitectureLayer.Services;
using DD.FM.Architecture;
using DD.ProtMgr.Architecture;
using DD.SysDev.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;

using ATV32DriveV1DeviceServices.Upload;

namespace ATV32DriveV1DeviceServices.Common
{
    /// <summary>
    /// Base of the services that exchange with the drive: its connection, the opening of its file
    /// system, file and parameter transfers, and the model parameters those services use.
    /// </summary>
    public abstract class TransferService : SynchronousService
    {
        protected const string MODBUS_SL_ID = "ModbusSL";
        private const string PROGRESS_PATH = "MDL#Environment|CFG#DTMStatusBar|PRM#ProgressAction_Area|ATB#progressBar.Value";
        private const string FUNCTIONS_PATH = "{0}#FunctionModule#FunctionModule.DD.UserFunctions";
        private const string VALUE = "Value";
        private const string MB_ADDRESS = "mbAddress";
        private const byte IDENTIFICATION_OBJECT = 0x80;
        /// <summary>
        /// The most addresses one non-consecutive read may carry.
        /// </summary>
        private const int MAX_ADDRESSES_PER_REQUEST = 16;

        protected DeviceBrick systemDeviceBrick;
        protected IModel deviceModel;
        protected IProtocolsManagerPort protocolsManager;
        protected IOCConnection iocConnection;
        protected ResourceManager resources;
        protected object[] ConnectionId;
        protected IAttribute i_ucStatus;

        protected IParameter cnfsParam, chmParam, cnf1Param, cnf2Param, cgtyParam, bnsParameter;
        protected IGroup fastChannelsGroup, fastTriggersGroup, fastCapturedDatasGroup;
        protected IParameter ftbaParameter, foptParameter, fvl1Parameter, fvl2Parameter, fms1Parameter, fms2Parameter,
            ftdyParameter, fcmdParameter, ftflParameter, fc1lParameter, fc2lParameter, fc3lParameter, fc4lParameter,
            sc1lParameter, sc2lParameter, sc3lParameter, sc4lParameter, fctlParameter, sctlParameter,
            fv1lParameter, fv2lParameter, fv3lParameter;
        protected Dictionary<short, double> samplingRateValues, samplingFilterValues;
        protected Dictionary<int, double> samplingDelayValues;
        protected IConfiguration unitConfiguration;

        protected TransferService(string serviceId, IDeviceBrick serviceOwner)
            : base(serviceId, serviceOwner)
        {
            systemDeviceBrick = (DeviceBrick)serviceOwner;
            deviceModel = systemDeviceBrick.ParametersManager.GetModel("DeviceParameters");
            protocolsManager = systemDeviceBrick.ProtocolsManager;
            iocConnection = new IOCConnection(systemDeviceBrick, protocolsManager);
            resources = ATV32DriveV1DeviceServices.Properties.Resources.ResourceManager;
        }

        /// <summary>
        /// Resolves the RAM parameters, scope groups, sampling tables and units of the model.
        /// </summary>
        public override bool BeforeExecute()
        {
            IConfiguration ram = deviceModel.GetConfiguration("RAM");
            cnfsParam = ram.GetParameter("CNFS");
            chmParam = ram.GetParameter("CHM");
            cnf1Param = ram.GetParameter("CNF1");
            cnf2Param = ram.GetParameter("CNF2");
            cgtyParam = ram.GetParameter("CGTY");
            bnsParameter = ram.GetParameter("BNS");
            ftbaParameter = ram.GetParameter("FTBA");
            foptParameter = ram.GetParameter("FOPT");
            fvl1Parameter = ram.GetParameter("FVL1");
            fvl2Parameter = ram.GetParameter("FVL2");
            fms1Parameter = ram.GetParameter("FMS1");
            fms2Parameter = ram.GetParameter("FMS2");
            ftdyParameter = ram.GetParameter("FTDY");
            fcmdParameter = ram.GetParameter("FCMD");
            ftflParameter = ram.GetParameter("FTFL");
            fc1lParameter = ram.GetParameter("FC1L");
            fc2lParameter = ram.GetParameter("FC2L");
            fc3lParameter = ram.GetParameter("FC3L");
            fc4lParameter = ram.GetParameter("FC4L");
            sc1lParameter = ram.GetParameter("SC1L");
            sc2lParameter = ram.GetParameter("SC2L");
            sc3lParameter = ram.GetParameter("SC3L");
            sc4lParameter = ram.GetParameter("SC4L");
            fctlParameter = ram.GetParameter("FCTL");
            sctlParameter = ram.GetParameter("SCTL");
            fv1lParameter = ram.GetParameter("FV1L");
            fv2lParameter = ram.GetParameter("FV2L");
            fv3lParameter = ram.GetParameter("FV3L");
            fastChannelsGroup = deviceModel.GetGroup("FastChannelsGroup");
            fastTriggersGroup = deviceModel.GetGroup("FastTriggersGroup");
            fastCapturedDatasGroup = deviceModel.GetGroup("FastCapturedDatasGroup");
            samplingRateValues = SamplingValues("Rate").ToDictionary(v => (short)v.Key, v => v.Value);
            samplingFilterValues = SamplingValues("Filter").ToDictionary(v => (short)v.Key, v => v.Value);
            samplingDelayValues = SamplingValues("Delay");
            unitConfiguration = deviceModel.GetConfiguration("Units");
            return base.BeforeExecute();
        }

        /// <summary>
        /// The values of a scope sampling table by index.
        /// </summary>
        private Dictionary<int, double> SamplingValues(string table)
        {
            string values = deviceModel.GetConfiguration("ScopeSampling").GetParameter(table).GetAttribute("Values").AsString();
            return values.Split(',').Select((v, i) => new { i, v })
                .ToDictionary(e => e.i, e => double.Parse(e.v, CultureInfo.InvariantCulture));
        }

        protected bool Connect()
        {
            return iocConnection.Connect();
        }

        protected void Disconnect()
        {
            iocConnection.Disconnect();
        }

        /// <summary>
        /// The drive's identification object, which the file system is opened on.
        /// </summary>
        protected IList<DeviceId> ComputeDeviceId()
        {
            IList<DeviceId> ids = new List<DeviceId>();
            object[] result = protocolsManager.ExecuteCommunicationService("ReadIdentificationObject", (byte)1, (byte)0, "ReadObjectAction", IDENTIFICATION_OBJECT, (byte)1);
            if (Succeeded(result))
            {
                ids.Add(new DeviceId((byte[])((object[])result[1])[1]));
            }
            return ids;
        }

        protected bool OpenSystemForDownload(IList<DeviceId> deviceIds, byte deviceAddress, string actionId)
        {
            byte[] identification = deviceIds.Count > 0 ? deviceIds[0].Identification : new byte[0];
            return Succeeded(protocolsManager.ExecuteCommunicationService("OpenSystem", deviceAddress, actionId, true, identification));
        }

        /// <summary>
        /// Returns the drive's answer, or null when the file system could not be opened.
        /// </summary>
        protected object[] OpenSystemForUpload(string actionId)
        {
            object[] result = protocolsManager.ExecuteCommunicationService("OpenSystem", (byte)1, actionId, false, null);
            return Succeeded(result) ? result : null;
        }

        protected void CloseSystem(string actionId)
        {
            protocolsManager.ExecuteCommunicationService("CloseSystem", (byte)1, actionId);
        }

        protected bool DownloadFile(byte deviceAddress, string actionId, FileId fileId, byte[] data)
        {
            return Succeeded(protocolsManager.ExecuteCommunicationService("WriteFile", deviceAddress, actionId, fileId.Bytes, data));
        }

        /// <summary>
        /// Returns the file's content, or null when it could not be read.
        /// </summary>
        protected byte[] UploadFile(byte deviceAddress, FileId fileId, string actionId)
        {
            object[] result = protocolsManager.ExecuteCommunicationService("ReadFile", deviceAddress, actionId, fileId.Bytes);
            return Succeeded(result) ? (byte[])result[1] : null;
        }

        /// <summary>
        /// The drive's files, or null when its list could not be read.
        /// </summary>
        protected IList<FileId> GetListOfFiles(byte deviceAddress, string actionId)
        {
            object[] result = protocolsManager.ExecuteCommunicationService("ReadFileList", deviceAddress, actionId);
            if (!Succeeded(result))
            {
                return null;
            }
            byte[] list = (byte[])result[1];
            IList<FileId> files = new List<FileId>();
            for (int offset = 0; offset + 4 <= list.Length; offset += 4)
            {
                FileId file = new FileId();
                file.FromBuffer(list, offset);
                files.Add(file);
            }
            return files;
        }

        /// <summary>
        /// The second byte of a file id names the configuration whose copy it is: 1 to 3 for
        /// configurations 0 to 2, 0 for a file of the drive as a whole.
        /// </summary>
        protected CONFID GetFileConfId(FileId fileId)
        {
            byte configuration = fileId.Bytes[1];
            return configuration >= 1 && configuration <= 3 ? (CONFID)(configuration - 1) : CONFID.NONE;
        }

        /// <summary>
        /// One configuration only: no logic input switches to configuration 1 or 2.
        /// </summary>
        protected bool IsInOneConffMode()
        {
            return cnf1Param.GetAttribute(VALUE).AsString() == "NO" && cnf2Param.GetAttribute(VALUE).AsString() == "NO";
        }

        /// <summary>
        /// The copy of a file that belongs to the given configuration, or null when the model has none.
        /// </summary>
        protected FileId GetAssociatedActiveConf(FileId activeConfFile, byte activeConfId, string fileVersion)
        {
            byte[] bytes = activeConfFile.Bytes;
            bytes[1] = (byte)(activeConfId + 1);
            FileId associated = new FileId();
            associated.FromBuffer(bytes, 0);
            return deviceModel.FileExists(associated.ToString(), fileVersion) ? associated : null;
        }

        /// <summary>
        /// Reads the parameters from the drive into their Value; element 0 is the success.
        /// </summary>
        protected object[] ReadNonConsecutiveParameters(IList<IParameter> parameters, string actionId)
        {
            IDictionary<IParameter, ushort> values = ReadValues(parameters, actionId);
            if (values == null)
            {
                return new object[] { false };
            }
            foreach (KeyValuePair<IParameter, ushort> value in values)
            {
                value.Key.GetAttribute(VALUE).ChangeFrom(this, value.Value);
            }
            return new object[] { true };
        }

        /// <summary>
        /// Reads the parameters' raw values from the drive, by parameter id, without changing the model.
        /// </summary>
        protected object[] ReadNonConsecutiveParametersValue(IList<IParameter> parameters, string actionId)
        {
            IDictionary<IParameter, ushort> values = ReadValues(parameters, actionId);
            if (values == null)
            {
                return new object[] { false, null };
            }
            return new object[] { true, values.ToDictionary(v => v.Key.Id, v => v.Value) };
        }

        /// <summary>
        /// Reads every parameter that has a Modbus address, in requests of at most
        /// MAX_ADDRESSES_PER_REQUEST addresses; null when a request fails.
        /// </summary>
        private IDictionary<IParameter, ushort> ReadValues(IList<IParameter> parameters, string actionId)
        {
            Dictionary<IParameter, ushort> values = new Dictionary<IParameter, ushort>();
            ParamsAddresses request = null;
            foreach (IParameter parameter in parameters.Where(p => p != null && p.GetAttribute(MB_ADDRESS) != null).Distinct())
            {
                ushort address = ushort.Parse(parameter.GetAttribute(MB_ADDRESS).AsString());
                if (request == null || !request.AddOneParameterIfPossible(parameter, address))
                {
                    if (request != null && !Read(request, values, actionId))
                    {
                        return null;
                    }
                    request = new ParamsAddresses(new ushort[MAX_ADDRESSES_PER_REQUEST], new IParameter[MAX_ADDRESSES_PER_REQUEST], MAX_ADDRESSES_PER_REQUEST);
                    request.AddOneParameterIfPossible(parameter, address);
                }
            }
            return request == null || Read(request, values, actionId) ? values : null;
        }

        private bool Read(ParamsAddresses request, IDictionary<IParameter, ushort> values, string actionId)
        {
            List<int> cells = Enumerable.Range(0, request.Addresses.Length).Where(i => request.GetParameter(i) != null).ToList();
            object[] result = protocolsManager.ExecuteCommunicationService("ReadNonConsecutiveObjects", (byte)1, actionId, cells.Select(i => request.Addresses[i]).ToArray());
            if (!Succeeded(result))
            {
                return false;
            }
            ushort[] read = (ushort[])result[1];
            for (int i = 0; i < cells.Count; i++)
            {
                values[request.GetParameter(cells[i])] = read[i];
            }
            return true;
        }

        /// <summary>
        /// Writes the parameter's Value to the drive with the object write.
        /// </summary>
        protected bool WriteParameter(IParameter parameter)
        {
            IAttribute address = parameter.GetAttribute(MB_ADDRESS);
            if (address == null)
            {
                return false;
            }
            ushort value = unchecked((ushort)Convert.ToInt64(parameter.GetAttribute(VALUE).AsObject()));
            return Succeeded(protocolsManager.ExecuteCommunicationService("IocWriteObject", uint.Parse(address.AsString()), (byte)1,
                new[] { (byte)(value >> 8), (byte)value }, (byte)1, (byte)0, "WriteParameter"));
        }

        /// <summary>
        /// Moves the status bar's progress to current out of total; (null, 0, 0) resets it.
        /// </summary>
        protected void NotifyProgress(string description, uint total, uint current)
        {
            systemDeviceBrick.ExtraDataParametersManager.GetAttribute(PROGRESS_PATH).ChangeFrom(this, total == 0 ? 0 : current * 100 / total);
        }

        protected object[] DisplayModalDialogBox(string guiId, bool modal, params object[] arguments)
        {
            FunctionsManagerBrick functions = kernel.ElementsProvider.GetElement<FunctionsManagerBrick>(string.Format(FUNCTIONS_PATH, kernel.DomainId));
            return functions == null ? null : functions.DisplayModalDialogBox(guiId, modal, arguments);
        }

        private static bool Succeeded(object[] result)
        {
            return result != null && result.Length > 0 && (bool)result[0];
        }
    }
}
