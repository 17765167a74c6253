using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LorleVan.Shared.Helpers
{
    /// <summary>
    /// The display names a host shows for the element properties the mapping looks for, per UI
    /// language, so a model opened in another language still maps its id, category, level and
    /// source file.
    /// </summary>
    public static class PropertyNameHelper
    {
        public enum PropertyType { ElementName, ElementId, ElementCategory, ElementType, Layer, Level, SourceFile }

        private static readonly string[] Languages = { "en", "de", "fr", "es", "it" };

        // Names per language in the order of Languages, alternatives separated by '|'.
        private static readonly Dictionary<PropertyType, string[]> Names = new Dictionary<PropertyType, string[]>
        {
            [PropertyType.ElementName] = new[] { "Name", "Name", "Nom", "Nombre", "Nome" },
            [PropertyType.ElementId] = new[] { "Id|Element ID|Element Id", "ID|Element-ID", "Id|ID d'élément", "Id|Id. de elemento", "Id|ID elemento" },
            [PropertyType.ElementCategory] = new[] { "Category", "Kategorie", "Catégorie", "Categoría", "Categoria" },
            [PropertyType.ElementType] = new[] { "Type", "Typ", "Type", "Tipo", "Tipo" },
            [PropertyType.Layer] = new[] { "Layer", "Layer", "Calque", "Capa", "Layer" },
            [PropertyType.Level] = new[] { "Level|Base Constraint|Reference Level", "Ebene|Basisbedingung|Referenzebene",
                "Niveau|Contrainte de base|Niveau de référence", "Nivel|Restricción de base|Nivel de referencia", "Livello|Vincolo di base|Livello di riferimento" },
            [PropertyType.SourceFile] = new[] { "Source File|Source File Name", "Quelldatei|Name der Quelldatei",
                "Fichier source|Nom du fichier source", "Archivo de origen|Nombre de archivo de origen", "File di origine|Nome file di origine" },
        };

        // The categories that hold an element's own properties.
        private static readonly string[] CategoryNames = { "Element|Item", "Element|Objekt", "Élément|Elément|Objet", "Elemento|Objeto", "Elemento|Oggetto" };

        /// <summary>Names in the given (or current UI) language first, then English.</summary>
        public static string[] GetPropertyNames(PropertyType type, string cultureName = null)
        {
            string lang = string.IsNullOrWhiteSpace(cultureName)
                ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
                : cultureName.Trim().Split('-')[0].ToLowerInvariant();
            int index = Array.IndexOf(Languages, lang);
            return Split(Names[type], index < 0 ? new[] { 0 } : new[] { index, 0 });
        }

        /// <summary>Every language's names, English first.</summary>
        public static string[] GetAllLocalizedPropertyNames(PropertyType type)
            => Split(Names[type], Enumerable.Range(0, Languages.Length));

        public static string[] GetCommonCategoryNames() => Split(CategoryNames, Enumerable.Range(0, Languages.Length));

        public static bool IsPropertyNameMatch(string name, PropertyType type)
            => !string.IsNullOrWhiteSpace(name)
               && GetAllLocalizedPropertyNames(type).Contains(name.Trim(), StringComparer.OrdinalIgnoreCase);

        private static string[] Split(string[] perLanguage, IEnumerable<int> languages)
            => languages.SelectMany(i => perLanguage[i].Split('|')).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
