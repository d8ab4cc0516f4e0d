/*
 * Keeps checks waiting for confirmation as a JSON list in data.json in the plugin's data
 * directory. The list is loaded once, when the class is first used. Each add or remove rewrites
 * the whole file.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Resto.Front.Api.CydeVel
{
    public class Storage
    {
        private static List<RawCheck> storage { get; set; } = Load();

        /// <summary>
        /// Returns a copy, so callers can iterate over it while items are removed.
        /// </summary>
        public static RawCheck [] GetCheques()
        {
            return storage.ToArray();
        }

        /// <summary>
        /// A missing file or a JSON null gives an empty list; malformed JSON throws during class
        /// initialization.
        /// </summary>
        private static List<RawCheck> Load()
        {
            var filepath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), @"data.json");
            PluginContext.Log.Info(filepath);
            if (File.Exists(filepath))
            {
                var data = JsonConvert.DeserializeObject<List<RawCheck>>(File.ReadAllText(filepath));
                if (data == null)
                {
                    data = new List<RawCheck>();
                }
                return data;
            }
            else
            {
                return new List<RawCheck>();
            }
        }

        public static void AddConfirmCheque(RawCheck rawcheck)
        {
            storage.Add(rawcheck);
            Save();
        }

        public static void RemoveConfirmCheque(string id)
        {
            storage.RemoveAll(a => a.id == id);
            Save();
        }

        private static void Save()
        {
            File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(),@"data.json"), JsonConvert.SerializeObject(storage));
        }
    }
}
