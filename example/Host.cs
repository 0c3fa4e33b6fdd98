using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.Linq;
using System.Threading;
using Caliburn.Micro;
using United.DM.Contract;
using United.DM.Framework;
using United.DM.Framework.Contract;
using United.DM.Services;
using United.DM.SDM.CbiPlatform;

namespace CbiHost
{
    /// <summary>
    /// Does the host program's part and no more: composes the plug-in and the stand-in services of
    /// stubs/ with MEF, answers Caliburn's IoC from them, feeds it packets and prints what the host
    /// would show.
    /// </summary>
    public class Host
    {
        private readonly CompositionContainer container;
        private readonly Dictionary<Type, Lazy<object>> services = new Dictionary<Type, Lazy<object>>();
        private readonly List<object> fullPackets = new List<object>();

        public IFunction Function { get; private set; }
        public ICbiPlatform Platform { get; private set; }

        public Host()
        {
            container = new CompositionContainer(new AggregateCatalog(
                new AssemblyCatalog(typeof(CbiPlatform).Assembly), new AssemblyCatalog(typeof(Timeline).Assembly)));
            Add<ITimeline>();
            Add<IAlarmPlatform>();
            Add<IDataAccessManager>();
            Add<ILanguage>();
            Add<ICbiManager>();
            // Null for what nobody provides.
            IoC.GetInstance = (type, key) => services.TryGetValue(type, out var service) ? service.Value : null;
            // Every service is made before the plug-in, the CBI manager last, and IoC answers from
            // these ready instances: the managers' loading threads ask IoC while the plug-in waits.
            foreach (var service in services.Values)
            {
                _ = service.Value;
            }
            Function = container.GetExportedValue<IFunction>();
            Platform = (ICbiPlatform)Function;

            Get<ICbiManager>().OnRefreshRealtimeVar += list =>
                list.ForEach(v => Console.WriteLine("realtime var: {0} {1} {2} value={3}", v.CodeName, v.SubSystem, v.Status, v.VarValue));
            Get<ICbiManager>().OnRefreshLogDownloadVar += (key, text) => Console.WriteLine("log download {0}:\n{1}", key, text.TrimEnd());
            Platform.OnLoopCodeAlarmStatusChangeForCsmHandle = alarms =>
            {
                foreach (var alarm in alarms.ToList())
                {
                    Console.WriteLine("loop code: loop {0} fault type {1} active={2}", alarm.Key.loopCodeAlarmStruct.FaultLoopID, alarm.Key.loopCodeAlarmStruct.FaultType, alarm.Value);
                }
            };
            // As the real host, wait for the plug-in's start worker before handing it packets; a
            // start that failed stays false, so give up after a few seconds.
            for (var waited = 0; !Platform.CbiPlatformInitSuccess && waited < 5000; waited += 50)
            {
                Thread.Sleep(50);
            }
        }

        private void Add<T>()
        {
            services[typeof(T)] = new Lazy<object>(() => container.GetExportedValue<T>());
        }

        public T Get<T>()
        {
            return (T)services[typeof(T)].Value;
        }

        /// <summary>
        /// Runs the lines of a packet file: realtime, timeline, replay, log, full, wait and # comments.
        /// </summary>
        public void Run(IEnumerable<string> lines)
        {
            foreach (var line in lines)
            {
                var parts = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || parts[0].StartsWith("#"))
                {
                    continue;
                }
                if (parts[0] != "full")
                {
                    HandleFullPackets();
                }
                switch (parts[0])
                {
                    case "realtime":
                    case "timeline":
                        var message = new Message { Source = parts[1], Type = Number(parts[2]), Module = Number(parts[3]), Binary = Hex(parts[4]),
                            Text = string.Join(" ", parts.Skip(5)), ServerTime = DateTime.Now };
                        if (!Function.Filter(message))
                        {
                            Console.WriteLine("rejected: {0}", line.Trim());
                        }
                        else if (parts[0] == "realtime")
                        {
                            Function.OnRealtimeMessageArrive(message);
                        }
                        else
                        {
                            Function.OnTimelineMessageArrive(message);
                        }
                        break;
                    case "replay":
                        ((Timeline)Get<ITimeline>()).IsReplayEnabled = parts[1] == "on";
                        break;
                    case "log":
                        Platform.HandleLogDownloadData(new Message { Source = parts[1], Binary = Hex(parts[2]), ServerTime = DateTime.Now });
                        break;
                    case "full":
                        fullPackets.Add(new Message { Source = parts[1], Binary = Hex(parts[2]), ServerTime = DateTime.Now });
                        break;
                    case "wait":
                        Thread.Sleep(TimeSpan.FromSeconds(double.Parse(parts[1], CultureInfo.InvariantCulture)));
                        break;
                    default:
                        Console.WriteLine("unknown line: {0}", line);
                        break;
                }
            }
            HandleFullPackets();
        }

        private void HandleFullPackets()
        {
            if (fullPackets.Count > 0)
            {
                foreach (var result in Platform.HandleFullPackageData(fullPackets.ToList()))
                {
                    Console.WriteLine("full package {0}:\n{1}", result.Key, result.Value.TrimEnd());
                }
                fullPackets.Clear();
            }
        }

        /// <summary>
        /// Prints the faults in error of the live CBIs, once the plug-in's own threads have written.
        /// </summary>
        public void PrintErrors()
        {
            Thread.Sleep(500);
            foreach (var id in new[] { "CBIA", "CBIB" })
            {
                foreach (var error in Platform.GetRealtimeCbiById(id).GetAllError().Where(e => e.IsError))
                {
                    Console.WriteLine("error: {0} {1} index {2}", id, error.Id, error.Index);
                }
            }
        }

        private static uint Number(string text)
        {
            return text.StartsWith("0x") ? Convert.ToUInt32(text, 16) : Convert.ToUInt32(text);
        }

        private static byte[] Hex(string text)
        {
            return Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
