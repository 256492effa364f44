// Small working replacement for the maker's GA4 client (Quarefen.GA4Analytics), which is not
// served: it builds a GA4 Measurement Protocol request (client id, user properties, the event with
// its parameters) and posts it. Only the members InstallerCommon calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Quarefen.GA4Analytics
{
    public static class GA4Analytics
    {
        private static readonly HttpClient httpClient = new HttpClient();
        private static Action<string, string> log;
        private static Action<string, string> logError;
        private static Uri collectUri = new Uri("https://www.google-analytics.com/mp/collect");

        /// <param name="collectEndpoint">The Measurement Protocol endpoint; null keeps GA4's own.</param>
        public static void Init(Action<string, string> log, Action<string, string> logError, Uri collectEndpoint)
        {
            GA4Analytics.log = log;
            GA4Analytics.logError = logError;
            collectUri = collectEndpoint ?? collectUri;
        }

        public static Event CreateEvent(Enum name, Dictionary<Enum, object> parameters)
        {
            var ga4Event = new Event(name.ToString());
            foreach (var parameter in parameters ?? new Dictionary<Enum, object>())
            {
                ga4Event.AddParameter(parameter.Key.ToString(), parameter.Value);
            }

            return ga4Event;
        }

        /// <summary>
        /// Posts the request; a failure goes to the error callback.
        /// </summary>
        public static async Task TrackRequest(EventRequest request)
        {
            try
            {
                var uri = $"{collectUri}?measurement_id={Uri.EscapeDataString(request.MeasurementId)}&api_secret={Uri.EscapeDataString(request.ApiSecret)}";
                var json = new JavaScriptSerializer().Serialize(request.ToPayload());
                using (var response = await httpClient.PostAsync(uri, new StringContent(json, Encoding.UTF8, "application/json")))
                {
                    response.EnsureSuccessStatusCode();
                }

                log?.Invoke(nameof(GA4Analytics), $"Event '{request.Event.Name}' sent.");
            }
            catch (Exception e)
            {
                logError?.Invoke(nameof(GA4Analytics), $"Event '{request.Event.Name}' was not sent: {e.Message}");
            }
        }
    }

    public class Event
    {
        public Event(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>();

        public Event AddParameter(string name, object value)
        {
            Parameters[name] = value;
            return this;
        }
    }

    public class EventRequest
    {
        private readonly Dictionary<string, string> userProperties = new Dictionary<string, string>();
        private readonly string userId;
        private readonly string clientId;

        public EventRequest(string measurementId, string apiSecret, string userId, string clientId, Event ga4Event)
        {
            MeasurementId = measurementId;
            ApiSecret = apiSecret;
            this.userId = userId;
            this.clientId = clientId;
            Event = ga4Event;
        }

        public string MeasurementId { get; }

        public string ApiSecret { get; }

        public Event Event { get; }

        public EventRequest AddProperty(string name, string value)
        {
            userProperties[name] = value;
            return this;
        }

        /// <summary>
        /// The request body: user properties as {"name": {"value": ...}} and one event.
        /// </summary>
        public Dictionary<string, object> ToPayload()
        {
            var payload = new Dictionary<string, object>
            {
                { "client_id", clientId },
                { "user_properties", userProperties.ToDictionary(p => p.Key, p => (object)new Dictionary<string, object> { { "value", p.Value } }) },
                { "events", new[] { new Dictionary<string, object> { { "name", Event.Name }, { "params", Event.Parameters } } } },
            };
            if (userId != null)
            {
                payload["user_id"] = userId;
            }

            return payload;
        }
    }

    public static class Constants
    {
        public static class UserProp
        {
            public const string AbGroup = "ab_group";
            public const string ScreenResolution = "screen_resolution";
            public const string OperatingSystem = "operating_system";
            public const string OsVersion = "os_version";
            public const string OsSystemType = "os_system_type";
            public const string Language = "language";
            public const string DeviceBrand = "device_brand";
            public const string DeviceModel = "device_model";
            public const string DeviceCategory = "device_category";
        }

        public static class EventParameter
        {
            public const string ModuleName = "module_name";
            public const string ABTestGroup = "ab_test_group";
            public const string AppVersion = "app_version";
            public const string ApplicationId = "application_id";
            public const string DeploymentType = "deployment_type";
        }
    }

    public class GA4Params
    {
        public string Referrer { get; set; }

        public string ClientId { get; set; }

        public string AbTestGroup { get; set; }

        public GA4Config GA4Config { get; set; }
    }

    public class GA4Config
    {
        public string MeasurementID { get; set; }

        public string ApiSecret { get; set; }
    }
}
