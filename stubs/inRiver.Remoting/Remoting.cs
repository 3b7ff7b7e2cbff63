// Small replacement of the inRiver.Remoting client library, which no registry here serves: only the members that
// EntityValueSetter calls. It talks over HTTP to the PIM server at the address it is given (stubs/PimServer stands in).
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using inRiver.Remoting.Objects;
using inRiver.Remoting.Security;

namespace inRiver.Remoting.Security
{
    public class AuthenticationTicket
    {
        public string Token { get; set; }
    }
}

namespace inRiver.Remoting.Objects
{
    public enum LoadLevel { Shallow, DataOnly }

    public class FieldType
    {
        public string Id { get; set; }
    }

    public class EntityType
    {
        public string Id { get; set; }
        public List<FieldType> FieldTypes { get; set; }
    }

    public class Field
    {
        public int EntityId { get; set; }
        public FieldType FieldType { get; set; }
        public string Data { get; set; }
    }

    public class Entity
    {
        public EntityType EntityType { get; set; }
        public List<Field> Fields { get; set; }

        public Field GetField(string fieldTypeId) => Fields.FirstOrDefault(f => f.FieldType.Id == fieldTypeId);
    }
}

namespace inRiver.Remoting
{
    public static class RemoteManager
    {
        public static DataService DataService { get; private set; }

        public static bool HasInstance() => DataService != null;

        public static AuthenticationTicket Authenticate(string address, string login, string password) =>
            new DataService(address).Send<AuthenticationTicket>(HttpMethod.Post, "authenticate", new { login, password });

        /// <summary>
        /// The stub ignores the ticket and builds the service from the address alone, while the
        /// real library uses the ticket to authenticate later calls.
        /// </summary>
        public static void CreateInstance(string address, AuthenticationTicket ticket) => DataService = new DataService(address);
    }

    public class DataService
    {
        private readonly HttpClient client;

        internal DataService(string address) => client = new HttpClient { BaseAddress = new Uri(address) };

        // null where the server has no such entity.
        public Entity GetEntity(int id, LoadLevel level) => Send<Entity>(HttpMethod.Get, $"entities/{id}?level={level}");

        public void UpdateFieldsForEntity(List<Field> fields) => Send<object>(HttpMethod.Post, "fields", fields);

        internal T Send<T>(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null) request.Content = JsonContent.Create(body, options: JsonSerializerOptions.Web);
            var response = client.Send(request);
            if (response.StatusCode == HttpStatusCode.NotFound) return default;
            response.EnsureSuccessStatusCode();
            return response.Content.Headers.ContentLength == 0 ? default : JsonSerializer.Deserialize<T>(response.Content.ReadAsStream(), JsonSerializerOptions.Web);
        }
    }
}
