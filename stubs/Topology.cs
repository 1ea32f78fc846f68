// Stand-ins for the host's hardware system framework (torneTec.HostCoreServer.HWSystem.*), which can't be had here:
// the topology of a SmartHiL, its plain-text .htf deserializer and the download compatibility check.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using torneTec.HostCoreServer.DownloadManagement;
using torneTec.HostCoreServer.HWSystem.Frame;
using torneTec.HostCoreServer.HWSystem.Hil.Download.Interfaces;

namespace torneTec.HostCoreServer.HWSystem.Frame
{
    /// <summary>One channel of a SmartHiL topology.</summary>
    public class TopologyChannel
    {
        public string Address { get; set; }
        public string Id { get; set; }
        public string OutputPins { get; set; }
        public string InternalLoad { get; set; }
        public bool LoadRejection { get; set; }
    }

    /// <summary>The channels of a system, by IoC net address.</summary>
    public interface ITopology
    {
        IDictionary<string, TopologyChannel> Channels { get; }
    }

    public interface ITopologyGetter
    {
        ITopology HWTopology { get; }
    }

    public interface IDeserializer
    {
        ITopology Deserialize(Stream stream);
    }

    /// <summary>Names the system whose topology a deserializer reads.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SerializerAttribute : Attribute
    {
        public SerializerAttribute(string systemName)
        {
            this.SystemName = systemName;
        }

        public string SystemName { get; }
    }

    public class Topology : ITopology
    {
        public IDictionary<string, TopologyChannel> Channels { get; } = new Dictionary<string, TopologyChannel>();
    }

    /// <summary>
    /// Reads a SmartHiL .htf: one channel a line, "address;id;output pins;internal load;load rejection",
    /// e.g. "1,{2},3;Ch1;2;100;true". Empty lines and lines starting with '#' are skipped.
    /// </summary>
    [Serializer("SmartHil")]
    public class SmartHilTopologyDeserializer : IDeserializer
    {
        public ITopology Deserialize(Stream stream)
        {
            var topology = new Topology();
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }

                    string[] fields = line.Split(';');
                    if (fields.Length != 5)
                    {
                        throw new FormatException("Malformed topology line: " + line);
                    }

                    var channel = new TopologyChannel
                    {
                        Address = fields[0].Trim(),
                        Id = fields[1].Trim(),
                        OutputPins = fields[2].Trim(),
                        InternalLoad = fields[3].Trim(),
                        LoadRejection = bool.Parse(fields[4].Trim())
                    };
                    topology.Channels.Add(channel.Address, channel);
                }
            }

            return topology;
        }
    }
}

namespace torneTec.HostCoreServer.HWSystem.Hil.Download.Interfaces
{
    /// <summary>What a download compatibility check found.</summary>
    public interface IResult
    {
        IEnumerable<string> ChannelsWithChangedInternalLoad { get; }
        IEnumerable<string> ChannelsWithChangedPins { get; }
        bool HasInternalLoadChanged { get; }
        bool HasOutputPinsChanged { get; }
        bool Incompatible { get; }
        bool IsPatchingNeeded { get; }
        IEnumerable<string> MissingChannels { get; }
        IEnumerable<KeyValuePair<string, string>> ChannelsWithChangedAddress { get; }
    }

    public interface IDownloadCompatibilityCheck
    {
        IResult Check(ITopology buildTopology, ITopology targetTopology, IEnumerable<string> requiredResources,
            ITopologyComparer comparer);
    }
}

namespace torneTec.HostCoreServer.HWSystem.CompatibilityCheck.Download
{
    /// <summary>
    /// Compares the channels an application requires with the target's topology. A required resource is an
    /// address, optionally followed by " /*&lt;properties&gt;&lt;id&gt;ID&lt;/id&gt;&lt;/properties&gt;*/".
    /// </summary>
    public class CompatibilityCheck : IDownloadCompatibilityCheck
    {
        private const string NoAddress = "0,{0},0";

        public IResult Check(ITopology buildTopology, ITopology targetTopology, IEnumerable<string> requiredResources,
            ITopologyComparer comparer)
        {
            var result = new Result();
            if (targetTopology == null)
            {
                result.Incompatible = true;
                return result;
            }

            foreach (string resource in requiredResources)
            {
                Match match = Regex.Match(resource, @"(.*)/\*<properties><id>(.*)</id></properties>\*/");
                string address = match.Success ? match.Groups[1].Value.Trim() : resource.Trim();
                if (address == NoAddress)
                {
                    continue;
                }

                TopologyChannel target;
                if (!targetTopology.Channels.TryGetValue(address, out target))
                {
                    TopologyChannel moved = match.Success
                        ? targetTopology.Channels.Values.FirstOrDefault(c => c.Id == match.Groups[2].Value)
                        : null;
                    if (moved != null)
                    {
                        result.ChangedAddresses.Add(new KeyValuePair<string, string>(match.Groups[2].Value, moved.Address));
                    }
                    else
                    {
                        result.Missing.Add(resource);
                    }

                    continue;
                }

                TopologyChannel built;
                if (buildTopology != null && buildTopology.Channels.TryGetValue(address, out built))
                {
                    if (built.OutputPins != target.OutputPins)
                    {
                        result.ChangedPins.Add(resource);
                    }

                    if (built.InternalLoad != target.InternalLoad)
                    {
                        result.ChangedInternalLoad.Add(resource);
                    }
                }
            }

            return result;
        }

        private class Result : IResult
        {
            internal readonly List<string> Missing = new List<string>();
            internal readonly List<string> ChangedPins = new List<string>();
            internal readonly List<string> ChangedInternalLoad = new List<string>();
            internal readonly List<KeyValuePair<string, string>> ChangedAddresses = new List<KeyValuePair<string, string>>();

            public IEnumerable<string> ChannelsWithChangedInternalLoad { get { return this.ChangedInternalLoad; } }
            public IEnumerable<string> ChannelsWithChangedPins { get { return this.ChangedPins; } }
            public bool HasInternalLoadChanged { get { return this.ChangedInternalLoad.Count > 0; } }
            public bool HasOutputPinsChanged { get { return this.ChangedPins.Count > 0; } }
            public bool Incompatible { get; set; }
            public bool IsPatchingNeeded { get { return this.Missing.Count > 0 || this.ChangedAddresses.Count > 0; } }
            public IEnumerable<string> MissingChannels { get { return this.Missing; } }
            public IEnumerable<KeyValuePair<string, string>> ChannelsWithChangedAddress { get { return this.ChangedAddresses; } }
        }
    }
}
