/*
 * Connection states; MainWindow reacts only to Connected and Failed.
 */
namespace DeploymentTool.Connection
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        Failed,
    }
}
