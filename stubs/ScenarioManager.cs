// Stand-in for the KVM protocol library (the maker's library is not available here):
// scenarios, named sets of connections kept per user in the Scenarios table.
using System;
using System.Collections.Generic;
using System.Linq;
using Database;
using Database.Model;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.EnumCollection;
using KVM.Protocol.EventArguments;
using log4net;
using Microsoft.EntityFrameworkCore;
using DbScenario = Database.Model.Scenario;

namespace KVM.Protocol.Classes.Scenario
{
    public class ScenarioManager
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ScenarioManager));

        public event EventHandler<ScenarioEventArgs> ScenarioAdded;
        public event EventHandler<ScenarioEventArgs> ScenarioRemoved;
        public event EventHandler<ScenarioEventArgs> ScenarioModified;

        public List<DbScenario> GetAllScenarios(long userID)
        {
            using (var db = new SwitchingManagerContext())
            {
                return db.Scenarios.Include(x => x.Connections).Where(x => x.UserId == userID).ToList();
            }
        }

        /// <summary>Saves the current connections under the name</summary>
        public ServiceResult SaveActualScenario(string name, long userID)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return new ServiceResult(ServiceResultType.BadRequest, "Name of the scenario is empty");
            }
            var connections = KvmProtocol.ExtenderManager.GetConnections().Select(x => new ScenarioConnection
            {
                LocalExtenderId = x.Local.ExtenderID.Value,
                RemoteExtenderId = x.Remote.ExtenderID.Value,
                Channels = string.Join(",", x.Channels),
                ViewOnly = x.ViewOnly
            });
            return SaveSubScenario(new DbScenario { Name = name, Connections = connections.ToList() }, userID);
        }

        /// <summary>Updates the user's scenario with the same id, or adds it</summary>
        public ServiceResult SaveSubScenario(DbScenario scenario, long userID)
        {
            using (var db = new SwitchingManagerContext())
            {
                var saved = db.Scenarios.Include(x => x.Connections).FirstOrDefault(x => x.Id == scenario.Id);
                if (saved != null && saved.UserId != userID)
                {
                    return new ServiceResult(ServiceResultType.NotFound, "Scenario not found");
                }
                bool added = saved == null;
                if (added)
                {
                    saved = new DbScenario { Id = scenario.Id ?? Guid.NewGuid().ToString(), UserId = userID };
                    db.Scenarios.Add(saved);
                }
                saved.Name = scenario.Name;
                saved.Connections.Clear();
                saved.Connections.AddRange(scenario.Connections.Select(x => new ScenarioConnection
                {
                    LocalExtenderId = x.LocalExtenderId,
                    RemoteExtenderId = x.RemoteExtenderId,
                    Channels = x.Channels,
                    ViewOnly = x.ViewOnly
                }));
                db.SaveChanges();
                Logger.Info($"Scenario {saved.Id} ({saved.Name}) saved");
                (added ? ScenarioAdded : ScenarioModified)?.Invoke(this, new ScenarioEventArgs { ScenarioId = saved.Id });
            }
            return new ServiceResult(ServiceResultType.Success);
        }

        /// <summary>Makes the connections of the user's scenario again</summary>
        public ServiceResult ApplyScenario(string id, long userID)
        {
            DbScenario scenario;
            using (var db = new SwitchingManagerContext())
            {
                scenario = db.Scenarios.Include(x => x.Connections).FirstOrDefault(x => x.Id == id && x.UserId == userID);
            }
            if (scenario == null)
            {
                return new ServiceResult(ServiceResultType.NotFound, "Scenario not found");
            }
            var manager = KvmProtocol.ExtenderManager;
            foreach (var connection in scenario.Connections)
            {
                var local = manager.GetAssociatedExtender((ExtenderId)connection.LocalExtenderId);
                var remote = manager.GetAssociatedExtender((ExtenderId)connection.RemoteExtenderId);
                if (local != null && remote != null)
                {
                    manager.Connect(local, remote, (connection.Channels ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries), connection.ViewOnly);
                }
            }
            Logger.Info($"Scenario {id} applied");
            return new ServiceResult(ServiceResultType.Success);
        }

        public ServiceResult DeleteScenario(string id, long userID)
        {
            using (var db = new SwitchingManagerContext())
            {
                var scenario = db.Scenarios.Include(x => x.Connections).FirstOrDefault(x => x.Id == id && x.UserId == userID);
                if (scenario == null)
                {
                    return new ServiceResult(ServiceResultType.NotFound, "Scenario not found");
                }
                db.Scenarios.Remove(scenario);
                db.SaveChanges();
            }
            Logger.Info($"Scenario {id} deleted");
            ScenarioRemoved?.Invoke(this, new ScenarioEventArgs { ScenarioId = id });
            return new ServiceResult(ServiceResultType.Success);
        }
    }
}
