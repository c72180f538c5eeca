namespace DeploymentTool.Utilities
{
    /// <summary>
    /// The return values and status codes of the device library's commands.
    /// </summary>
    public static class Defaults
    {
        public enum CcmFunctionReturn
        {
            NC_FUNCTION_SUCCESS = 0,
        }

        public enum CcmFunctionStatusCode
        {
            NC_FUNCTION_SUCCESS_CODE = 200,
            NC_FUNCTION_UNAUTHORIZED_CODE = 401,
            NC_FUNCTION_INTERNAL_ERROR_CODE = 500,
        }
    }
}
