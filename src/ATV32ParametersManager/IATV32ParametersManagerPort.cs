using ParametersManager.Architecture;

namespace ATV32ParametersManager
{
    /// <summary>
    /// The drive's parameters manager as the device services drive it during transfers.
    /// </summary>
    public interface IATV32ParametersManagerPort : IParametersManagerPort
    {
        bool DisableConsistency();
        void EnableConsistency();
        void DisableConfigurationUpdate(bool disable);
        void UpdateReadOnlyPropertyOfParameters();
        void UpdateGattingOffStatus();
    }
}
