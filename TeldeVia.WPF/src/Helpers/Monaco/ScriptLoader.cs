/*
 * Reads script text from a file on disk or from a resource embedded in an assembly, and pairs it
 * with a Monaco language that MapLanguage picks from the name's extension. Both loaders validate
 * their arguments first and throw FileNotFoundException when the source cannot be found. Both
 * return a tuple of content then language, so callers get the same shape from either source. The
 * language depends only on the last extension of the path or resource name, never on the content.
 */
using System;
using System.IO;
using System.Linq;
using TeldeVia.WPF.Models.Monaco;

namespace TeldeVia.WPF.Helpers.Monaco
{
    /// <summary>
    /// Holds only static members and no state, so the loaders are called without creating an
    /// instance.
    /// </summary>
    public class ScriptLoader
    {
        /// <summary>
        /// Loads a script from the specified file path into Monaco language type and script content.
        /// </summary>
        /// <param name="filePath">Script file to be loaded</param>
        /// <exception cref="FileNotFoundException"></exception>
        public static (string,MonacoLanguage) LoadScript(string filePath)
        {
            // A null path throws ArgumentNullException, and an empty or whitespace-only path
            // throws ArgumentException, before any disk access.
            ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
            // A missing path is reported with its own message and with the path set as the
            // exception's FileName.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"Script file '{filePath}' was not found.", filePath);
            }

            // The whole file is read into one string, with ReadAllText choosing the encoding from
            // any byte order mark.
            var content = File.ReadAllText(filePath);
            var language = MapLanguage(filePath);
            return (content,language);
        }

        /// <summary>
        /// Loads a script from an embedded resource in the specified assembly, returning its content and Monaco language type.
        /// </summary>
        /// <exception cref="FileNotFoundException"></exception>
        public static (string,MonacoLanguage) LoadScriptFromResource(System.Reflection.Assembly assembly, string resourceName)
        {
            // A null assembly throws ArgumentNullException before the resource name is checked.
            ArgumentNullException.ThrowIfNull(assembly);
            ArgumentException.ThrowIfNullOrWhiteSpace(resourceName);

            // The name must be the full manifest resource name, which usually includes the
            // assembly's default namespace and folder path; a null stream means no resource by
            // that exact name exists.
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                throw new FileNotFoundException($"Embedded script resource '{resourceName}' was not found.", resourceName);
            }

            // The using declarations dispose the reader and the stream when the method returns,
            // after the content has been read.
            using var reader = new StreamReader(stream);
            var content = reader.ReadToEnd();
            // Resource names use dots as separators, but only the final dot counts, so a name
            // ending in .sample.py still maps by ".py".
            var language = MapLanguage(resourceName);
            return (content, language);
        }

        /// <summary>
        /// Maps a file path or resource name to a Monaco language type based on its file extension.
        /// </summary>
        private static MonacoLanguage MapLanguage(string filePathOrResourceName)
        {
            // Path.GetExtension returns the last extension including its dot, or an empty string
            // when there is none; lowering it makes ".PY" and ".py" match the same case.
            var extension = Path.GetExtension(filePathOrResourceName).ToLowerInvariant();
            // Several extensions share one language, for instance .h with .cpp and .yml with
            // .yaml. Anything unlisted, including a name with no extension at all, falls through
            // to MonacoLanguage.Pla. A file named just Dockerfile therefore gets Pla, since only
            // names ending in ".dockerfile" reach the Dockerfile case.
            return extension switch
            {
                ".abap" => MonacoLanguage.Abap,
                ".cls" => MonacoLanguage.Apex,
                ".azcli" => MonacoLanguage.Azcli,
                ".bat" => MonacoLanguage.Bat,
                ".bicep" => MonacoLanguage.Bicep,
                ".ligo" => MonacoLanguage.Cameligo,
                ".clj" => MonacoLanguage.Clojure,
                ".cljs" => MonacoLanguage.Clojure,
                ".coffee" => MonacoLanguage.Coffee,
                ".cpp" => MonacoLanguage.Cpp,
                ".h" => MonacoLanguage.Cpp,
                ".cs" => MonacoLanguage.Csharp,
                ".csp" => MonacoLanguage.Csp,
                ".css" => MonacoLanguage.Css,
                ".cypher" => MonacoLanguage.Cypher,
                ".dart" => MonacoLanguage.Dart,
                ".dockerfile" => MonacoLanguage.Dockerfile,
                ".ecl" => MonacoLanguage.Ecl,
                ".ex" => MonacoLanguage.Elixir,
                ".exs" => MonacoLanguage.Elixir,
                ".flow9" => MonacoLanguage.Flow9,
                ".ftl" => MonacoLanguage.FreeMarker2,
                ".fs" => MonacoLanguage.Fsharp,
                ".fsx" => MonacoLanguage.Fsharp,
                ".go" => MonacoLanguage.Go,
                ".graphql" => MonacoLanguage.GraphQl,
                ".hbs" => MonacoLanguage.Hadnlebars,
                ".hcl" => MonacoLanguage.Hcl,
                ".html" => MonacoLanguage.Html,
                ".ini" => MonacoLanguage.Ini,
                ".java" => MonacoLanguage.Java,
                ".js" => MonacoLanguage.JavaScript,
                ".jl" => MonacoLanguage.Julia,
                ".kt" => MonacoLanguage.Kotlin,
                ".less" => MonacoLanguage.Less,
                ".lx" => MonacoLanguage.Lexon,
                ".liquid" => MonacoLanguage.Liquid,
                ".lua" => MonacoLanguage.Lua,
                ".m3" => MonacoLanguage.M3,
                ".md" => MonacoLanguage.Markdown,
                ".s" => MonacoLanguage.Mips,
                ".asm" => MonacoLanguage.Mips,
                ".msdax" => MonacoLanguage.Msdax,
                ".mysql" => MonacoLanguage.MySql,
                ".m" => MonacoLanguage.ObjectiveC,
                ".pas" => MonacoLanguage.Pascal,
                ".pl" => MonacoLanguage.Perl,
                ".pm" => MonacoLanguage.Perl,
                ".pgsql" => MonacoLanguage.Pgsql,
                ".php" => MonacoLanguage.Php,
                ".pla" => MonacoLanguage.Pla,
                ".dats" => MonacoLanguage.Postiats,
                ".pq" => MonacoLanguage.PowerQuery,
                ".ps1" => MonacoLanguage.Powershell,
                ".proto" => MonacoLanguage.ProtoBuf,
                ".pug" => MonacoLanguage.Pug,
                ".py" => MonacoLanguage.Python,
                ".qs" => MonacoLanguage.Qsharp,
                ".r" => MonacoLanguage.R,
                ".cshtml" => MonacoLanguage.Razor,
                ".redis" => MonacoLanguage.Redis,
                ".redshift" => MonacoLanguage.Redshift,
                ".rst" => MonacoLanguage.RestructuredText,
                ".rb" => MonacoLanguage.Ruby,
                ".rs" => MonacoLanguage.Rust,
                ".sb" => MonacoLanguage.Sb,
                ".scala" => MonacoLanguage.Scala,
                ".scm" => MonacoLanguage.Scheme,
                ".scss" => MonacoLanguage.Scss,
                ".sh" => MonacoLanguage.Shell,
                ".sol" => MonacoLanguage.Solidity,
                ".aes" => MonacoLanguage.Sophia,
                ".sparql" => MonacoLanguage.Sparql,
                ".sql" => MonacoLanguage.Sql,
                ".st" => MonacoLanguage.St,
                ".swift" => MonacoLanguage.Swift,
                ".sv" => MonacoLanguage.SystemVeriLog,
                ".svh" => MonacoLanguage.SystemVeriLog,
                ".tcl" => MonacoLanguage.Tcl,
                ".twig" => MonacoLanguage.Twig,
                ".ts" => MonacoLanguage.TypeScript,
                ".vb" => MonacoLanguage.Vb,
                ".xml" => MonacoLanguage.Xml,
                ".yaml" => MonacoLanguage.Yaml,
                ".yml" => MonacoLanguage.Yaml,
                _ => MonacoLanguage.Pla,
            };
        }
    }
}
