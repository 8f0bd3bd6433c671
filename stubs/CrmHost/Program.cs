// Stand-in for the Dynamics 365 server: reads a run file, loads its records into the in-memory organization
// service, runs the step's plug-in or workflow activity and prints each write, the trace and the outcome.
using System;
using System.IO;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Newtonsoft.Json.Linq;

namespace CrmHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var run = JObject.Parse(File.ReadAllText(args[0]));
            var service = new OrganizationService();
            foreach (var record in run["records"] ?? new JArray())
            {
                service.Create(ToEntity(record));
            }
            service.Log = Console.Out;
            var step = run["step"];
            var message = (string)step["message"];
            var target = run["target"];
            var context = new ExecutionContext(message, (int?)step["stage"] ?? 0,
                target == null ? null : message == "Delete" || message == "Associate" ? (object)ToReference(target) : ToEntity(target));
            if (run["userId"] != null)
            {
                context.UserId = (Guid)run["userId"];
            }
            if (run["relationship"] != null)
            {
                context.InputParameters["Relationship"] = new Relationship((string)run["relationship"]);
                context.InputParameters["RelatedEntities"] = new EntityReferenceCollection(run["relatedEntities"].Select(ToReference).ToList());
            }
            try
            {
                PluginHost.Run(service, (string)step["type"], context);
                Console.WriteLine("Succeeded");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
                return 1;
            }
        }

        private static Entity ToEntity(JToken token)
        {
            var entity = new Entity((string)token["logicalName"]);
            if (token["id"] != null)
            {
                entity.Id = (Guid)token["id"];
            }
            foreach (var attribute in (JObject)token["attributes"] ?? new JObject())
            {
                entity[attribute.Key] = ToValue(attribute.Value);
            }
            return entity;
        }

        private static EntityReference ToReference(JToken token)
        {
            return new EntityReference((string)token["logicalName"], (Guid)token["id"]);
        }

        private static object ToValue(JToken value)
        {
            switch (value.Type)
            {
                case JTokenType.Null:
                    return null;
                case JTokenType.Boolean:
                    return (bool)value;
                case JTokenType.Integer:
                    return (int)value;
                case JTokenType.Object:
                    return value["value"] != null ? (object)new OptionSetValue((int)value["value"]) : ToReference(value);
                default:
                    return (string)value;
            }
        }
    }
}
