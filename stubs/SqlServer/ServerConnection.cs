// Stand-in for SMO's connection types (Microsoft.SqlServer.Management.Common).
using System;

namespace Microsoft.SqlServer.Management.Common
{
    /// <summary>
    /// How to reach a server: integrated security unless LoginSecure is false.
    /// </summary>
    public class ServerConnection
    {
        public string ServerInstance { get; set; }

        public bool LoginSecure { get; set; } = true;

        public string Login { get; set; }

        public string Password { get; set; }

        public int StatementTimeout { get; set; }
    }

    /// <summary>
    /// Thrown when the server can't be reached or refuses the login; the inner exception tells why.
    /// </summary>
    public class ConnectionFailureException : Exception
    {
        public ConnectionFailureException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
