// Stand-in for the host's protocols manager: the active protocol, a reentrant lock, a time-out flag
// and the connections (an exclusive one is closed only by a disconnect naming its link);
// communication services go to the simulated drive.
using System.Threading;

namespace DD.ProtMgr.Architecture
{
    public interface IProtocolsManagerPort
    {
        string GetActiveProtocol();
        string GetWorkingPhysicalProtocol();
        string CurrentPhysicalProtocolId { get; }
        object[] GetUserConnectionInfoAsObjects();
        object[] Connect();
        object[] Connect(bool exclusive, object[] connectionInfo);
        object[] Disconnect();
        object[] Disconnect(byte localAddress);
        object[] Disconnect(object[] arguments);
        object[] Disconnect(bool exclusive, object[] connectionInfo);
        bool LockProtocol();
        void ReleaseProtocolLock();
        bool IsInTimeout();
        object[] ExecuteCommunicationService(string serviceId, params object[] arguments);
    }
}

namespace HostStandIn
{
    public class ProtocolsManager : DD.ProtMgr.Architecture.IProtocolsManagerPort
    {
        private const byte LocalAddress = 0x10;
        private readonly SimulatedDrive drive;
        private Thread lockOwner;
        private int lockCount;
        private object exclusiveLink;

        public ProtocolsManager(SimulatedDrive drive)
        {
            this.drive = drive;
            ActiveProtocol = "IOC";
            PhysicalProtocol = "ModbusTCP";
        }

        public string ActiveProtocol { get; set; }
        public string PhysicalProtocol { get; set; }
        public bool InTimeout { get; set; }
        public int Connections { get; private set; }
        /// <summary>The link the user chose (its first element), or null when none.</summary>
        public object[] UserConnectionInfo = { (byte)1 };

        public string GetActiveProtocol() { return ActiveProtocol; }
        public string GetWorkingPhysicalProtocol() { return PhysicalProtocol; }
        public string CurrentPhysicalProtocolId { get { return PhysicalProtocol; } }
        public object[] GetUserConnectionInfoAsObjects() { return UserConnectionInfo; }

        public object[] Connect()
        {
            if (InTimeout)
            {
                return new object[] { false, "time-out" };
            }
            Connections++;
            return new object[] { true, LocalAddress };
        }

        public object[] Connect(bool exclusive, object[] connectionInfo)
        {
            exclusiveLink = connectionInfo[0];
            return Connect();
        }

        public object[] Disconnect()
        {
            if (Connections > 0)
            {
                Connections--;
            }
            return new object[] { (byte)0 };
        }

        public object[] Disconnect(byte localAddress) { return Disconnect(); }
        public object[] Disconnect(object[] arguments) { return Disconnect(); }
        public object[] Disconnect(bool exclusive, object[] connectionInfo)
        {
            return Equals(connectionInfo[0], exclusiveLink) ? Disconnect() : new object[] { false, "no connection on " + connectionInfo[0] };
        }

        public bool LockProtocol()
        {
            lock (this)
            {
                if (lockOwner != null && lockOwner != Thread.CurrentThread)
                {
                    return false;
                }
                lockOwner = Thread.CurrentThread;
                lockCount++;
                return true;
            }
        }

        public void ReleaseProtocolLock()
        {
            lock (this)
            {
                if (lockOwner == Thread.CurrentThread && --lockCount == 0)
                {
                    lockOwner = null;
                }
            }
        }

        public bool IsInTimeout() { return InTimeout; }

        public object[] ExecuteCommunicationService(string serviceId, params object[] arguments)
        {
            if (InTimeout)
            {
                return new object[] { false, "time-out" };
            }
            return drive.Execute(serviceId, arguments);
        }
    }
}
