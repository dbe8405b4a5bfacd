/*
 * Classifies a file as plain text, binary or unknown from two lookup tables: one keyed by whole
 * file name and one by extension, both compared by ordinal, case-insensitive rules. GetFileType
 * handles an empty or null name first, then tries the name table, then the extension table, and
 * answers Unknown when nothing matches. Each table is built on first need by its Initialize method
 * and kept in a static field for later calls, so the extension table is not built until some call
 * misses the name table. The extension passed in must carry its leading dot to match any key.
 */
using System.Collections.Generic;
using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Static, with no instance state; the two cached tables at the bottom are shared by every
    /// caller in the process.
    /// </summary>
    public static class WellKnownFileTypes
    {
        /// <summary>
        /// Returns the type for one file. fileName is matched whole against the name table and
        /// extension against the extension table, and a name hit wins without looking at the
        /// extension. Traced: ("Makefile", "") hits MAKEFILE and gives PlainText; ("Makefile.am",
        /// ".am") misses the name table, then hits .AM and gives PlainText; ("photo.JPG", ".JPG")
        /// gives Binary; ("notes", "") misses both and gives Unknown.
        /// </summary>
        public static FileType GetFileType(string fileName, string extension)
        {
            // An empty or null name ends the call with Unknown before either table is touched,
            // even when extension is a listed one, so ("", ".txt") gives Unknown.
            if (string.IsNullOrEmpty(fileName))
                return FileType.Unknown;

            // Builds the name table on the first call that gets past the empty-name check; later
            // calls reuse the cached dictionary.
            if (mWellKnownFileNames == null)
                mWellKnownFileNames = InitializeWellKnownFileNames();

            FileType result;

            // The name table's comparer ignores case, so "makefile", "Makefile" and "MAKEFILE" all
            // hit. The match is on the whole string, so "Makefile.bak" misses here and falls
            // through to the extension table.
            if (mWellKnownFileNames.TryGetValue(fileName, out result))
                return result;

            // Built only after a name miss, so the extension table stays null as long as every
            // call is settled by the empty check or by name.
            if (mWellKnownExtensions == null)
                mWellKnownExtensions = InitializeWellKnownExtensions();

            FileType type;

            // extension must not be null here, since Dictionary.TryGetValue throws
            // ArgumentNullException on a null key; an empty string is allowed and simply misses.
            // Keys include the leading dot, so "txt" without a dot misses while ".txt" gives
            // PlainText.
            if (mWellKnownExtensions.TryGetValue(extension, out type))
                return type;

            // Reached when neither table has an entry, including every call with an empty
            // extension and an unlisted name.
            return FileType.Unknown;
        }

        /// <summary>
        /// Builds the extension-to-type table once; GetFileType stores the result in
        /// mWellKnownExtensions. Keys are written in upper case with a leading dot, but the
        /// comparer makes case irrelevant at lookup. Add throws ArgumentException on a key already
        /// present, and the comparer treats ".txt" and ".TXT" as the same key. An entry that
        /// differs from an existing one only by case therefore makes the first extension lookup
        /// throw.
        /// </summary>
        static Dictionary<string, FileType> InitializeWellKnownExtensions()
        {
            // OrdinalIgnoreCase compares characters without culture rules, so a match does not
            // depend on the current culture of the thread doing the lookup.
            var wellKnownExtensions = new Dictionary<string, FileType>(
                StringComparer.OrdinalIgnoreCase);

            // First PlainText block, sorted alphabetically by key; keeping that order puts a
            // would-be duplicate next to its existing entry.
            wellKnownExtensions.Add(".ADA", FileType.PlainText);
            wellKnownExtensions.Add(".AM", FileType.PlainText);
            wellKnownExtensions.Add(".APPLESCRIPT", FileType.PlainText);
            wellKnownExtensions.Add(".ASA", FileType.PlainText);
            wellKnownExtensions.Add(".ASAX", FileType.PlainText);
            wellKnownExtensions.Add(".ASCX", FileType.PlainText);
            wellKnownExtensions.Add(".ASHX", FileType.PlainText);
            wellKnownExtensions.Add(".ASIX", FileType.PlainText);
            wellKnownExtensions.Add(".ASMX", FileType.PlainText);
            wellKnownExtensions.Add(".ASP", FileType.PlainText);
            wellKnownExtensions.Add(".ASPX", FileType.PlainText);
            wellKnownExtensions.Add(".ATOM", FileType.PlainText);
            wellKnownExtensions.Add(".AXAML", FileType.PlainText);
            wellKnownExtensions.Add(".AXML", FileType.PlainText);
            wellKnownExtensions.Add(".BAS", FileType.PlainText);
            wellKnownExtensions.Add(".BASH", FileType.PlainText);
            wellKnownExtensions.Add(".BASHRC", FileType.PlainText);
            wellKnownExtensions.Add(".BASH_ALIASES", FileType.PlainText);
            wellKnownExtensions.Add(".BASH_LOGIN", FileType.PlainText);
            wellKnownExtensions.Add(".BASH_LOGOUT", FileType.PlainText);
            wellKnownExtensions.Add(".BASH_PROFILE", FileType.PlainText);
            wellKnownExtensions.Add(".BAT", FileType.PlainText);
            wellKnownExtensions.Add(".BOWERRC", FileType.PlainText);
            wellKnownExtensions.Add(".BPMN", FileType.PlainText);
            wellKnownExtensions.Add(".BRS", FileType.PlainText);
            wellKnownExtensions.Add(".C", FileType.PlainText);
            // The plus and minus signs in .C++ and .C-- are matched literally, since lookup is a
            // plain string comparison and not a pattern.
            wellKnownExtensions.Add(".C++", FileType.PlainText);
            wellKnownExtensions.Add(".C--", FileType.PlainText);
            wellKnownExtensions.Add(".CAKE", FileType.PlainText);
            wellKnownExtensions.Add(".CBL", FileType.PlainText);
            wellKnownExtensions.Add(".CC", FileType.PlainText);
            wellKnownExtensions.Add(".CGINC", FileType.PlainText);
            wellKnownExtensions.Add(".CJS", FileType.PlainText);
            wellKnownExtensions.Add(".CLJ", FileType.PlainText);
            wellKnownExtensions.Add(".CLJC", FileType.PlainText);
            wellKnownExtensions.Add(".CLJS", FileType.PlainText);
            wellKnownExtensions.Add(".CLJX", FileType.PlainText);
            wellKnownExtensions.Add(".CLOJURE", FileType.PlainText);
            wellKnownExtensions.Add(".CMAKE", FileType.PlainText);
            wellKnownExtensions.Add(".CMD", FileType.PlainText);
            wellKnownExtensions.Add(".COFFEE", FileType.PlainText);
            wellKnownExtensions.Add(".COMPUTE", FileType.PlainText);
            wellKnownExtensions.Add(".CONF", FileType.PlainText);
            wellKnownExtensions.Add(".CONFIG", FileType.PlainText);
            // .CONTAINERFILE gives PlainText only through the extension, for names like
            // "app.Containerfile". Unlike DOCKERFILE it has no entry in the name table, so a file
            // named just "Containerfile" reaches this table with whatever extension the caller
            // passes and, with an empty one, ends as Unknown.
            wellKnownExtensions.Add(".CONTAINERFILE", FileType.PlainText);
            wellKnownExtensions.Add(".CPP", FileType.PlainText);
            wellKnownExtensions.Add(".CPT", FileType.PlainText);
            wellKnownExtensions.Add(".CPY", FileType.PlainText);
            wellKnownExtensions.Add(".CS", FileType.PlainText);
            wellKnownExtensions.Add(".CSH", FileType.PlainText);
            wellKnownExtensions.Add(".CSHRC", FileType.PlainText);
            wellKnownExtensions.Add(".CSHTML", FileType.PlainText);
            wellKnownExtensions.Add(".CSL", FileType.PlainText);
            wellKnownExtensions.Add(".CSON", FileType.PlainText);
            wellKnownExtensions.Add(".CSPROJ", FileType.PlainText);
            // A key with two dots matches only when the caller passes the whole ".csproj.user"
            // string as the extension. If the extension is given as just ".user", the .USER entry
            // below still yields PlainText, so both forms give the same answer.
            wellKnownExtensions.Add(".CSPROJ.USER", FileType.PlainText);
            wellKnownExtensions.Add(".CSS", FileType.PlainText);
            wellKnownExtensions.Add(".CSV", FileType.PlainText);
            wellKnownExtensions.Add(".CSX", FileType.PlainText);
            wellKnownExtensions.Add(".CTP", FileType.PlainText);
            wellKnownExtensions.Add(".CU", FileType.PlainText);
            wellKnownExtensions.Add(".CUH", FileType.PlainText);
            wellKnownExtensions.Add(".CXX", FileType.PlainText);
            wellKnownExtensions.Add(".DAE", FileType.PlainText);
            wellKnownExtensions.Add(".DART", FileType.PlainText);
            wellKnownExtensions.Add(".DBML", FileType.PlainText);
            wellKnownExtensions.Add(".DCD", FileType.PlainText);
            wellKnownExtensions.Add(".DFM", FileType.PlainText);
            wellKnownExtensions.Add(".DIFF", FileType.PlainText);
            wellKnownExtensions.Add(".DITA", FileType.PlainText);
            wellKnownExtensions.Add(".DITAMAP", FileType.PlainText);
            // Covers names like "web.Dockerfile" given with extension ".Dockerfile"; a file named
            // exactly "Dockerfile" is settled earlier by the DOCKERFILE entry in the name table.
            wellKnownExtensions.Add(".DOCKERFILE", FileType.PlainText);
            wellKnownExtensions.Add(".DOCKERIGNORE", FileType.PlainText);
            wellKnownExtensions.Add(".DPR", FileType.PlainText);
            wellKnownExtensions.Add(".DSP", FileType.PlainText);
            wellKnownExtensions.Add(".DSQL", FileType.PlainText);
            wellKnownExtensions.Add(".DTD", FileType.PlainText);
            wellKnownExtensions.Add(".DTML", FileType.PlainText);
            wellKnownExtensions.Add(".EBUILD", FileType.PlainText);
            wellKnownExtensions.Add(".EDITORCONFIG", FileType.PlainText);
            wellKnownExtensions.Add(".EDN", FileType.PlainText);
            wellKnownExtensions.Add(".EJS", FileType.PlainText);
            wellKnownExtensions.Add(".ENT", FileType.PlainText);
            wellKnownExtensions.Add(".ERB", FileType.PlainText);
            wellKnownExtensions.Add(".ES6", FileType.PlainText);
            wellKnownExtensions.Add(".EYAML", FileType.PlainText);
            wellKnownExtensions.Add(".EYML", FileType.PlainText);
            wellKnownExtensions.Add(".FRAG", FileType.PlainText);
            wellKnownExtensions.Add(".FRM", FileType.PlainText);
            wellKnownExtensions.Add(".FS", FileType.PlainText);
            wellKnownExtensions.Add(".FSI", FileType.PlainText);
            wellKnownExtensions.Add(".FSPROJ", FileType.PlainText);
            wellKnownExtensions.Add(".FSSCRIPT", FileType.PlainText);
            wellKnownExtensions.Add(".FSX", FileType.PlainText);
            wellKnownExtensions.Add(".FX", FileType.PlainText);
            wellKnownExtensions.Add(".FXH", FileType.PlainText);
            wellKnownExtensions.Add(".FXML", FileType.PlainText);
            wellKnownExtensions.Add(".GEMSPEC", FileType.PlainText);
            // Keys like .GITIGNORE, and dotfile keys such as .BASHRC above, match a file whose
            // whole name starts with a dot only if the extension passed is that whole name, e.g.
            // ".gitignore" for a file named ".gitignore".
            wellKnownExtensions.Add(".GITIGNORE", FileType.PlainText);
            wellKnownExtensions.Add(".GITIGNORE_GLOBAL", FileType.PlainText);
            wellKnownExtensions.Add(".GLSL", FileType.PlainText);
            wellKnownExtensions.Add(".GLTF", FileType.PlainText);
            wellKnownExtensions.Add(".GO", FileType.PlainText);
            wellKnownExtensions.Add(".GRADLE", FileType.PlainText);
            wellKnownExtensions.Add(".GROOVY", FileType.PlainText);
            wellKnownExtensions.Add(".GVY", FileType.PlainText);
            wellKnownExtensions.Add(".GYP", FileType.PlainText);
            wellKnownExtensions.Add(".GYPI", FileType.PlainText);
            wellKnownExtensions.Add(".H", FileType.PlainText);
            wellKnownExtensions.Add(".H++", FileType.PlainText);
            wellKnownExtensions.Add(".H--", FileType.PlainText);
            wellKnownExtensions.Add(".HANDLEBARS", FileType.PlainText);
            wellKnownExtensions.Add(".HAR", FileType.PlainText);
            wellKnownExtensions.Add(".HBS", FileType.PlainText);
            wellKnownExtensions.Add(".HH", FileType.PlainText);
            wellKnownExtensions.Add(".HJS", FileType.PlainText);
            wellKnownExtensions.Add(".HLSL", FileType.PlainText);
            wellKnownExtensions.Add(".HLSLI", FileType.PlainText);
            wellKnownExtensions.Add(".HPP", FileType.PlainText);
            wellKnownExtensions.Add(".HTM", FileType.PlainText);
            wellKnownExtensions.Add(".HTML", FileType.PlainText);
            wellKnownExtensions.Add(".HTMLS", FileType.PlainText);
            wellKnownExtensions.Add(".HTX", FileType.PlainText);
            wellKnownExtensions.Add(".HXX", FileType.PlainText);
            // Single-letter keys such as .I, like .C, .H, .M, .R and .T elsewhere, match only that
            // exact extension. ".ii" is its own key, and since no key matches by prefix, ".inl"
            // needs its own .INL entry rather than falling back to ".I".
            wellKnownExtensions.Add(".I", FileType.PlainText);
            wellKnownExtensions.Add(".ICED", FileType.PlainText);
            wellKnownExtensions.Add(".II", FileType.PlainText);
            wellKnownExtensions.Add(".IML", FileType.PlainText);
            wellKnownExtensions.Add(".INI", FileType.PlainText);
            wellKnownExtensions.Add(".INL", FileType.PlainText);
            wellKnownExtensions.Add(".INO", FileType.PlainText);
            wellKnownExtensions.Add(".IPP", FileType.PlainText);
            wellKnownExtensions.Add(".IPY", FileType.PlainText);
            wellKnownExtensions.Add(".IPYNB", FileType.PlainText);
            wellKnownExtensions.Add(".ISML", FileType.PlainText);
            wellKnownExtensions.Add(".JADE", FileType.PlainText);
            wellKnownExtensions.Add(".JAV", FileType.PlainText);
            wellKnownExtensions.Add(".JAVA", FileType.PlainText);
            wellKnownExtensions.Add(".JL", FileType.PlainText);
            wellKnownExtensions.Add(".JMX", FileType.PlainText);
            wellKnownExtensions.Add(".JS", FileType.PlainText);
            wellKnownExtensions.Add(".JSCSRC", FileType.PlainText);
            wellKnownExtensions.Add(".JSHTM", FileType.PlainText);
            wellKnownExtensions.Add(".JSLINTRC", FileType.PlainText);
            wellKnownExtensions.Add(".JSON", FileType.PlainText);
            wellKnownExtensions.Add(".JSONC", FileType.PlainText);
            wellKnownExtensions.Add(".JSONLD", FileType.PlainText);
            wellKnownExtensions.Add(".JSP", FileType.PlainText);
            wellKnownExtensions.Add(".JSX", FileType.PlainText);
            wellKnownExtensions.Add(".KSH", FileType.PlainText);
            wellKnownExtensions.Add(".KT", FileType.PlainText);
            wellKnownExtensions.Add(".KTS", FileType.PlainText);
            wellKnownExtensions.Add(".LATEX", FileType.PlainText);
            wellKnownExtensions.Add(".LAUNCH", FileType.PlainText);
            wellKnownExtensions.Add(".LAYOUT", FileType.PlainText);
            wellKnownExtensions.Add(".LESS", FileType.PlainText);
            wellKnownExtensions.Add(".LOG", FileType.PlainText);
            wellKnownExtensions.Add(".LUA", FileType.PlainText);
            wellKnownExtensions.Add(".M", FileType.PlainText);
            wellKnownExtensions.Add(".MAK", FileType.PlainText);
            wellKnownExtensions.Add(".MAP", FileType.PlainText);
            wellKnownExtensions.Add(".MARKDN", FileType.PlainText);
            wellKnownExtensions.Add(".MARKDOWN", FileType.PlainText);
            // Each spelling here (.MD, .MDOWN, .MDWN and so on) is its own key; an unlisted
            // spelling such as ".mdx" ends as Unknown, since no key is matched by prefix.
            wellKnownExtensions.Add(".MD", FileType.PlainText);
            wellKnownExtensions.Add(".MDOC", FileType.PlainText);
            wellKnownExtensions.Add(".MDOWN", FileType.PlainText);
            wellKnownExtensions.Add(".MDS", FileType.PlainText);
            wellKnownExtensions.Add(".MDTEXT", FileType.PlainText);
            wellKnownExtensions.Add(".MDTXT", FileType.PlainText);
            wellKnownExtensions.Add(".MDWN", FileType.PlainText);
            wellKnownExtensions.Add(".MENU", FileType.PlainText);
            wellKnownExtensions.Add(".METAL", FileType.PlainText);
            wellKnownExtensions.Add(".MJS", FileType.PlainText);
            wellKnownExtensions.Add(".MK", FileType.PlainText);
            wellKnownExtensions.Add(".MKD", FileType.PlainText);
            wellKnownExtensions.Add(".MM", FileType.PlainText);
            wellKnownExtensions.Add(".MOD", FileType.PlainText);
            wellKnownExtensions.Add(".MXML", FileType.PlainText);
            wellKnownExtensions.Add(".MYAPP", FileType.PlainText);
            wellKnownExtensions.Add(".NF", FileType.PlainText);
            wellKnownExtensions.Add(".NPMRC", FileType.PlainText);
            wellKnownExtensions.Add(".NUSPEC", FileType.PlainText);
            wellKnownExtensions.Add(".OPML", FileType.PlainText);
            wellKnownExtensions.Add(".ORDEREDTEST", FileType.PlainText);
            wellKnownExtensions.Add(".OWL", FileType.PlainText);
            wellKnownExtensions.Add(".PAC", FileType.PlainText);
            wellKnownExtensions.Add(".PAS", FileType.PlainText);
            wellKnownExtensions.Add(".PATCH", FileType.PlainText);
            wellKnownExtensions.Add(".PERL", FileType.PlainText);
            wellKnownExtensions.Add(".PHP", FileType.PlainText);
            // Versioned keys .PHP3 to .PHP5 are listed one by one; ".php7" has no key and gives
            // Unknown.
            wellKnownExtensions.Add(".PHP3", FileType.PlainText);
            wellKnownExtensions.Add(".PHP4", FileType.PlainText);
            wellKnownExtensions.Add(".PHP5", FileType.PlainText);
            wellKnownExtensions.Add(".PHTML", FileType.PlainText);
            wellKnownExtensions.Add(".PJS", FileType.PlainText);
            wellKnownExtensions.Add(".PKS", FileType.PlainText);
            wellKnownExtensions.Add(".PL", FileType.PlainText);
            wellKnownExtensions.Add(".PLIST", FileType.PlainText);
            wellKnownExtensions.Add(".PM", FileType.PlainText);
            wellKnownExtensions.Add(".POD", FileType.PlainText);
            wellKnownExtensions.Add(".PODSPEC", FileType.PlainText);
            wellKnownExtensions.Add(".PRG", FileType.PlainText);
            wellKnownExtensions.Add(".PROFILE", FileType.PlainText);
            wellKnownExtensions.Add(".PROJ", FileType.PlainText);
            wellKnownExtensions.Add(".PROPS", FileType.PlainText);
            wellKnownExtensions.Add(".PROTO", FileType.PlainText);
            // Digits are compared like any other character: ".psd1" is PlainText here, while
            // ".psd" without the digit is in the Binary block.
            wellKnownExtensions.Add(".PS1", FileType.PlainText);
            wellKnownExtensions.Add(".PSD1", FileType.PlainText);
            wellKnownExtensions.Add(".PSGI", FileType.PlainText);
            wellKnownExtensions.Add(".PSH", FileType.PlainText);
            wellKnownExtensions.Add(".PSM1", FileType.PlainText);
            wellKnownExtensions.Add(".PSRC", FileType.PlainText);
            wellKnownExtensions.Add(".PSSC", FileType.PlainText);
            wellKnownExtensions.Add(".PT", FileType.PlainText);
            wellKnownExtensions.Add(".PUBLISHSETTINGS", FileType.PlainText);
            wellKnownExtensions.Add(".PUBXML", FileType.PlainText);
            wellKnownExtensions.Add(".PUG", FileType.PlainText);
            // .PY, .PYI and .PYW are PlainText while .PYC is in the Binary block; exact-key lookup
            // keeps these neighbours apart.
            wellKnownExtensions.Add(".PY", FileType.PlainText);
            wellKnownExtensions.Add(".PYI", FileType.PlainText);
            wellKnownExtensions.Add(".PYW", FileType.PlainText);
            wellKnownExtensions.Add(".R", FileType.PlainText);
            wellKnownExtensions.Add(".RAKE", FileType.PlainText);
            wellKnownExtensions.Add(".RB", FileType.PlainText);
            wellKnownExtensions.Add(".RBI", FileType.PlainText);
            wellKnownExtensions.Add(".RBX", FileType.PlainText);
            wellKnownExtensions.Add(".RBXLX", FileType.PlainText);
            wellKnownExtensions.Add(".RBXMX", FileType.PlainText);
            wellKnownExtensions.Add(".RDF", FileType.PlainText);
            wellKnownExtensions.Add(".RDLC", FileType.PlainText);
            wellKnownExtensions.Add(".REJ", FileType.PlainText);
            wellKnownExtensions.Add(".RESX", FileType.PlainText);
            wellKnownExtensions.Add(".RHISTORY", FileType.PlainText);
            wellKnownExtensions.Add(".RHTML", FileType.PlainText);
            wellKnownExtensions.Add(".RJS", FileType.PlainText);
            wellKnownExtensions.Add(".RNG", FileType.PlainText);
            wellKnownExtensions.Add(".RPROFILE", FileType.PlainText);
            wellKnownExtensions.Add(".RPY", FileType.PlainText);
            wellKnownExtensions.Add(".RS", FileType.PlainText);
            wellKnownExtensions.Add(".RSS", FileType.PlainText);
            wellKnownExtensions.Add(".RT", FileType.PlainText);
            wellKnownExtensions.Add(".RU", FileType.PlainText);
            wellKnownExtensions.Add(".SCS", FileType.PlainText);
            wellKnownExtensions.Add(".SCSS", FileType.PlainText);
            wellKnownExtensions.Add(".SETTINGS", FileType.PlainText);
            wellKnownExtensions.Add(".SH", FileType.PlainText);
            wellKnownExtensions.Add(".SHADER", FileType.PlainText);
            wellKnownExtensions.Add(".SHAR", FileType.PlainText);
            wellKnownExtensions.Add(".SHPROJ", FileType.PlainText);
            wellKnownExtensions.Add(".SHR", FileType.PlainText);
            wellKnownExtensions.Add(".SHTML", FileType.PlainText);
            wellKnownExtensions.Add(".SLN", FileType.PlainText);
            wellKnownExtensions.Add(".SQL", FileType.PlainText);
            wellKnownExtensions.Add(".SQR", FileType.PlainText);
            wellKnownExtensions.Add(".SRA", FileType.PlainText);
            wellKnownExtensions.Add(".SRD", FileType.PlainText);
            wellKnownExtensions.Add(".SRF", FileType.PlainText);
            wellKnownExtensions.Add(".SRJ", FileType.PlainText);
            wellKnownExtensions.Add(".SRM", FileType.PlainText);
            wellKnownExtensions.Add(".SRP", FileType.PlainText);
            wellKnownExtensions.Add(".SRQ", FileType.PlainText);
            wellKnownExtensions.Add(".SRS", FileType.PlainText);
            wellKnownExtensions.Add(".SRU", FileType.PlainText);
            wellKnownExtensions.Add(".SRW", FileType.PlainText);
            wellKnownExtensions.Add(".STORYBOARD", FileType.PlainText);
            wellKnownExtensions.Add(".SVG", FileType.PlainText);
            wellKnownExtensions.Add(".SWIFT", FileType.PlainText);
            wellKnownExtensions.Add(".T", FileType.PlainText);
            wellKnownExtensions.Add(".TARGETS", FileType.PlainText);
            wellKnownExtensions.Add(".TCSHRC", FileType.PlainText);
            wellKnownExtensions.Add(".TESTRUNCONFIG", FileType.PlainText);
            wellKnownExtensions.Add(".TEXT", FileType.PlainText);
            wellKnownExtensions.Add(".TLD", FileType.PlainText);
            wellKnownExtensions.Add(".TMX", FileType.PlainText);
            wellKnownExtensions.Add(".TOML", FileType.PlainText);
            wellKnownExtensions.Add(".TS", FileType.PlainText);
            wellKnownExtensions.Add(".TSV", FileType.PlainText);
            wellKnownExtensions.Add(".TSX", FileType.PlainText);
            wellKnownExtensions.Add(".TX8", FileType.PlainText);
            wellKnownExtensions.Add(".TXT", FileType.PlainText);
            wellKnownExtensions.Add(".UNX", FileType.PlainText);
            wellKnownExtensions.Add(".USDA", FileType.PlainText);
            // Also serves a "*.csproj.user" file whose extension arrives as ".user".
            wellKnownExtensions.Add(".USER", FileType.PlainText);
            wellKnownExtensions.Add(".VB", FileType.PlainText);
            wellKnownExtensions.Add(".VBP", FileType.PlainText);
            wellKnownExtensions.Add(".VBPROJ", FileType.PlainText);
            wellKnownExtensions.Add(".VBS", FileType.PlainText);
            wellKnownExtensions.Add(".VCXPROJ", FileType.PlainText);
            wellKnownExtensions.Add(".VERT", FileType.PlainText);
            wellKnownExtensions.Add(".VMS", FileType.PlainText);
            wellKnownExtensions.Add(".VOLT", FileType.PlainText);
            wellKnownExtensions.Add(".VSH", FileType.PlainText);
            wellKnownExtensions.Add(".VSMDI", FileType.PlainText);
            wellKnownExtensions.Add(".VUE", FileType.PlainText);
            wellKnownExtensions.Add(".WEBMANIFEST", FileType.PlainText);
            wellKnownExtensions.Add(".WORKBOOK", FileType.PlainText);
            wellKnownExtensions.Add(".XAML", FileType.PlainText);
            wellKnownExtensions.Add(".XBL", FileType.PlainText);
            wellKnownExtensions.Add(".XDL", FileType.PlainText);
            wellKnownExtensions.Add(".XHT", FileType.PlainText);
            wellKnownExtensions.Add(".XHTML", FileType.PlainText);
            wellKnownExtensions.Add(".XIB", FileType.PlainText);
            wellKnownExtensions.Add(".XLF", FileType.PlainText);
            wellKnownExtensions.Add(".XLIFF", FileType.PlainText);
            wellKnownExtensions.Add(".XML", FileType.PlainText);
            wellKnownExtensions.Add(".XMTA", FileType.PlainText);
            wellKnownExtensions.Add(".XOML", FileType.PlainText);
            wellKnownExtensions.Add(".XPDL", FileType.PlainText);
            wellKnownExtensions.Add(".XPROFILE", FileType.PlainText);
            wellKnownExtensions.Add(".XSC", FileType.PlainText);
            wellKnownExtensions.Add(".XSD", FileType.PlainText);
            wellKnownExtensions.Add(".XSESSION", FileType.PlainText);
            wellKnownExtensions.Add(".XSESSIONRC", FileType.PlainText);
            wellKnownExtensions.Add(".XSL", FileType.PlainText);
            wellKnownExtensions.Add(".XSLT", FileType.PlainText);
            wellKnownExtensions.Add(".XUL", FileType.PlainText);
            // Both spellings are listed, .YAML and .YML, as are .EYAML and .EYML above; files
            // using a spelling that has no key would end as Unknown.
            wellKnownExtensions.Add(".YAML", FileType.PlainText);
            wellKnownExtensions.Add(".YASHRC", FileType.PlainText);
            wellKnownExtensions.Add(".YASH_PROFILE", FileType.PlainText);
            wellKnownExtensions.Add(".YML", FileType.PlainText);
            wellKnownExtensions.Add(".ZLOGIN", FileType.PlainText);
            wellKnownExtensions.Add(".ZLOGOUT", FileType.PlainText);
            wellKnownExtensions.Add(".ZPROFILE", FileType.PlainText);
            wellKnownExtensions.Add(".ZSH", FileType.PlainText);
            // The hyphen is part of the key, so ".zsh_theme" would not match it.
            wellKnownExtensions.Add(".ZSH-THEME", FileType.PlainText);
            wellKnownExtensions.Add(".ZSHENV", FileType.PlainText);
            wellKnownExtensions.Add(".ZSHRC", FileType.PlainText);

            // Second PlainText block, kept apart from the alphabetical run above and sorted on its
            // own. Both blocks feed the same dictionary, so a key repeated across them would throw
            // ArgumentException when the table is built.
            wellKnownExtensions.Add(".ANIM", FileType.PlainText);
            wellKnownExtensions.Add(".ASMDEF", FileType.PlainText);
            wellKnownExtensions.Add(".CONTROLLER", FileType.PlainText);
            wellKnownExtensions.Add(".GIPARAMS", FileType.PlainText);
            wellKnownExtensions.Add(".INPUTACTIONS", FileType.PlainText);
            wellKnownExtensions.Add(".MAT", FileType.PlainText);
            // Same exact, case-insensitive match as above: ".meta" hits, ".metadata" does not.
            wellKnownExtensions.Add(".META", FileType.PlainText);
            wellKnownExtensions.Add(".MIXER", FileType.PlainText);
            wellKnownExtensions.Add(".OVERRIDECONTROLLER", FileType.PlainText);
            wellKnownExtensions.Add(".PHYSICMATERIAL", FileType.PlainText);
            wellKnownExtensions.Add(".PLAYABLE", FileType.PlainText);
            wellKnownExtensions.Add(".PREFAB", FileType.PlainText);
            wellKnownExtensions.Add(".SCENETEMPLATE", FileType.PlainText);
            wellKnownExtensions.Add(".SHADERGRAPH", FileType.PlainText);
            wellKnownExtensions.Add(".SHADERVARIANTS", FileType.PlainText);
            wellKnownExtensions.Add(".SIGNAL", FileType.PlainText);
            wellKnownExtensions.Add(".SPRITEATLAS", FileType.PlainText);
            wellKnownExtensions.Add(".UNITY", FileType.PlainText);
            wellKnownExtensions.Add(".USS", FileType.PlainText);
            wellKnownExtensions.Add(".UXML", FileType.PlainText);

            // Binary block, also alphabetical. These keys are the only entries in either table
            // that give Binary, since the name table holds only PlainText, so a file can be
            // classed Binary only through its extension.
            wellKnownExtensions.Add(".7Z", FileType.Binary);
            wellKnownExtensions.Add(".AAB", FileType.Binary);
            wellKnownExtensions.Add(".AAC", FileType.Binary);
            wellKnownExtensions.Add(".AIF", FileType.Binary);
            wellKnownExtensions.Add(".AIFF", FileType.Binary);
            wellKnownExtensions.Add(".APK", FileType.Binary);
            wellKnownExtensions.Add(".AVI", FileType.Binary);
            wellKnownExtensions.Add(".BMP", FileType.Binary);
            wellKnownExtensions.Add(".BZ2", FileType.Binary);
            wellKnownExtensions.Add(".CLASS", FileType.Binary);
            wellKnownExtensions.Add(".DDS", FileType.Binary);
            wellKnownExtensions.Add(".DEB", FileType.Binary);
            wellKnownExtensions.Add(".DLL", FileType.Binary);
            wellKnownExtensions.Add(".DMG", FileType.Binary);
            wellKnownExtensions.Add(".DOC", FileType.Binary);
            wellKnownExtensions.Add(".DOCX", FileType.Binary);
            wellKnownExtensions.Add(".DYLIB", FileType.Binary);
            wellKnownExtensions.Add(".EXE", FileType.Binary);
            wellKnownExtensions.Add(".EXR", FileType.Binary);
            wellKnownExtensions.Add(".FLAC", FileType.Binary);
            wellKnownExtensions.Add(".GIF", FileType.Binary);
            wellKnownExtensions.Add(".GLB", FileType.Binary);
            // "archive.tar.gz" passed with extension ".gz" gives Binary here; the .TAR key matters
            // only when ".tar" is the extension passed.
            wellKnownExtensions.Add(".GZ", FileType.Binary);
            wellKnownExtensions.Add(".HEIC", FileType.Binary);
            wellKnownExtensions.Add(".HEIF", FileType.Binary);
            wellKnownExtensions.Add(".ICO", FileType.Binary);
            wellKnownExtensions.Add(".ICNS", FileType.Binary);
            wellKnownExtensions.Add(".IMG", FileType.Binary);
            wellKnownExtensions.Add(".IPA", FileType.Binary);
            wellKnownExtensions.Add(".ISO", FileType.Binary);
            wellKnownExtensions.Add(".JAR", FileType.Binary);
            wellKnownExtensions.Add(".JPEG", FileType.Binary);
            wellKnownExtensions.Add(".JPG", FileType.Binary);
            wellKnownExtensions.Add(".M4A", FileType.Binary);
            wellKnownExtensions.Add(".M4V", FileType.Binary);
            wellKnownExtensions.Add(".MID", FileType.Binary);
            wellKnownExtensions.Add(".MIDI", FileType.Binary);
            wellKnownExtensions.Add(".MKV", FileType.Binary);
            wellKnownExtensions.Add(".MOV", FileType.Binary);
            wellKnownExtensions.Add(".MP3", FileType.Binary);
            wellKnownExtensions.Add(".MP4", FileType.Binary);
            wellKnownExtensions.Add(".MPEG", FileType.Binary);
            wellKnownExtensions.Add(".MSI", FileType.Binary);
            wellKnownExtensions.Add(".OGG", FileType.Binary);
            wellKnownExtensions.Add(".P12", FileType.Binary);
            wellKnownExtensions.Add(".PDF", FileType.Binary);
            wellKnownExtensions.Add(".PFX", FileType.Binary);
            wellKnownExtensions.Add(".PNG", FileType.Binary);
            wellKnownExtensions.Add(".PPT", FileType.Binary);
            wellKnownExtensions.Add(".PPTX", FileType.Binary);
            wellKnownExtensions.Add(".PSD", FileType.Binary);
            wellKnownExtensions.Add(".PYC", FileType.Binary);
            wellKnownExtensions.Add(".RAR", FileType.Binary);
            wellKnownExtensions.Add(".RPM", FileType.Binary);
            wellKnownExtensions.Add(".SO", FileType.Binary);
            // .SQLITE and .SQLITE3 are separate Binary keys, while .SQL above is PlainText;
            // ".sqlite3" is Binary only because that full extension is listed.
            wellKnownExtensions.Add(".SQLITE", FileType.Binary);
            wellKnownExtensions.Add(".SQLITE3", FileType.Binary);
            wellKnownExtensions.Add(".TAR", FileType.Binary);
            wellKnownExtensions.Add(".TGA", FileType.Binary);
            wellKnownExtensions.Add(".TGZ", FileType.Binary);
            wellKnownExtensions.Add(".TIFF", FileType.Binary);
            // Binary, while ".unity" from the second PlainText block is PlainText; exact matching
            // keeps the longer key from being read as the shorter one.
            wellKnownExtensions.Add(".UNITYPACKAGE", FileType.Binary);
            // .USDC and .USDZ give Binary while .USDA in the first block gives PlainText.
            wellKnownExtensions.Add(".USDC", FileType.Binary);
            wellKnownExtensions.Add(".USDZ", FileType.Binary);
            wellKnownExtensions.Add(".WAV", FileType.Binary);
            wellKnownExtensions.Add(".WEBM", FileType.Binary);
            wellKnownExtensions.Add(".WEBP", FileType.Binary);
            wellKnownExtensions.Add(".XLS", FileType.Binary);
            wellKnownExtensions.Add(".XLSX", FileType.Binary);
            wellKnownExtensions.Add(".XZ", FileType.Binary);
            wellKnownExtensions.Add(".ZIP", FileType.Binary);

            // GetFileType only reads this table afterwards, through TryGetValue.
            return wellKnownExtensions;
        }

        /// <summary>
        /// Builds the whole-name table, which is consulted before extensions, so an entry here
        /// overrides whatever its extension would give. Names are matched in full with the same
        /// case-insensitive comparer, so "Gemfile" hits but "Gemfile.lock" misses and goes on to
        /// the extension table, where ".lock" has no key and the result is Unknown.
        /// </summary>
        static Dictionary<string, FileType> InitializeWellKnownFileNames()
        {
            var wellKnownFileNames = new Dictionary<string, FileType>(
                StringComparer.OrdinalIgnoreCase);

            // DOCKERFILE appears here as a whole name and also as the .DOCKERFILE extension key;
            // the two tables are separate dictionaries, so the same text in both causes no
            // conflict.
            wellKnownFileNames.Add("DOCKERFILE", FileType.PlainText);
            wellKnownFileNames.Add("FASTFILE", FileType.PlainText);
            wellKnownFileNames.Add("GEMFILE", FileType.PlainText);
            wellKnownFileNames.Add("JENKINSFILE", FileType.PlainText);
            // A file named "makefile" or "Makefile" hits here; names such as "rules.mk" or
            // "build.mak" reach the extension table instead and still give PlainText through .MK
            // and .MAK.
            wellKnownFileNames.Add("MAKEFILE", FileType.PlainText);
            wellKnownFileNames.Add("PODFILE", FileType.PlainText);

            return wellKnownFileNames;
        }
        /// <summary>
        /// Cached extension table, null until the first call that misses the name table;
        /// GetFileType fills it once from InitializeWellKnownExtensions.
        /// </summary>
        static Dictionary<string, FileType> mWellKnownExtensions;
        /// <summary>
        /// Cached name table, null until the first call with a non-empty name; GetFileType fills it
        /// once from InitializeWellKnownFileNames.
        /// </summary>
        static Dictionary<string, FileType> mWellKnownFileNames;
    }
}
