/*
 * Loads and saves the Config as one JSON file in the user's application-data folder; a missing or
 * unreadable file gives the defaults. Newtonsoft.Json honours the [DataContract] members of the
 * cached connectors, private setters included.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Serilog;

namespace Speckle.Manager.Models;

public static class ConfigManager
{
  private static readonly object _lock = new();

  public static string ConfigPath =>
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Speckle", "Manager", "config.json");

  public static Config Load()
  {
    lock (_lock)
    {
      try
      {
        if (File.Exists(ConfigPath))
          return JsonConvert.DeserializeObject<Config>(File.ReadAllText(ConfigPath)) ?? new Config();
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Could not read the config {path}", ConfigPath);
      }
      return new Config();
    }
  }

  public static void Save(Config config)
  {
    lock (_lock)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
      File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(config, Formatting.Indented));
    }
  }
}
