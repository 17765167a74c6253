// Namespaces that files import (SetupWindow.xaml.cs: Config.*)
// while using no type from them; declared here so those imports resolve.
namespace LorleVan.Shared.Config { }
namespace LorleVan.Shared.Config.ModelProperties { }
namespace LorleVan.Shared.Config.Project { }
namespace LorleVan.Shared.Config.Users { }
