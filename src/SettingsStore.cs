/*
 * Loads and saves PatcherSettings as JSON at AppPaths.SettingsPath. An absent file gives the
 * defaults, an unreadable one the defaults with a logged error, and a failed save is logged, not
 * thrown.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace CalbeTra.Core
{
    public sealed class SettingsStore
    {
        private readonly FileLogger _log;

        public SettingsStore(FileLogger log = null)
        {
            _log = log ?? new FileLogger();
        }

        public PatcherSettings Load()
        {
            var path = AppPaths.SettingsPath;
            // A missing file is the normal first run, so it gives the defaults without logging an
            // error.
            if (!File.Exists(path))
            {
                return new PatcherSettings();
            }

            try
            {
                // The JSON text "null" deserializes to null, and the fallback keeps Load from
                // returning it.
                return JsonConvert.DeserializeObject<PatcherSettings>(File.ReadAllText(path))
                       ?? new PatcherSettings();
            }
            catch (Exception ex)
            {
                _log.Error("Failed to load settings, using defaults: " + ex.Message);
                return new PatcherSettings();
            }
        }

        public void Save(PatcherSettings settings)
        {
            try
            {
                // The config folder may not exist before the first save; Load needs no such call
                // because it checks for the file first.
                AppPaths.EnsureConfigDir();
                // Serializing into memory first means the file is written in one call only after
                // serialization has succeeded, so a serializer error leaves the old file
                // untouched.
                using (var text = new StringWriter())
                {
                    using (var writer = new JsonTextWriter(text))
                    {
                        writer.Formatting = Formatting.Indented;
                        // The tests expect an indent of four spaces per level.
                        writer.Indentation = PatcherConstants.DefaultJsonIndent;
                        JsonSerializer.CreateDefault().Serialize(writer, settings);
                    }

                    File.WriteAllText(AppPaths.SettingsPath, text.ToString());
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed to save settings: " + ex.Message);
            }
        }
    }
}
