using System.Reflection;

namespace TeldeVia.WPF.Helpers.Converters
{
  
    /// <summary>
    /// Resolves a short page name such as "Settings" to the type named SettingsPage in the pages
    /// namespace.
    /// </summary>
    internal class NameToPageTypeConverter
    {
        /// <summary>
        /// Get all the pages from the assembly
        /// </summary>
        private static readonly Type[] PageTypes = 
            Assembly.GetExecutingAssembly()
                .GetTypes()
                .Where(t => t.Namespace?.StartsWith("TeldeVia.WPF.Views.Pages") == true)
                .ToArray();

        /// <summary>
        /// The comparison is case-insensitive and ignores surrounding whitespace, and it returns
        /// null when no page type matches.
        /// </summary>
        public static Type? Convert(string pageName)
        {
            // Add the suffix to the page name
            pageName = pageName.Trim().ToLower() + "page";

            // Find the corresponding page type based on the simplified name
            return PageTypes.FirstOrDefault(singlePageType => singlePageType.Name.ToLower() == pageName);
        }
    }
}
