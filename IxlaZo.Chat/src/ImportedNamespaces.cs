// ClashSetSelectionWindow imports this namespace while using no type from it. An empty namespace is not
// carried across an assembly reference, so it is declared here, in the assembly whose file imports it.
namespace LorleVan.Shared.Theming { }
