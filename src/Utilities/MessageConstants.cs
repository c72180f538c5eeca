/*
 * Holds string keys for the app's refresh, selection, filter and reset events; each value is
 * spelled exactly like its constant's name.
 */
namespace DeploymentTool.Utilities
{
    internal class MessageConstants
    {
        // Events
        public const string Refresh = "Refresh";
        public const string SelectAll = "SelectAll";
        public const string UnselectAll = "UnselectAll";
        public const string UnselectAllButUnmodified = "UnselectAllButUnmodified";
        public const string ClearFilter = "ClearFilter";
        public const string ClearFilters = "ClearFilters";
        public const string AddDevicesModelChanged = "AddDevicesModelChanged";
        public const string Reset = "Reset";
    }
}
