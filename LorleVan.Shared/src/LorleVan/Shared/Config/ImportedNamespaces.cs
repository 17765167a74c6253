// Namespaces SetupSourceRow.cs imports while using no type from them; declared here so the imports resolve.
namespace LorleVan.Shared.Config { }
namespace LorleVan.Shared.Config.ModelProperties { }
namespace LorleVan.Shared.Config.Project { }
namespace LorleVan.Shared.Config.Users { }
