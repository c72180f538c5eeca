// Temporary: gives the namespaces of the main window and device panel a type until those views land; delete then.
namespace DeploymentTool.Layouts.Devices { internal class BuildPlaceholder { } }
namespace DeploymentTool.UI.Windows { internal class BuildPlaceholder { } }
