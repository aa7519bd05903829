using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace QuikLauncher.QuikLauncherService
{
    /// <summary>
    /// The broker's route service.
    /// </summary>
    [ServiceContract(Namespace = "http://tempuri.org/", ConfigurationName = "QuikLauncherService.IQuikLauncherService")]
    public interface IQuikLauncherService
    {
        [OperationContract(Action = "http://tempuri.org/IQuikLauncherService/GetIPData", ReplyAction = "http://tempuri.org/IQuikLauncherService/GetIPDataResponse")]
        IPDataSet GetIPData();

        [OperationContract(Action = "http://tempuri.org/IQuikLauncherService/LogEvent", ReplyAction = "http://tempuri.org/IQuikLauncherService/LogEventResponse")]
        void LogEvent(string layer, string message, string parameters, string data);
    }

    public class QuikLauncherServiceClient : ClientBase<IQuikLauncherService>, IQuikLauncherService
    {
        public QuikLauncherServiceClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public IPDataSet GetIPData()
        {
            return Channel.GetIPData();
        }

        public void LogEvent(string layer, string message, string parameters, string data)
        {
            Channel.LogEvent(layer, message, parameters, data);
        }
    }

    /// <summary>
    /// The routes to the broker's servers.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/QuikLauncherService")]
    public class IPDataSet
    {
        [DataMember]
        public List<IP> IPList { get; set; }

        /// <summary>
        /// The routes in use; empty, never null, when there are none.
        /// </summary>
        public List<IP> ActiveIPList
        {
            get { return IPList == null ? new List<IP>() : IPList.Where(ip => ip.IsActive).ToList(); }
        }

        /// <summary>
        /// The active routes of the server whose route has the address ipName; empty when no route
        /// has it.
        /// </summary>
        public List<IP> GetServerConnectionsSameServer(string ipName)
        {
            var bound = IPList == null ? null : IPList.FirstOrDefault(ip => ip.IPName == ipName);
            if (bound == null)
                return new List<IP>();
            return ActiveIPList.Where(ip => ip.ServerPrefix == bound.ServerPrefix).ToList();
        }
    }

    /// <summary>
    /// One route: an address and port of a server, with its login name.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/QuikLauncherService")]
    public class IP
    {
        [DataMember]
        public string IPName { get; set; }
        [DataMember]
        public int Port { get; set; }
        [DataMember]
        public string AuthName { get; set; }
        [DataMember]
        public string ServerPrefix { get; set; }
        [DataMember]
        public string ServerName { get; set; }
        [DataMember]
        public int Latency { get; set; }
        [DataMember]
        public int Number { get; set; }
        [DataMember]
        public bool IsActive { get; set; }

        /// <summary>
        /// The route's line in the terminal's IP.cfg: "ServerName [IPName:Port:AuthName]".
        /// </summary>
        public string IPCfgString
        {
            get { return Utils.Frm("{0} [{1}:{2}:{3}]", ServerName, IPName, Port, AuthName); }
        }

        public override string ToString()
        {
            return Utils.Frm("{0}:{1}", IPName, Port);
        }

        /// <summary>
        /// Routes are the same when their address and port are; the list is reloaded between
        /// choices, so the instances differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as IP;
            return other != null && other.IPName == IPName && other.Port == Port;
        }

        public override int GetHashCode()
        {
            return (IPName == null ? 0 : IPName.GetHashCode()) ^ Port;
        }
    }
}
