/*
 * Sets up the process-wide RemoteManager connection: the login and password are authenticated
 * against the address to obtain a ticket, and the instance is built from that ticket only when
 * none exists yet or a new one is explicitly requested.
 */
using inRiver.Remoting;
using inRiver.Remoting.Security;

//Demonstrating the usage of Singleton when creating remote service.
namespace EntityValueSetter
{
    public static class LoginHelper
    {
        public static void InitializeRemoteManager(string address = "http://localhost:8080/")
        {
            string password = "<PASSWORD>";
            string login = "<SERVICE_ACCOUNT_LOGIN>";

            InitializeRemoteManager(login, password, address, false);
        }

        public static void InitializeRemoteManager(string login, string password, string address = "http://localhost:8080/",
            bool createNewInstance = false)
        {
            // With createNewInstance false, later calls do nothing, even with a different address.
            if (createNewInstance || !RemoteManager.HasInstance())
            {
                AuthenticationTicket ticket = RemoteManager.Authenticate(address, login, password);
                RemoteManager.CreateInstance(address, ticket);
            }
        }
    }
}
