#region

using Tortabex.Data.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

#endregion

namespace Tortabex.Data.Common
{
    /// <summary>
    /// Exception lancée lors du parsing d'un chemin avec une synthaxe incorrecte ou si les paramètres sont incorrects
    /// </summary>
    [Serializable]
    public class InvalidPathSyntaxException : Exception
    {
        public InvalidPathSyntaxException()
            : base()
        {
        }
        public InvalidPathSyntaxException(string message)
            : base(message)
        {
        }
        public InvalidPathSyntaxException(string message, Exception inner)
            : base(message, inner)
        {
        }
        protected InvalidPathSyntaxException(
          SerializationInfo info,
          StreamingContext context)
            : base(info, context)
        {
        }
    }
    /// <summary>
    /// Classe statique fournissant des méthodes pour le support du parsing des chemins d'accès
    /// aux éléments de la base de données
    /// </summary>
    public static class DSPathParser
    {

        /// <summary>
        /// Classe représentant un élément d'un chemin analysé
        /// </summary>
        public class DSPathItem
        {

            #region Properties

            /// <summary>
            /// A path element: a key name, or a property name when it followed ':'.
            /// </summary>
            readonly string name;
            readonly bool is_property;
            public string Name { get { return name; } }
            public bool IsProperty { get { return is_property; } }

            #endregion

            #region Constructors

            public DSPathItem(string name, bool is_property)
            {
                this.name = name;
                this.is_property = is_property;
            }
            public override string ToString()
            {
                return "[" + (IsProperty ? "property" : "key") + "] " + name;
            }

            #endregion

        }

        #region Public Constants

        const char databasePropertyNameSeparatorChar = ':';

        const string databasePropertyNameSeparator = ":";

        /// <summary>
        /// Séparateurs de chemins officiels supportés
        /// </summary>
        readonly static string[] databasePathSeparator = new string[] { @"/", @"\" };

        /// <summary>
        /// Séparateurs de chemins officiels supportés sous forme de tableaux
        /// </summary>
        readonly static char[] databasePathSeparatorChars = new char[] { '/', '\\' };

        /// <summary>
        /// Retourne les séparateurs de chemins supportés
        /// </summary>
        public static string[] DatabasePathSeparator { get { return databasePathSeparator; } }

        /// <summary>
        /// Retourne le séparateur de chemin par défaut
        /// </summary>
        public static string DatabaseDefaultPathSeparator { get { return databasePathSeparator[0]; } }

        readonly static string externalLinkDrive = "?LINK?:";

        readonly static string assemblyLinkDrive = "?ASM?:";

        /// <summary>
        /// Both separators and ':' are invalid in names, so a name can never be mistaken for a
        /// multi-part path.
        /// </summary>
        private static readonly string[] databaseNameInvalidChar = { @"/", @"\", "?", "*", ":", "\0" };

        private static readonly char[] databaseNameInvalidCharChar = { '/', '\\', '?', '*', ':', '\0' };

        /// <summary>
        /// Retourne la liste des caractères invalides sous forme de chaîne de caractères sans espaces entre les éléments
        /// </summary>
        public static string InvalidPathCharsStringNoSpace { get { string rstr = ""; foreach (var str in DatabaseNameInvalidChar) rstr += str; return rstr; } }

        /// <summary>
        /// Retourne la liste des caractères invalides sous forme de chaîne de caractères
        /// </summary>
        public static string InvalidPathCharsString { get { string rstr = ""; foreach (var str in DatabaseNameInvalidChar) rstr += str + " "; return rstr; } }

        /// <summary>
        /// Retourne le disque contenant un lien vers un type du framework
        /// </summary>
        public static string AssemblyLinkDrive { get { return assemblyLinkDrive; } }

        /// <summary>
        /// Retourne le disque contenant un lien vers un objet distant
        /// </summary>
        public static string ExternalLinkDrive { get { return externalLinkDrive; } }

        /// <summary>
        /// Retourne un tableau des caractères invalides dans un nom de fichier
        /// </summary>
        public static string[] DatabaseNameInvalidChar
        {
            get
            {
                return databaseNameInvalidChar;
            }
        }

        /// <summary>
        /// Retourne un tableau des caractères invalides dans un nom de fichier sous forme de char
        /// </summary>
        public static char[] DatabaseNameInvalidCharChar
        {
            get
            {
                return databaseNameInvalidCharChar;
            }
        }

        /// <summary>
        /// Retourne le séparateur de nom de clés et de noms de propriété.
        /// </summary>
        public static string DatabasePropertyNameSeparator { get { return databasePropertyNameSeparator; } }
        #endregion

        #region public static fonctions

        /// <summary>
        /// Indique si <i>Path</i> fait référence à un chemin de plus d'un élément
        /// </summary>
        /// <param name="Path">Chemin d'accès d'une base à tester</param>
        /// <returns>vrai si plus d'un élément est indiqué dans le chemin</returns>
        public static bool IsMultipartPath(string Path)
        {
            // True when the path holds any '/', '\' or ':', e.g. "a/b" or "a:p"; a single name
            // gives false.
            if (Path == null || Path == "")
                return false;

            int i = StringHelper.IndexOf(Path, DatabasePathSeparator);
            return i > -1 || Path.IndexOf(databasePropertyNameSeparatorChar) > -1;
        }


        /// <summary>
        /// Retourne le chemin parent pour un objet du chemin d'accès spécifié
        /// </summary>
        /// <param name="path">Chemin dont on demande le chemin parent</param>
        /// <returns>null si la base courante est la base racine. Le chemin parent sinon</returns>
        public static string ExtractParentPath(string path)
        {
            // Cuts at the last separator (':', '/' or '\'), e.g. "a/b:p" gives "a/b". A path with
            // no separator gives "", the root.
            if (string.IsNullOrEmpty(path))
                return null;

            int i = path.Length;

            for (; i > 0; i--)
            {
                if (generalPathSeparatorString.IndexOf(path[i - 1]) > -1)
                {
                    i--;
                    break;
                }
            }

            return path.Substring(0, i);
        }

        /// <summary>
        /// Retourne le tableau contenant les éléments du chemin spécifié
        /// </summary>
        /// <param name="path">chemin d'accès à analyser</param>
        /// <returns>Le tableau contenant les éléments composant le chemin</returns>
        public static DSPathItem[] ParsePath(string path)
        {
            // Parses "a/b:p" into [key a, key b, property p]. Repeated '/' or '\' are skipped, and
            // a ':' marks only the next element as a property. Results are cached per exact
            // string, and the cached array is shared, so callers must not modify it.
            if (string.IsNullOrEmpty(path))
                return nullPath;

            lock (path_cache)
            {
                DSPathItem[] result;

                if (path_cache.TryGetValue(path, out result))
                {
                    return result;
                }
            }

            var p_result = new List<DSPathItem>();

            bool IsProperty = false;

            int start = 0;
            int i = 0;

            for (; i < path.Length; i++)
            {
                var current_fn_char = path[i];
                if (current_fn_char == databasePropertyNameSeparatorChar)
                {
                    // ':' straight after another ':' (an empty name) is rejected; a leading ':' is
                    // allowed and makes the first element a property.
                    if (i > 0 && i - start <= 0)
                    {
                        throw new InvalidPathSyntaxException(": après un nom évalué comme vide");
                    }
                    if (i - start > 0)
                    {
                        p_result.Add(new DSPathItem(path.Substring(start, i - start), IsProperty));
                    }
                    start = i + 1;
                    IsProperty = true;
                }
                else if (StringHelper.IsCharOf(current_fn_char, databasePathSeparatorChars))
                {
                    // A separator right after ':' would leave an empty property name.
                    if (i > 0)
                    {
                        if (path[i - 1] == databasePropertyNameSeparatorChar)
                        {
                            throw new InvalidPathSyntaxException("Séparateur après un nom de propriété nul");
                        }
                    }
                    if (i - start > 0)
                    {
                        p_result.Add(new DSPathItem(path.Substring(start, i - start), IsProperty));
                        start = i + 1;
                        IsProperty = false;
                    }
                    else
                    {
                        start = i + 1;
                    }
                }
            }
            if (path.Length - start > 0)
            {
                p_result.Add(new DSPathItem(path.Substring(start, path.Length - start), IsProperty));
            }
            var r_result = p_result.ToArray();
            // The cache keeps insertion order in path_cache_keys and drops the oldest entries
            // beyond MAX_CACHE_ENTRIES, at most three per call.
            lock (path_cache)
            {
                // Indexer assignment because another thread may have parsed and cached the same
                // path in the meantime.
                path_cache[path] = r_result;
                path_cache_keys.Add(path);

                for (i = 0; i < 3; i++)
                {
                    if (path_cache_keys.Count > MAX_CACHE_ENTRIES)
                    {
                        path_cache.Remove(path_cache_keys[0]);
                        path_cache_keys.RemoveAt(0);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            return r_result;
        }

        /// <summary>
        /// Alternative parsing step for a path separator: an empty pending name is only an error
        /// when a property was expected.
        /// </summary>
        static void PathParse_CheckPathSeparator(List<DSPathItem> result, ref StringBuilder c_path, ref bool is_prop)
        {
            if (c_path.Length < 1)
            {
                if (is_prop)
                    throw new InvalidPathSyntaxException("séparateur après un nom de propriété nul");
                return;
            }
            result.Add(new DSPathItem(c_path.ToString(), is_prop));
            c_path.Remove(0, c_path.Length);
            is_prop = false;
        }

        /// <summary>
        /// Alternative parsing step for ':': an empty name is allowed only at position 0, where it
        /// makes the first element a property.
        /// </summary>
        static void PathParser_CheckPropertySeparator(List<DSPathItem> result, ref StringBuilder c_path, ref bool is_prop, int i)
        {
            if (c_path.Length < 1)
            {
                if (i > 0)
                    throw new InvalidPathSyntaxException(": après un nom évalué comme vide");
                else
                    is_prop = true;
                return;
            }

            result.Add(new DSPathItem(c_path.ToString(), is_prop));
            c_path.Remove(0, c_path.Length);
            is_prop = true;
        }

        /// <summary>
        /// Retourne le chemin parent et le nom de l'enfant à partir d'un chemin d'accès
        /// </summary>
        /// <param name="Child">Chemin d'accès d'un élément (le dernier élément est considéré comme l'enfant)</param>
        /// <param name="add_prefix">Indique si l'on doit ajouter un préfix ':' si l'élément est une propriété</param>
        /// <param name="child_elem">Nom de l'élément sans son chemin d'accès</param>
        /// <returns>Le chemin d'accès</returns>
        public static string GetParentPath(string Child, bool add_prefix, out string child_elem)
        {
            // Splits "a/b:p" into parent "a/b" and child "p", or ":p" when add_prefix is set. An
            // empty path gives "" and "".
            DSPathItem child = null;
            var parent = GetParentPathItems(Child, out child);
            string rstr = BuildPathString(parent);

            child_elem = child != null ? child.Name : "";

            if (add_prefix && child != null && child.IsProperty)
                child_elem = databasePropertyNameSeparator + child_elem;
            return rstr;
        }

        /// <summary>
        /// Joins items with ':' before a property and '/' otherwise, so the separator reflects the
        /// element after it.
        /// </summary>
        public static string BuildPathString(DSPathItem[] items)
        {
            string rstr = "";
            for (int i = 0; i < items.Length; i++)
            {
                rstr += items[i].Name;
                if (i + 1 < items.Length)
                    rstr += items[i + 1].IsProperty ? databasePropertyNameSeparator : databasePathSeparator[0];
            }
            return rstr;
        }
        /// <summary>
        /// Retourne le chemin parent et le nom de l'enfant à partir d'un chemin d'accès
        /// </summary>
        /// <param name="Child">Chemin d'accès d'un élément (le dernier élément est considéré comme l'enfant)</param>
        /// <param name="child">élément situé au bout du chemin d'accès</param>
        public static DSPathItem[] GetParentPathItems(string Child, out DSPathItem child)
        {
            //Séparation du Parent et de l'enfant dans le path
            var result = new List<DSPathItem>();
            result.AddRange(ParsePath(Child));
            child = null;
            if (result.Count > 0)
            {
                child = result[result.Count - 1];
                result.RemoveAt(result.Count - 1);//On retire le dernier élément de la liste car il fait partit de l'enfant et pas du chemin
            }
            return result.ToArray();
        }
        /// <summary>
        /// Retourne un chemin normalisé
        /// </summary>
        /// <param name="path">Chemin à normaliser</param>
        /// <returns>Le chemin normalisé</returns>
        public static string NormalizePath(string path)
        {
            return NormalizePath(path, false);
        }

        /// <summary>
        /// Retourne un chemin normalisé
        /// </summary>
        /// <param name="path">Chemin à normaliser</param>
        /// <param name="FileSystemMode">Indique si le chemin doit être traité comme un chemin du système de fichiers</param>
        /// <returns>Le chemin normalisé</returns>
        public static string NormalizePath(string path, bool FileSystemMode)
        {
            // Database mode normalises by parse and rebuild, so "\\a\\\\b" becomes "a/b".
            if (!FileSystemMode)
            {
                var r = ParsePath(path);
                return BuildPathString(r);
            }

            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");

            // File-system mode only drops empty segments, splitting on the platform separator
            // alone.
            var parts = path.Split(new[] { System.IO.Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            string rstr = "";
            for (int i = 0; i < parts.Length; i++)
            {
                rstr += parts[i];
                if (i + 1 < parts.Length)
                    rstr += System.IO.Path.DirectorySeparatorChar;
            }
            return rstr;
        }

        /// <summary>
        /// Vérifie si un nom est valide en le comparant au nom null et aux caractères
        /// invalides
        /// </summary>
        /// <param name="name">Nom à vérifier</param>
        public static void CheckNamePath(string name)
        {
            if (name == null || name == "")
                throw new ArgumentNullException("name");

            if (!IsValidNamePath(name))
                throw new InvalidPathSyntaxException("Invalid Name");
        }

        /// <summary>
        /// Vérifie si un nom est valide en le comparant au caractères invalides
        /// </summary>
        /// <param name="name">Nom à vérifier</param>
        public static bool IsValidNamePath(string name)
        {
            return StringHelper.IndexOf(name, DatabaseNameInvalidCharChar) < 0;
        }

        /// <summary>
        /// Vérifie si la cible du lien fourni est un lien pour le module d'assemblies
        /// </summary>
        /// <param name="HardLinkTarget">Valeur textuelle du lien</param>
        /// <returns>vrai si le lien désigne une cible du module d'assemblies</returns>
        public static bool IsAssemblyLink(string HardLinkTarget)
        {
            // Case-insensitive prefix test for the assembly link drive; null or shorter strings
            // give false.
            return HardLinkTarget == null ? false : HardLinkTarget.Length < AssemblyLinkDrive.Length ? false : HardLinkTarget.Substring(0, AssemblyLinkDrive.Length).Equals(AssemblyLinkDrive, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Vérifie si la cible du lien fourni est un lien pour un objet dans un autre banque de données ou dans une autre partie du processus
        /// </summary>
        /// <param name="HardLinkTarget">Valeur textuelle du lien</param>
        /// <returns>vrai si le lien désigne une cible externe</returns>
        public static bool IsExternalLink(string HardLinkTarget)
        {
            return HardLinkTarget == null ? false : HardLinkTarget.Length < ExternalLinkDrive.Length ? false : HardLinkTarget.Substring(0, ExternalLinkDrive.Length).Equals(ExternalLinkDrive, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Construit le chemin relatif de <paramref name="path"/> en utilisant <paramref name="relativeTo"/> en tant du chemin racine.
        /// </summary>
        /// <param name="relativeTo">Chemin en prenant comme racine duquel on doit retourner <paramref name="path"/></param>
        /// <param name="path">Chemin à convertir en chemin relatif.</param>
        /// <param name="mustHaveSameRoot">Si aucun chemin relatif n'a pu être bâti (les chemins ne sont pas les mêmes), une exception est émise.</param>
        /// <returns></returns>
        public static string BuildRelativePath(string relativeTo, string path, bool mustHaveSameRoot)
        {
            return BuildRelativePath(relativeTo, path, true, mustHaveSameRoot);
        }
        /// <summary>
        /// Construit le chemin relatif de <paramref name="path"/> en utilisant <paramref name="relativeTo"/> en tant du chemin racine.
        /// </summary>
        /// <param name="relativeTo">Chemin en prenant comme racine duquel on doit retourner <paramref name="path"/></param>
        /// <param name="path">Chemin à convertir en chemin relatif.</param>
        /// <param name="currentAsDot">Indique si un des chemins fournis correspond à un chemin vide, le résultat doit-il correspondre à "." ou "" ? (donc current as dot doit valoir true ou false)</param>
        /// <param name="mustHaveSameRoot">Si aucun chemin relatif n'a pu être bâti (les chemins ne sont pas les mêmes), une exception est émise.</param>
        /// <returns></returns>
        public static string BuildRelativePath(string relativeTo, string path, bool currentAsDot, bool mustHaveSameRoot)
        {
            // Splits both paths on '/' and '\' and counts the leading keys they share, compared
            // case-insensitively. Example: relativeTo "a/b/c" and path "a/d" share 1 key, giving
            // "../../d" with the platform separator.
            if (relativeTo == null || relativeTo == "")
                throw new ArgumentNullException(nameof(relativeTo));
            if (path == null || path == "")
                return currentAsDot ? "." : "";

            var sep = DatabasePathSeparator;

            var relativeToKeys = relativeTo.Split(sep, StringSplitOptions.RemoveEmptyEntries);
            var cPathKeys = path.Split(sep, StringSplitOptions.RemoveEmptyEntries);

            if (relativeToKeys.Length < 1)
                throw new ArgumentNullException(nameof(relativeTo));

            if (cPathKeys.Length < 1)
                return currentAsDot ? "." : "";

            int rootIndex = 0;

            for (int i = 0; i < relativeToKeys.Length; i++)
            {
                if (!(i < cPathKeys.Length))
                {
                    break;
                }
                if (relativeToKeys[i].Equals(cPathKeys[i], StringComparison.OrdinalIgnoreCase))
                    rootIndex++;//On compte le nombre de keys communes
                else
                    break;//Sinon on sort de la boucle
            }

            // With mustHaveSameRoot, paths sharing no first key throw instead of producing a chain
            // of "..".
            if (mustHaveSameRoot)
            {
                //Si relative n'a aucune clef commune avec path, clairement il n'y a aucune propriété
                if (rootIndex < 1)
                {
                    throw new ArgumentException("InvalidPath : les chemins n'ont pas les même racines");
                }
            }

            string nPath = "";

            //Si on est sur le même chemin, aucune clef donc on retourne juste le ./
            if (rootIndex == relativeToKeys.Length)
                nPath = currentAsDot ? "." + System.IO.Path.DirectorySeparatorChar : "";

            // Only reachable when path is a strict ancestor: one ".." per missing key, e.g.
            // "a/b/c" and "a" give "../..".
            if (rootIndex > cPathKeys.Length)
            {
                //On remonte des repertoires parent, un per clef
                while (rootIndex > cPathKeys.Length)
                {
                    nPath += "..";

                    if (rootIndex - 1 > cPathKeys.Length)
                        nPath += System.IO.Path.DirectorySeparatorChar;
                    rootIndex--;
                }
            }
            else
            {
                // hasLess records that ".." parts were written, so a separator goes between them
                // and the first remaining key.
                bool hasLess = false;
                //Si les  cPathKeys sont plus nombreuse que les racines
                //On remonte l'arborescence en fonction de la différence
                for (int i = 0; i < relativeToKeys.Length - rootIndex; i++)//Pour chaque clé différente de path
                {
                    hasLess = true;
                    nPath += "..";

                    if (i + 1 < relativeToKeys.Length - rootIndex)
                        nPath += System.IO.Path.DirectorySeparatorChar;
                }
                //On ajoute les clef restantes dans cPathKeys
                for (int i = rootIndex; i < cPathKeys.Length; i++)
                {
                    if (hasLess)
                    {
                        hasLess = false;
                        nPath += System.IO.Path.DirectorySeparatorChar;
                    }
                    nPath += cPathKeys[i];

                    if (i + 1 < cPathKeys.Length)
                        nPath += System.IO.Path.DirectorySeparatorChar;
                }
            }
            return nPath;
        }

        /// <summary>
        /// Trie un tableau de chemins d'accès
        /// </summary>
        /// <param name="paths"></param>
        /// <returns></returns>
        public static string[] SortPaths(string[] paths)
        {
            var comparers = new List<path_comparable>();

            for (int i = 0; i < paths.Length; i++)
            {
                comparers.Add(new path_comparable(paths[i]));
            }

            comparers.Sort();

            var result = new List<String>();

            for (int i = 0; i < comparers.Count; i++)
                result.Add(comparers[i].lPath);

            return result.ToArray();
        }
        #endregion
        class path_comparable : IComparable<path_comparable>
        {
            string path;
            public string lPath { get { return path; } }

            int size = 0;

            public path_comparable(string path)
            {
                this.path = path;

                size = path.Split(new [] { '/', '\\', ':' }, StringSplitOptions.RemoveEmptyEntries).Length;
            }

            public int CompareTo(path_comparable other)
            {
                if (other == null)
                    return 1;

                return this.size.CompareTo(other.size);
            }
        }

        /// <summary>
        /// Upper bound on cached parsed paths before the oldest are evicted.
        /// </summary>
        const int MAX_CACHE_ENTRIES = 64;

        static Dictionary<string, DSPathItem[]> path_cache = new Dictionary<string, DSPathItem[]>();

        static List<string> path_cache_keys = new List<string>();

        static DSPathItem[] nullPath = new DSPathItem[0];

        /// <summary>
        /// Separators ExtractParentPath cuts at, ':' included so a property's parent is its key.
        /// </summary>
        const String generalPathSeparatorString = ":/\\";
    }
}
