/*
 * Exposes, through a static property, the assembly that contains this class.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;

namespace TeldeVia
{
    internal class GalleryAssembly
    {
        public static Assembly Asssembly
        {
            get
            {
                // Returns the assembly holding this code, not the caller's assembly.
                return Assembly.GetExecutingAssembly();
            }
        }
    }
}
