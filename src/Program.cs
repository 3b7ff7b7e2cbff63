/*
 * Reads key=value lines from the file named by the first argument and connects to the PIM at
 * PIMURL. It then checks that EntityID names an existing entity and that every other key is a
 * field type of that entity's type. Finally it writes each remaining value into its field and
 * sends all changed fields in one update call. Any exception stops the run with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using inRiver.Remoting;
using inRiver.Remoting.Objects;

namespace EntityValueSetter
{
    class Program
    {
        /// <summary>
        /// Set by Main before LoadConfig reads it.
        /// </summary>
        private static string configFile = "";

        static void Main(string[] args)
        {
            try
            {
                if (args.Length==0) throw new Exception("path to configuration file is missing!");
                configFile = args.FirstOrDefault();

                var config = LoadConfig();

                if (!config.ContainsKey("PIMURL")) throw new Exception("PIMURL has not been set!");
                // Connection must exist before ValidateConfigData, which already queries
                // DataService.
                LoginHelper.InitializeRemoteManager(config["PIMURL"]);

                // PrepareFieldsToUpdate depends on these checks, since it parses EntityID and gets
                // fields without testing them.
                ValidateConfigData(config);

                var updatedFields = PrepareFieldsToUpdate(config);

                RemoteManager.DataService.UpdateFieldsForEntity(updatedFields);

            }
            catch (Exception e)
            {
                // Every failure ends up here: the message is printed and the process exits with code 1.
                Console.WriteLine(e.Message);
                Environment.ExitCode = 1;
            }
        }

        private static List<Field> PrepareFieldsToUpdate(Dictionary<string, string> config)
        {
            // Loaded again at DataOnly level, unlike the Shallow load used in validation, because
            // field data is read and written here.
            var product = RemoteManager.DataService.GetEntity(int.Parse(config["EntityID"]), LoadLevel.DataOnly);

            var updatedFields = new List<Field>();

            foreach (var key in config.Keys)
            {
                if (key == "EntityID" || key == "PIMURL") continue;

                // Values are assigned as the raw strings from the file.
                product.GetField(key).Data = config[key];

                updatedFields.Add(product.GetField(key));


            }

            return updatedFields;
        }

        private static void ValidateConfigData(Dictionary<string, string> config)
        {
            if (!config.ContainsKey("EntityID")) throw new Exception("EntityID has not been set!");
            if (!config.ContainsKey("PIMURL")) throw new Exception("PIMURL has not been set!");

            var parseSuccesful = Int32.TryParse(config["EntityID"], out int entityId);
            if (!parseSuccesful) throw new Exception("EntityID is not recognized as proper number!");

            var product = RemoteManager.DataService.GetEntity(entityId, LoadLevel.Shallow);
            if (product == null) throw new Exception("EnitityID not found in the system!");

            var wrongFieldTypes = "";
            foreach (var key in config.Keys)
            {
                if (key == "EntityID" || key=="PIMURL") continue;

                // Unknown keys are collected with a ';' before each, so all of them are reported
                // together; keys A and B give ";A;B".
                if (!product.EntityType.FieldTypes.Any(f => f.Id == key)) wrongFieldTypes += $";{key}";



            }

            if (!string.IsNullOrWhiteSpace(wrongFieldTypes)) throw new Exception($"{wrongFieldTypes} has not been recognised as proper FieldType for {product.EntityType.Id} Entity type!");

        }

        private static Dictionary<string, string> LoadConfig()
        {
            if (!File.Exists(configFile)) throw new Exception("Config file not found!");

            var data = File.ReadAllLines(configFile).ToList();

            Dictionary<string, string> config = new Dictionary<string, string>();

            foreach (var line in data)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // The key is the text before the first '=' and the value is everything after it,
                // so "Name=a=b" gives key "Name" and value "a=b". Neither is trimmed. A non-blank
                // line without '=' makes the index [1] throw, which ends the run.
                var key = line.Split('=')[0];
                var val = line.Split(new[] { '=' }, 2)[1];
                // A repeated key is an error rather than an overwrite.
                if (config.ContainsKey(key)) throw new Exception($"{key} defined twice in config file");
                config[key] = val;
            }

            return config;
        }
    }
}
