using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("DiscoveryBrowser.Tests")]
