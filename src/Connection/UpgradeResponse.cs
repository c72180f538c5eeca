/*
 * Carries the outcome of an upgrade request; HttpStatus stays -1 until a status is set.
 */
namespace DeploymentTool.Connection
{
    public class UpgradeResponse
    {
        public bool Success;
        public string Error;
        public string UpgradeGuid;
        public int HttpStatus;
        public UpgradeResponse()
        {
            HttpStatus = -1;
        }
    }
}
