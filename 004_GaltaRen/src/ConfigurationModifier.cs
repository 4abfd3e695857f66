/*
 * Rewrites one top-level section of a JSON settings file and keeps the other sections as they are.
 * Save runs the read-modify-write on a started task: it parses the existing file, replaces or adds
 * the named section with the serialized object, and writes the whole document back indented. When
 * no file exists it writes a new file that holds only that section. Any exception is printed to
 * the console and reported as false instead of being thrown.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace GaltaRen
{
    /// <inheritdoc />
    public class ConfigurationModifier : IConfigurationModifier
    {
        /// <summary>
        /// Every Save call reads and overwrites this file; the path is not checked until Save runs.
        /// </summary>
        private readonly string _path;

        /// <summary>
        /// Create a new Configuration modifier to update JSON configuration files.
        /// </summary>
        /// <param name="path"></param>
        public ConfigurationModifier(string path)
        {
            _path = path;
        }

        public async Task<bool> Save(string section, object obj)
        {
            var saveTask = new Task<bool>(() =>
            {
                try
                {
                    string result;

                    if (File.Exists(_path))
                    {
                        var content = File.ReadAllText(_path);
                        dynamic jsonObject = JsonConvert.DeserializeObject(content);

                        // Null properties of obj are left out, so a null member leaves that key
                        // absent from the replaced section; the new-file branch below uses default
                        // settings and does write nulls.
                        jsonObject[section] = JToken.FromObject(obj,
                            JsonSerializer.Create(new JsonSerializerSettings
                            {
                                NullValueHandling = NullValueHandling.Ignore,
                                MissingMemberHandling = MissingMemberHandling.Ignore
                            }));

                        result = JsonConvert.SerializeObject(jsonObject, Formatting.Indented);
                    }
                    else
                    {
                        result = JsonConvert.SerializeObject(new Dictionary<string, object> { { section, obj } },
                                Formatting.Indented);
                    }

                    File.WriteAllText(_path, result);

                    return true;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    return false;
                }
            });

            saveTask.Start();

            return await saveTask;
        }
    }
}
