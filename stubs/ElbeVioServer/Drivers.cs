// ElbeVioServer, drivers area: a stand-in for the inventory, driver-item, catalog, driver-registry,
// component, OEM-agent and health services the scan uses (reports are in the install area). The catalog data is
// what a test puts into Catalog, CatalogSources, DriverRegistry, Components and OemAgents; answers are
// chosen from it by the hardware ids the client sends.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ElbeVio.Stubs
{
    public sealed partial class ElbeVioServer
    {
        /// <summary>Verified catalog entries (source_url, hardware_id, automation_mode, package_sha256, ...).</summary>
        public readonly List<Dictionary<string, object>> Catalog = new List<Dictionary<string, object>>();
        /// <summary>Reference pages (source_url, source_name, vendor, hardware_id).</summary>
        public readonly List<Dictionary<string, object>> CatalogSources = new List<Dictionary<string, object>>();
        /// <summary>Driver registry entries (hardware_id, vendor_name, category, official_url).</summary>
        public readonly List<Dictionary<string, object>> DriverRegistry = new List<Dictionary<string, object>>();
        public readonly List<Dictionary<string, object>> Components = new List<Dictionary<string, object>>();
        public readonly List<Dictionary<string, object>> OemAgents = new List<Dictionary<string, object>>();
        /// <summary>DRV-IDs by device hash and item key, so a key keeps its id across syncs.</summary>
        public readonly Dictionary<string, string> DriverIds = new Dictionary<string, string>();
        public readonly List<Dictionary<string, object>> Inventories = new List<Dictionary<string, object>>();
        public readonly List<Dictionary<string, object>> HealthSnapshots = new List<Dictionary<string, object>>();

        void MapDrivers()
        {
            Post("/inventory/sync", c =>
            {
                var inventory = c.Get("inventory") as Dictionary<string, object>;
                if (inventory == null || c.Str("device_hash").Length == 0) return Fail(400, "invalid_inventory");
                Inventories.Add(new Dictionary<string, object>(c.Body));
                return Ok(new Dictionary<string, object> { { "ok", true }, { "driver_ids", Ids(c.Str("device_hash"), inventory.ContainsKey("drivers") ? inventory["drivers"] : null) } });
            });
            Post("/drivers/items/sync", c =>
            {
                if (c.Str("device_hash").Length == 0) return Fail(400, "invalid_items");
                return Ok(new Dictionary<string, object> { { "ok", true }, { "ids", Ids(c.Str("device_hash"), c.Get("items")) } });
            });
            Post("/catalog/match", c =>
            {
                var ids = HardwareIds(c);
                return Ok(new Dictionary<string, object> { { "ok", true }, { "sources", CatalogSources.Where(x => ids.Contains(Text(x, "hardware_id"))).ToList() }, { "matches", Catalog.Where(x => ids.Contains(Text(x, "hardware_id"))).ToList() } });
            });
            Post("/driver-registry", c =>
            {
                var ids = HardwareIds(c);
                return Ok(new Dictionary<string, object> { { "ok", true }, { "matches", DriverRegistry.Where(x => ids.Contains(Text(x, "hardware_id"))).ToList() } });
            });
            Get("/system-components", c => Ok(new Dictionary<string, object> { { "ok", true }, { "components", Components } }));
            Get("/oem-agents", c => Ok(new Dictionary<string, object> { { "ok", true }, { "agents", OemAgents } }));
            Post("/health/sync", c =>
            {
                if (!(c.Get("health") is Dictionary<string, object>) || c.Str("device_hash").Length == 0) return Fail(400, "invalid_health");
                var snapshot = new Dictionary<string, object>(c.Body) { { "snapshot_id", NextId() } };
                HealthSnapshots.Add(snapshot);
                return Ok(new Dictionary<string, object> { { "ok", true }, { "snapshot_id", snapshot["snapshot_id"] } });
            });
        }

        static HashSet<string> HardwareIds(Call c)
        {
            return new HashSet<string>((c.Get("hardware_ids") as IEnumerable ?? new object[0]).Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Maps each row's item_key to its DRV-ID on this device, giving new keys a new id.</summary>
        Dictionary<string, object> Ids(string device, object rows)
        {
            var ids = new Dictionary<string, object>();
            foreach (var row in (rows as IEnumerable ?? new object[0]).OfType<Dictionary<string, object>>())
            {
                string key = Text(row, "item_key"), id;
                if (key.Length == 0) continue;
                if (!DriverIds.TryGetValue(device + "|" + key, out id)) DriverIds[device + "|" + key] = id = "DRV-" + NextId().ToString("X24", CultureInfo.InvariantCulture);
                ids[key] = id;
            }
            return ids;
        }
    }
}
