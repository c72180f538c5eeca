/*
 * Adds an IsConnected check that is true only when Status is ConnectionStatus.Connected.
 */
using DeploymentTool.Connection;

namespace DeploymentTool.UI
{
    static class ConnectionExtensions
    {
        public static bool IsConnected(this IConnection connection)
        {
            return connection.Status == ConnectionStatus.Connected;
        }
    }
}
