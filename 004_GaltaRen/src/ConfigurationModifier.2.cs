/*
 * Writes one named section of settings into a JSON file at a fixed path. If the file exists, the
 * section is merged into its existing content; otherwise a new file is created holding only that
 * section. The work runs on a separately started task, and any exception is printed to the console
 * and reported as false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Garvovex.ServiceUtils.Configuration;

namespace GaltaRen
{
 public class ConfigurationModifier: IConfigurationModifier
  {
   private readonly string _path;

   public ConfigurationModifier(string path)
    {
     _path = path;
    }

   public async System.Threading.Tasks.Task<bool> Save(string section, object obj)
    {
     System.Threading.Tasks.Task<bool> task = new System.Threading.Tasks.Task<bool>(() =>
      {
       try
       {
        var config = "";
        if (File.Exists(_path))
         {
          dynamic dynObj = JsonConvert.DeserializeObject(
           File.ReadAllText(_path));

          // Replaces or adds the section key. Null properties of obj are left out here, while the
          // new-file branch below serializes with default settings.
          dynObj[section] = Newtonsoft.Json.Linq.JToken.FromObject(obj, JsonSerializer.Create(new JsonSerializerSettings
           {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore
           })
          );
          config = Convert.ToString(JsonConvert.SerializeObject(dynObj, Formatting.Indented));
         }
        else
         {
          config = JsonConvert.SerializeObject(new Dictionary<string, object>
           {
            { section, obj }
           }, Formatting.Indented);
         }

        System.IO.File.WriteAllText(_path, config);
        return true;
       }
       catch (Exception ex)
       {
        Console.WriteLine(ex);
        return false;
       }
      });
    task.Start();
        return await task;
    }
  }
}
