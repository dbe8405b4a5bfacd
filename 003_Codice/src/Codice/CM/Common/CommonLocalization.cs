/*
 * Turns Name keys into user-facing messages in the current language, building the translation
 * table lazily and caching it in static state. SetLanguage stores the language and drops the
 * cached translator, and the next GetString call rebuilds it through GetTranslator and
 * BuildTranslator. BuildTranslator first tries the "common" translation files in the directory
 * that LocalizationDirectory.Get returns. It falls back to the built-in English or Spanish tables
 * when that directory is missing or the translator built from it is empty. GetString returns the
 * translated template, optionally filled in with string.Format, or the enum identifier when no
 * translation exists.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Utils;

namespace Codice.CM.Common
{
    public class CommonLocalization
    {
        /// <summary>
        /// SetLanguage only stores the language. Clearing mTranslator is what makes the change take
        /// effect, because GetTranslator rebuilds only when the cache is null; without the reset,
        /// messages would stay in the previous language. Setting the same language again still
        /// discards the cache and costs one rebuild on the next lookup.
        /// </summary>
        public static void SetLanguage(string language)
        {
            mLanguage = language;
            mTranslator = null;
        }

        /// <summary>
        /// Fills the template from GetString(Name) with string.Format, so args map to {0}, {1} in
        /// order. For example, GameuiCheckinMovedDstInUseConflictDescription with ("/a", "/b")
        /// gives "The item '/a' cannot be moved to '/b' because...". Extra args are ignored, and
        /// fewer args than a placeholder index needs make string.Format throw FormatException. An
        /// untranslated Name falls back to its identifier, which has no braces, so the args are
        /// then dropped.
        /// </summary>
        public static string GetString(
            Name name,
            params object[] args)
        {
            return string.Format(GetString(name), args);
        }

        /// <summary>
        /// When TryTranslate reports no entry, the enum identifier is returned instead, for example
        /// "MoveNotApplicable". A missing entry therefore shows up as a readable key rather than as
        /// an exception.
        /// </summary>
        public static string GetString(Name name)
        {
            string translation;
            return GetTranslator().TryTranslate(name, out translation) ?
                translation : name.ToString();
        }

        /// <summary>
        /// The first lookup after startup, or after SetLanguage, builds the translator from
        /// whatever mLanguage holds at that moment, including null if SetLanguage was never called.
        /// Every later lookup reuses the same instance until the cache is cleared again.
        /// </summary>
        static LocalizationTranslator<Name> GetTranslator()
        {
            if (mTranslator == null)
                mTranslator = BuildTranslator(mLanguage);

            return mTranslator;
        }

        /// <summary>
        /// Picks the source in a fixed order: translation files on disk first, in-memory tables
        /// second. A missing directory skips the file loader entirely.
        /// </summary>
        static LocalizationTranslator<Name> BuildTranslator(string language)
        {
            string localizationDirectory = LocalizationDirectory.Get();

            if (!Directory.Exists(localizationDirectory))
                return BuildFromMemmory(language);

            LocalizationTranslator<Name> translator = LocalizationTranslator<Name>.
                BuildFromLocalizationFileOnDir(localizationDirectory,
                    "common", language);

            // IsEmpty is checked rather than null. A directory that exists but yields no entries
            // for this language still ends in a usable in-memory table, instead of every lookup
            // falling back to enum identifiers.
            return translator.IsEmpty ? BuildFromMemmory(language) : translator;
        }

        /// <summary>
        /// Only "es" selects Spanish, compared ordinally and ignoring case. "ES" and "Es" match,
        /// but "es-ES", "spa", empty or null get English. In the Spanish case the English table is
        /// passed as the second argument, while the English case passes null there. Both tables are
        /// rebuilt on every call, because each Get...Translations method creates a new dictionary.
        /// </summary>
        static LocalizationTranslator<Name> BuildFromMemmory(string language)
        {
            if (!string.IsNullOrEmpty(language) && language.Equals("es", StringComparison.OrdinalIgnoreCase))
            {
                return LocalizationTranslator<Name>.BuildFromInMemoryTranslations(
                    GetSpanishCommonTranslations(), GetEnglishCommonTranslations());
            }

            return LocalizationTranslator<Name>.BuildFromInMemoryTranslations(
                    GetEnglishCommonTranslations(), null);
        }

        /// <summary>
        /// Builds a fresh dictionary holding one template for each of the 49 Name values, so the
        /// in-memory English translator has an entry for every key. Dictionary.Add throws
        /// ArgumentException on a repeated key. A duplicated line here would make the build, and so
        /// the first lookup, fail instead of silently overwriting the earlier entry.
        /// </summary>
        static Dictionary<Name, string> GetEnglishCommonTranslations()
        {
            Dictionary<Name, string> englishCommonTranslations = new Dictionary<Name, string>();

            // Templates use {0}, and in some entries {1}, as string.Format slots. A caller of
            // GetString(name, args) needs to pass at least as many arguments as the highest index
            // used, which here is one.
            englishCommonTranslations.Add(Name.AddNotApplicable,
                "The new item cannot be loaded in the workspace. Probably, the path is already used. Please unload the item (from the configuration view) and retry the operation: '{0}'.");
            englishCommonTranslations.Add(Name.DeleteNotApplicable,
                "The item cannot be unloaded because the item wasn't found in the workspace. Your workspace might be corrupt. Please contact support: '{0}'.");
            // Action entries without placeholders, like this one, format to themselves whatever
            // args are passed, so either GetString overload gives the same text for them.
            englishCommonTranslations.Add(Name.GameuiCheckinAddedMissingParentConflictAction,
                "Please undo the add operation or move it to an existing location in the server.");
            englishCommonTranslations.Add(Name.GameuiCheckinAddedMissingParentConflictDescription,
                "The item '{0}' cannot be added because its parent directory is not loaded anymore in the server.");
            englishCommonTranslations.Add(Name.GameuiCheckinAddedPathInUseConflictAction,
                "Please undo the add operation or move it to a free location in the server.");
            englishCommonTranslations.Add(Name.GameuiCheckinAddedPathInUseConflictDescription,
                "The item '{0}' cannot be added because there is another item loaded in the same location in the server.");
            // The same text is also stored under
            // GameuiCheckinFileReplacedChangedConflictDescription. Editing one key's text does not
            // change the other.
            englishCommonTranslations.Add(Name.GameuiCheckinChangedFileConflictDescription,
                "'{0}' requires merge.");
            englishCommonTranslations.Add(Name.GameuiCheckinChangedMissingConflictAction,
                "Please undo your local changes or restore the item in an existing location in the server.");
            englishCommonTranslations.Add(Name.GameuiCheckinChangedMissingConflictDescription,
                "The item '{0}' cannot be changed because it is not loaded anymore in the server.");
            englishCommonTranslations.Add(Name.GameuiCheckinChangedXlinkConflictAction,
                "Please undo your local changes, download the latest version and edit the Xlink again.");
            englishCommonTranslations.Add(Name.GameuiCheckinChangedXlinkConflictDescription,
                "The target of the Xlink '{0}' cannot be changed because it was changed in the server.");
            englishCommonTranslations.Add(Name.GameuiCheckinCopiedLoadedConflictAction,
                "Please undo your local changes, download the latest version and reapply your local changes.");
            englishCommonTranslations.Add(Name.GameuiCheckinCopiedLoadedConflictDescription,
                "The item '{0}' cannot be copied because it is already loaded in the server.");
            englishCommonTranslations.Add(Name.GameuiCheckinCopiedMissingParentConflictAction,
                "Please undo the copy operation or move it to an existing location in the server.");
            englishCommonTranslations.Add(Name.GameuiCheckinCopiedMissingParentConflictDescription,
                "The item '{0}' cannot be copied because its parent directory is not loaded anymore in the server.");
            englishCommonTranslations.Add(Name.GameuiCheckinCopiedPathInUseConflictAction,
                "Please undo the copy operation or move it to a free location in the server.");
            englishCommonTranslations.Add(Name.GameuiCheckinCopiedPathInUseConflictDescription,
                "The item '{0}' cannot be copied because there is another item loaded in the same location in the server.");
            englishCommonTranslations.Add(Name.GameuiCheckinDeletedAlreadyDeletedConflictAction,
                "Please undo the delete operation and update to the latest version.");
            englishCommonTranslations.Add(Name.GameuiCheckinDeletedAlreadyDeletedConflictDescription,
                "The item '{0}' cannot be deleted because the item is not loaded anymore in the server.");
            // Both Warning descriptions take the deleted item's path in {0}. The action that
            // usually follows them, GameuiCheckinDeletedWarningAction, takes that same single
            // argument.
            englishCommonTranslations.Add(Name.GameuiCheckinDeletedChangedWarningDescription,
                "The deleted item '{0}' has been changed in the server. If the deleted is applied, the server change will be lost.");
            englishCommonTranslations.Add(Name.GameuiCheckinDeletedMovedWarningDescription,
                "The deleted item '{0}' has been moved in the server. If the deleted is applied, the server move will be lost.");
            // Unlike most Action entries, this one has a {0} slot, so callers need to pass the
            // item path. Calling GetString(Name) alone would show the raw '{0}' to the user.
            englishCommonTranslations.Add(Name.GameuiCheckinDeletedWarningAction,
                "Are you sure that you want to delete the item '{0}'?");
            englishCommonTranslations.Add(Name.GameuiCheckinDirReplacedChangedConflictDescription,
                "The item '{0}' cannot be reverted because it was already changed in the server.");
            englishCommonTranslations.Add(Name.GameuiCheckinFileReplacedChangedConflictDescription,
                "'{0}' requires merge.");
            englishCommonTranslations.Add(Name.GameuiCheckinFsProtectionMissingConflictAction,
                "Please undo your local changes or restore the item in an existing location in the server.");
            englishCommonTranslations.Add(Name.GameuiCheckinFsProtectionMissingConflictDescription,
                "The permissions for item '{0}' cannot be changed because it is not loaded anymore in the server.");
            englishCommonTranslations.Add(Name.GameuiCheckinMovedAlreadyMovedConflictAction,
                "Please undo the move operation and update to the latest version.");
            // Two slots: {0} is the moved item and {1} the destination, so the arguments go in
            // that order.
            englishCommonTranslations.Add(Name.GameuiCheckinMovedAlreadyMovedConflictDescription,
                "The item '{0}' cannot be moved to '{1}' because it is already loaded in the destination in the server.");
            // This Action also takes two arguments, the item in {0} and the target in {1}, in the
            // same order as the AlreadyMoved description above. The Divergent description that
            // follows uses only {0}.
            englishCommonTranslations.Add(Name.GameuiCheckinMovedDivergentConflictAction,
                "Do you want to move the item '{0}' to '{1}' anyway?");
            englishCommonTranslations.Add(Name.GameuiCheckinMovedDivergentConflictDescription,
                "The moved item '{0}' has been moved to a different place in the server. If move is applied the server move will be lost.");
            englishCommonTranslations.Add(Name.GameuiCheckinMovedDstInUseConflictAction,
                "Please undo the move operation or move it to a free location in the server.");
            englishCommonTranslations.Add(Name.GameuiCheckinMovedDstInUseConflictDescription,
                "The item '{0}' cannot be moved to '{1}' because there is another item loaded in the same location in the server.");
            englishCommonTranslations.Add(Name.GameuiCheckinMovedInsideItselfConflictAction,
                "Please undo the move operation or move it to valid location in the server.");
            // {0} and {1} each appear twice, and string.Format puts the same argument at every
            // occurrence, so two args are enough. For example, ("/a", "/a/b") yields "...cannot be
            // moved inside '/a/b' because '/a/b' is loaded inside '/a' in the server."
            englishCommonTranslations.Add(Name.GameuiCheckinMovedInsideItselfConflictDescription,
                "The item '{0}' cannot be moved inside '{1}' because '{1}' is loaded inside '{0}' in the server.");
            englishCommonTranslations.Add(Name.GameuiCheckinMovedMissingDstConflictAction,
                "Please undo the move operation or move the item to an existing location in the server.");
            englishCommonTranslations.Add(Name.GameuiCheckinMovedMissingDstConflictDescription,
                "The item '{0}' cannot be moved to '{1}' because the destination is not loaded anymore in the server.");
            englishCommonTranslations.Add(Name.GameuiCheckinMovedMissingItemConflictAction,
                "Please undo the move operation or restore the item in an existing location in the server.");
            englishCommonTranslations.Add(Name.GameuiCheckinMovedMissingItemConflictDescription,
                "The item '{0}' cannot be moved because it is not loaded anymore in the server.");
            englishCommonTranslations.Add(Name.GameuiCheckinReplacedChangedConflictAction,
                "Please undo your revert operation, download the latest version and revert it.");
            englishCommonTranslations.Add(Name.GameuiCheckinReplacedMissingConflictAction,
                "Please undo your revert operation.");
            englishCommonTranslations.Add(Name.GameuiCheckinReplacedMissingConflictDescription,
                "The item '{0}' cannot be reverted because it is not loaded anymore in the server.");
            englishCommonTranslations.Add(Name.GameuiOutOfDateUnresolvedXlink,
                "The xlink '{0}' cannot be resolved.The items under an unresolved xlink cannot be updated.");
            // ItemAlreadyChanged, MoveItemAlreadyChanged and UnloadItemAlreadyChanged share one
            // sentence pattern, with the single path in {0} at the end of the first sentence.
            englishCommonTranslations.Add(Name.ItemAlreadyChanged,
                "The item won't be downloaded because it is already changed (checked-out, locally changed, deleted, moved or reverted) in the workspace: '{0}'. Please undo or checkin the local change and retry the operation.");
            englishCommonTranslations.Add(Name.ItemPathAlreadyUsedByChange,
                "The item won't be downloaded/moved because there is an existing change at '{0}'. Please undo the local change, unload the item (from the configuration view) and retry the operation.");
            // In both MoveIgnored entries {0} is the item being moved and {1} the move
            // destination, so the same argument pair fits either key.
            englishCommonTranslations.Add(Name.MoveIgnoredDestinationWasntSelected,
                "The item '{0}' won't be moved because the destination of the move '{1}' wasn't selected. Please, update the workspace or select the source and destination of the move and retry the operation.");
            englishCommonTranslations.Add(Name.MoveIgnoredSourceWasntSelected,
                "The item '{0}' won't be moved because it wasn't selected although the destination of the move '{1}' was selected. Please, update the workspace or select the source and destination of the move and retry the operation.");
            englishCommonTranslations.Add(Name.MoveItemAlreadyChanged,
                "The item won't be moved because it is already changed (checked-out, locally changed, deleted, moved or reverted) in the workspace: '{0}'. Please undo or checkin the local change and retry the operation.");
            // The single slot here takes the destination path, whereas MoveItemAlreadyChanged puts
            // the item path in its {0}.
            englishCommonTranslations.Add(Name.MoveNotApplicable,
                "The item cannot be moved to '{0}'. Probably, the destination path is already used. Please unload the item (from the configuration view) and retry the operation.");
            englishCommonTranslations.Add(Name.UnloadItemAlreadyChanged,
                "The item won't be unloaded because it is already changed (checked-out, locally changed, deleted, moved or reverted) in the workspace: '{0}'. Please undo or checkin the local change and retry the operation.");

            return englishCommonTranslations;
        }

        /// <summary>
        /// Holds the Spanish templates for the same 49 keys. Each entry's placeholders match its
        /// English counterpart index for index, so a caller's arguments produce correct text
        /// whichever table is active. Entries are matched by key, not by position, so the order of
        /// the Add calls does not matter.
        /// </summary>
        static Dictionary<Name, string> GetSpanishCommonTranslations()
        {
            Dictionary<Name, string> spanishCommonTranslations = new Dictionary<Name, string>();

            spanishCommonTranslations.Add(Name.AddNotApplicable,
                "El ítem no puede ser descargado en el workspace. Posiblemente, el path ya está en uso. Por favor, desmarque el ítem  (desde la vista de configuración) y reintente la operación: '{0}'.");
            spanishCommonTranslations.Add(Name.DeleteNotApplicable,
                "El ítem no puede ser borrado porque no ha sido encontrado. Su workspace podría estar corrupto. Por favor, contacte con el equipo de soporte: '{0}'.");
            spanishCommonTranslations.Add(Name.GameuiCheckinAddedMissingParentConflictAction,
                "Por favor, deshaga el añadido o muévalo a una ruta que exista en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinAddedMissingParentConflictDescription,
                "El ítem '{0}' no se puede añadir porque su directorio padre ya no está cargado en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinAddedPathInUseConflictAction,
                "Por favor, deshaga el añadido o muévalo a una ruta que este libre en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinAddedPathInUseConflictDescription,
                "El ítem '{0}' no se puede añadir porque hay otro ítem cargado en el mismo sitio en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinChangedFileConflictDescription,
                "'{0}' necesita merge.");
            spanishCommonTranslations.Add(Name.GameuiCheckinChangedMissingConflictAction,
                "Por favor, deshaga el cambio o restaure el ítem en una ruta que exista en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinChangedMissingConflictDescription,
                "El ítem '{0}' no se puede modificar porque ya no está cargado en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinChangedXlinkConflictAction,
                "Por favor, deshaga su cambio local, descargue la última versión y vuelva a editar el Xlink.");
            spanishCommonTranslations.Add(Name.GameuiCheckinChangedXlinkConflictDescription,
                "El destino del Xlink '{0}' no se puede cambiar porque fue modificado en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinCopiedLoadedConflictAction,
                "Por favor, deshaga su cambio local, descargue la última versión y reaplique sus cambios locales.");
            spanishCommonTranslations.Add(Name.GameuiCheckinCopiedLoadedConflictDescription,
                "El ítem '{0}' no se puede copiar porque ese ítem ya esta cargado en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinCopiedMissingParentConflictAction,
                "Por favor, deshaga el copiado o muévalo a una ruta que exista en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinCopiedMissingParentConflictDescription,
                "El ítem '{0}' no se puede copiar porque su directorio padre ya no está cargado en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinCopiedPathInUseConflictAction,
                "Por favor, deshaga el copiado o muévalo a una ruta que este libre en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinCopiedPathInUseConflictDescription,
                "El ítem '{0}' no se puede copiar porque hay otro ítem cargado en el mismo sitio en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinDeletedAlreadyDeletedConflictAction,
                "Por favor, deshaga el borrado y actualícese a la última versión.");
            spanishCommonTranslations.Add(Name.GameuiCheckinDeletedAlreadyDeletedConflictDescription,
                "El ítem '{0}' no se puede borrar porque ya no está cargado en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinDeletedChangedWarningDescription,
                "El ítem borrado '{0}' ha sido modificado en el servidor. Si se borra el ítem, el cambio del servidor se perderá.");
            spanishCommonTranslations.Add(Name.GameuiCheckinDeletedMovedWarningDescription,
                "El ítem borrado '{0}' ha sido movido en el servidor. Si se borra el ítem, el movido del servidor se perderá.");
            spanishCommonTranslations.Add(Name.GameuiCheckinDeletedWarningAction,
                "¿Está seguro que desea borrar el ítem '{0}'?");
            spanishCommonTranslations.Add(Name.GameuiCheckinDirReplacedChangedConflictDescription,
                "El ítem '{0}' no se puede reemplazar (revert) porque fue modificado en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinFileReplacedChangedConflictDescription,
                "'{0}' necesita merge.");
            spanishCommonTranslations.Add(Name.GameuiCheckinFsProtectionMissingConflictAction,
                "Por favor, deshaga el cambio o restaure el ítem en una ruta que exista en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinFsProtectionMissingConflictDescription,
                "Los permisos del ítem '{0}' no se puede modificar porque ya no está cargado en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinMovedAlreadyMovedConflictAction,
                "Por favor, deshaga el movido y actualícese a la última versión.");
            spanishCommonTranslations.Add(Name.GameuiCheckinMovedAlreadyMovedConflictDescription,
                "El ítem '{0}' no se puede mover a '{1}' porque ya está cargado en el destino en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinMovedDivergentConflictAction,
                "¿Está seguro que desea mover el ítem '{0}' a '{1}' ? ");
            spanishCommonTranslations.Add(Name.GameuiCheckinMovedDivergentConflictDescription,
                "El ítem movido '{0}' ha sido movido en el servidor a otra ruta.Si se aplica el movido local, el movido del servidor se perderá.");
            spanishCommonTranslations.Add(Name.GameuiCheckinMovedDstInUseConflictAction,
                "Por favor, deshaga el movido o muévalo a una ruta que este libre en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinMovedDstInUseConflictDescription,
                "El ítem '{0}' no se puede mover a '{1}' porque hay otro ítem cargado en el mismo sitio en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinMovedInsideItselfConflictAction,
                "Por favor, deshaga el movido o muévalo a una ruta valida en el servidor.");
            // As in the English text, {1} and {0} each appear twice and are filled by the same two
            // arguments.
            spanishCommonTranslations.Add(Name.GameuiCheckinMovedInsideItselfConflictDescription,
                "El ítem '{0}' no se puede mover dentro de '{1}' porque  '{1}' está cargado dentro '{0}' en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinMovedMissingDstConflictAction,
                "Por favor, deshaga el movido o mueva el ítem a una ruta que exista en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinMovedMissingDstConflictDescription,
                "El ítem '{0}' no se puede mover a '{1}' porque el destino ya no está cargado en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinMovedMissingItemConflictAction,
                "Por favor, deshaga el movido o restaure el ítem en una ruta que exista en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinMovedMissingItemConflictDescription,
                "El ítem '{0}' no se puede mover porque ya no está cargado en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiCheckinReplacedChangedConflictAction,
                "Por favor, deshaga el reemplazo(revert), descargue la última versión y reemplácela(revert) de nuevo.");
            spanishCommonTranslations.Add(Name.GameuiCheckinReplacedMissingConflictAction,
                "Por favor, deshaga el reemplazo(revert).");
            spanishCommonTranslations.Add(Name.GameuiCheckinReplacedMissingConflictDescription,
                "El ítem '{0}' no se puede reemplazar(revert) porque ya no está cargado en el servidor.");
            spanishCommonTranslations.Add(Name.GameuiOutOfDateUnresolvedXlink,
                "El xlink '{0}' no pudo resolverse. Los ítems debajo de un xlink no resuelto no pueden actualizarse.");
            spanishCommonTranslations.Add(Name.ItemAlreadyChanged,
                "El ítem no se actualizará porque se encuentra cambiado (checked-out, cambiado, borrado o movido) en el workspace: '{0}'. Por favor, deshaga o confirme el cambio local y reintente la operación.");
            spanishCommonTranslations.Add(Name.ItemPathAlreadyUsedByChange,
                "El ítem no será descargado/movido porque hay un cambio local en '{0}'. Por favor, deshaga el cambio local, desmarque el ítem (desde la vista de configuración) y reintente la operación.");
            spanishCommonTranslations.Add(Name.MoveIgnoredDestinationWasntSelected,
                "El ítem '{0}' no será movido porque el destino del movido '{1}' no fue seleccionado. Por favor, actualice todo el workspace o bien seleccione el origen y destino del movido y reintente la operation.");
            spanishCommonTranslations.Add(Name.MoveIgnoredSourceWasntSelected,
                "El ítem '{0}' no será movido porque no fue seleccionado aunque el destino del movido '{1}' sí lo fue. Por favor, actualice todo el workspace o bien seleccione el origen y destino del movido y reintente la operation.");
            spanishCommonTranslations.Add(Name.MoveItemAlreadyChanged,
                "El ítem no será movido porque se encuentra cambiado (checked-out, cambiado, borrado o movido) en el workspace: '{0}'. Por favor, deshaga o confirme el cambio local y reintente la operación.");
            spanishCommonTranslations.Add(Name.MoveNotApplicable,
                "El ítem no puede ser movido a '{0}'. Posiblemente, el path ya está en uso. Por favor, descargue el ítem del workspace y reintente la operación.");
            spanishCommonTranslations.Add(Name.UnloadItemAlreadyChanged,
                "El ítem no será borrado porque se encuentra cambiado (checked-out, cambiado, borrado o movido) en el workspace: '{0}'. Por favor, deshaga o confirme el cambio local y reintente la operación.");

            return spanishCommonTranslations;
        }

        /// <summary>
        /// Keys for the common messages. Every value has a template in both in-memory tables; a
        /// value absent from the active translator makes GetString return the identifier text
        /// instead. Going by their texts, Description entries explain a conflict and Action entries
        /// tell the user what to do about it, and many of them come in pairs sharing a prefix.
        /// </summary>
        public enum Name
        {
            AddNotApplicable,
            DeleteNotApplicable,
            GameuiCheckinAddedMissingParentConflictAction,
            GameuiCheckinAddedMissingParentConflictDescription,
            GameuiCheckinAddedPathInUseConflictAction,
            GameuiCheckinAddedPathInUseConflictDescription,
            GameuiCheckinChangedFileConflictDescription,
            GameuiCheckinChangedMissingConflictDescription,
            GameuiCheckinChangedMissingConflictAction,
            GameuiCheckinChangedXlinkConflictDescription,
            GameuiCheckinChangedXlinkConflictAction,
            GameuiCheckinCopiedLoadedConflictAction,
            GameuiCheckinCopiedLoadedConflictDescription,
            GameuiCheckinCopiedMissingParentConflictAction,
            GameuiCheckinCopiedMissingParentConflictDescription,
            GameuiCheckinCopiedPathInUseConflictAction,
            GameuiCheckinCopiedPathInUseConflictDescription,
            GameuiCheckinDeletedAlreadyDeletedConflictAction,
            GameuiCheckinDeletedAlreadyDeletedConflictDescription,
            GameuiCheckinDeletedChangedWarningDescription,
            GameuiCheckinDeletedMovedWarningDescription,
            GameuiCheckinDeletedWarningAction,
            GameuiCheckinDirReplacedChangedConflictDescription,
            GameuiCheckinFileReplacedChangedConflictDescription,
            GameuiCheckinFsProtectionMissingConflictAction,
            GameuiCheckinFsProtectionMissingConflictDescription,
            GameuiCheckinMovedAlreadyMovedConflictAction,
            GameuiCheckinMovedAlreadyMovedConflictDescription,
            GameuiCheckinMovedDivergentConflictAction,
            GameuiCheckinMovedDivergentConflictDescription,
            GameuiCheckinMovedDstInUseConflictAction,
            GameuiCheckinMovedDstInUseConflictDescription,
            GameuiCheckinMovedInsideItselfConflictAction,
            GameuiCheckinMovedInsideItselfConflictDescription,
            GameuiCheckinMovedMissingDstConflictAction,
            GameuiCheckinMovedMissingDstConflictDescription,
            GameuiCheckinMovedMissingItemConflictAction,
            GameuiCheckinMovedMissingItemConflictDescription,
            GameuiCheckinReplacedMissingConflictAction,
            GameuiCheckinReplacedMissingConflictDescription,
            GameuiCheckinReplacedChangedConflictAction,
            GameuiOutOfDateUnresolvedXlink,
            ItemAlreadyChanged,
            ItemPathAlreadyUsedByChange,
            MoveIgnoredDestinationWasntSelected,
            MoveIgnoredSourceWasntSelected,
            MoveItemAlreadyChanged,
            MoveNotApplicable,
            UnloadItemAlreadyChanged,
        }

        /// <summary>
        /// Null until SetLanguage is called. A null language reaches BuildFromMemmory as English,
        /// because the "es" test requires a non-empty string.
        /// </summary>
        static string mLanguage;

        /// <summary>
        /// Cached translator shared by every caller. Null means "build on the next lookup", which
        /// both the initial state and SetLanguage rely on.
        /// </summary>
        static LocalizationTranslator<Name> mTranslator;
    }
}
