#pragma warning disable
namespace Codice.CM.Common
{
    public partial class CommonTypesLocalization
    {
        /// <summary>
        /// Takes no input and touches nothing outside itself: each call allocates and fills a
        /// distinct dictionary. A caller that mutates its result does not change what later calls
        /// get, and a caller that wants one shared table has to keep the returned instance itself.
        /// With no access modifier the method is private, so only code in the other parts of the
        /// partial class can reach it.
        /// </summary>
        static System.Collections.Generic.Dictionary<CommonTypesLocalization.Name,string> 
            GetSpanishTranslations()
        {
    
            // Built with the default equality comparer for the enum key and no preset capacity, so
            // keys match by enum value and the table grows as entries are added. If every Add
            // below succeeds, the table ends with 620 entries, one per call.
            System.Collections.Generic.Dictionary<CommonTypesLocalization.Name,string> dictionary= new System.Collections.Generic.Dictionary<CommonTypesLocalization.Name,string>();
            // Slot {0} takes one argument. If this text is formatted with string.Format and
            // "srv1", it starts "El servidor srv1 no soporta administrar la allowlist...". Entries
            // roughly follow the alphabetical order of their key names, but order plays no part in
            // lookup, so a new entry can go anywhere as long as its key is not already present.
            dictionary.Add(CommonTypesLocalization.Name.AccessTokensAdminAllowlistNotSupportedByServer, "El servidor {0} no soporta administrar la allowlist desde el cliente. Por favor, actualice el servidor o configure la allowlist a través de server.conf.");
            dictionary.Add(CommonTypesLocalization.Name.AccessTokensAdminListallNotSupportedByServer, "El servidor {0} no soporta listar los tókenes de acceso para todos los usuarios desde el cliente. Por favor, actualice el servidor.");
            // The single quotes around 'all' have no meaning in composite formatting and pass
            // through unchanged. The text has no braces, so it reads the same whether or not it is
            // formatted.
            dictionary.Add(CommonTypesLocalization.Name.AccessTokensAllowedForAllUsers, "Los tókenes de acceso están habilitados para todos los usuarios. Para añadir usuarios y grupos específicos a la allowlist, primero quite al usuario especial 'all'.");
            // Two slots, each wrapped in literal single quotes. Formatting with "90d" and "30d"
            // gives "El tiempo de vida pedido de '90d' excede el máximo permitido de '30d'.", so
            // the requested value must be the first argument and the limit the second.
            dictionary.Add(CommonTypesLocalization.Name.AccessTokenLifetimeExceedsMaximum, "El tiempo de vida pedido de '{0}' excede el máximo permitido de '{1}'.");
            dictionary.Add(CommonTypesLocalization.Name.AccessTokensNotEnabled, "Los tókenes de acceso no están habilitados en este servidor. Si cree que es un error, por favor, contacte con el administrador del servidor de repositorios.");
            // Has no slot and no braces, so it can be shown unformatted. Passing arguments to it
            // with string.Format would be harmless, because unused arguments are ignored.
            dictionary.Add(CommonTypesLocalization.Name.AccessTokensSeidNotPresentInAllowlist, "El usuario o grupo no está presente en la allowlist. Si considera que el usuario o grupo está obteniendo acceso a la funcionalidad de forma incorrecta, podría deberse a su pertenencia a un grupo. Por favor, revise detenidamente los usuarios y grupos incluidos en la allowlist.");            
            // AclNotFound maps to a general out-of-date-objects message rather than one that names
            // an ACL. The caller gets no way to insert which object was stale, because the text
            // has no slot.
            dictionary.Add(CommonTypesLocalization.Name.AclNotFound, "Está trabajando con objetos desactualizados. Puede que su cliente o su espacio de trabajo este desactualizado, por favor actualicelo.");
            // The user name in {0} appears once, at the start of the first sentence. The rest
            // explains how an inactive user becomes active again.
            dictionary.Add(CommonTypesLocalization.Name.ActivateUserNotInLicenseList, "El usuario {0} no se puede activar. Para activar un usuario con este comando debe haber sido desactivado previamente. Para activar un usuario debe iniciar una sesión en Plastic SCM con las credenciales de este usuario.");
            dictionary.Add(CommonTypesLocalization.Name.AddMoveConflict, "Conflicto de añadido y borrado");
            // Slot {0} sits inside single quotes and names the rejected action. Formatting with
            // "lock" gives "La acción 'lock' no es válida para el comando de administración
            // readonly."
            dictionary.Add(CommonTypesLocalization.Name.AdminCmdReadonlyInvalidAction, "La acción '{0}' no es válida para el comando de administración readonly.");
            dictionary.Add(CommonTypesLocalization.Name.AdminCommandNotValid, "El comando de administración '{0}' no es válido.");
            // Composite formatting parses only the format string, never the arguments. An item
            // name in {0} that itself contains braces is inserted literally and does not trigger
            // further substitution.
            dictionary.Add(CommonTypesLocalization.Name.AlreadyCoInWkOrPrivate, "El item {0} es privado o ya está desprotegido en el espacio de trabajo actual.");
            dictionary.Add(CommonTypesLocalization.Name.AttAlreadyExists, "El atributo {0} ya existe.");
            dictionary.Add(CommonTypesLocalization.Name.AttNotFound, "No se ha encontrado el atributo especificado {0}.");
            // AttrNotFound and AttNotFound are separate keys that differ by one letter.
            // AttNotFound names the attribute through {0}, while this one has no slot at all, so
            // the two cannot be swapped without changing how many arguments a caller supplies.
            dictionary.Add(CommonTypesLocalization.Name.AttrNotFound, "No se ha encontrado la realización del atributo especificada.");
            dictionary.Add(CommonTypesLocalization.Name.AvailableLdapTypes, "Tipos de servidor LDAP disponibles");
            // Slot {0} is an organization name shown inside single quotes.
            dictionary.Add(CommonTypesLocalization.Name.AzureMaxDbSize, "La organización '{0}' ha alcanzado su cuota de tamaño. Por favor contacte con soporte.");
            dictionary.Add(CommonTypesLocalization.Name.BackOpNoGuiControl, "Una operación en segundo plano quiso comunicar con la interfaz gráfica pero no se asignó ningún control con el que comunicar.");
            dictionary.Add(CommonTypesLocalization.Name.BadDomainSyntax, "El dominio especificado no es válido: {0}.");
            // Slot {0} comes after a colon and before the final period. Formatting with "x:1"
            // gives "Formato incorrecto de los datos en SEID: x:1.", and the argument's own
            // punctuation is kept as is.
            dictionary.Add(CommonTypesLocalization.Name.BadFormatSeidData, "Formato incorrecto de los datos en SEID: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.BisyncWrongBranchName, "Nombre de rama incorrecto");
            dictionary.Add(CommonTypesLocalization.Name.BitmapTooBig, "No se ha podido exportar el diagrama actual, quizá sea demasiado grande. Pruebe a establecer un filtrado más restrictivo para obtener un diagrama más pequeño.");
            dictionary.Add(CommonTypesLocalization.Name.BrNotFound, "No se ha encontrado la rama especificada {0}.");
            // This entry sits right after BrNotFound rather than in alphabetical position among
            // the P keys. The dictionary ignores insertion order for lookup, so the position has
            // no effect on behavior.
            dictionary.Add(CommonTypesLocalization.Name.ParentBranchNotFound, "La rama padre {0} ya no existe. Trate de crear la rama de nuevo desde una rama padre valida (refresque la vista actual si está en una GUI).");
            dictionary.Add(CommonTypesLocalization.Name.ParentBranchWithoutHead, "La rama padre {0} no es valida porque no tiene Head. Por favor cree la rama usando otra rama padre.");
            // Has no slot. The shelve that caused the error cannot be named in the message.
            dictionary.Add(CommonTypesLocalization.Name.ShelveIsNotAValidBranchBase, "No se puede crear una rama desde un shelve.");
            dictionary.Add(CommonTypesLocalization.Name.BranchAlreadyExists, "La rama {0} ya existe.");
            // The three BranchPromote keys that follow each cover one reason promotion is refused:
            // new parent changesets, child branches, or no parent. None takes an argument.
            dictionary.Add(CommonTypesLocalization.Name.BranchPromoteConflict, "No se puede promocionar la rama porque la rama padre tiene nuevos changesets desde la base. Es necesario hacer un merge.");
            dictionary.Add(CommonTypesLocalization.Name.BranchPromoteHasChildren, "No se puede promocionar la rama porque tiene ramas hijas.");
            dictionary.Add(CommonTypesLocalization.Name.BranchPromoteNoParent, "No se puede promocionar la rama porque no tiene rama padre.");            
            dictionary.Add(CommonTypesLocalization.Name.CannotArchiveNotUploadedRevision, "La operación de archive no puede continuar ya que los datos solicitados no fueron confirmados en el blob storage aún. Por favor, espere unos segundos e inténtelo de nuevo.");
            // Three slots: {0} after "item:", {1} after the literal "cs:" and {2} after "br:".
            // Formatting with "/src/a.c", 12 and "/main" gives "...el path del item:/src/a.c en el
            // changeset cs:12 (br:/main): el changeset no ha sido replicado...". The prefixes are
            // literal text, so callers pass bare values.
            dictionary.Add(CommonTypesLocalization.Name.CannotCheckSecurityPathInIncompleteCset, "No se puede comprobar la seguridad al no poder cargar el path del item:{0} en el changeset cs:{1} (br:{2}): el changeset no ha sido replicado. Por favor, replique el changeset especificado e inténtelo de nuevo.");
            dictionary.Add(CommonTypesLocalization.Name.CannotConnectRepserver, "No se pudo conectar al servidor {0}");
            dictionary.Add(CommonTypesLocalization.Name.CannotCreateIostatsFolder, "Error: no se pudo crear el directorio para las pruebas de disco. {0}");
            dictionary.Add(CommonTypesLocalization.Name.CannotCreateSymlink, "No se pudo crear el symlink.");
            // Each \r\n escape is a carriage-return and line-feed pair, so the message spans
            // several lines when displayed, with {0} and {1} each ending its own line. The
            // angle-bracketed element near the end is plain characters in the string, not markup,
            // and is shown exactly as written.
            dictionary.Add(CommonTypesLocalization.Name.CannotCreateWindowsSymlink, "No se pudo crear el symlink.\r\nRuta del symlink: {0}\r\nRuta del objetivo: {1}\r\nPista: active el 'Modo de programador' en Windows.\r\nA) Escriba 'para desarrolladores' en la barra de búsqueda de Cortana, en la barra de tareas, y active interruptor del 'Modo de programador'.\r\nB) Otra opción es desactivar la creación de symlinks completamente agregando lo siguiente a su fichero client.conf: <EnableSymlinkSupportOnWindows>no</EnableSymlinkSupportOnWindows>");
            // The path in {0} closes the message after a colon, with no period after it.
            dictionary.Add(CommonTypesLocalization.Name.CannotCreateXlink, "No puede crearse el xlink porque ya hay un ítem en la ruta especificada: {0}");
            dictionary.Add(CommonTypesLocalization.Name.CannotDecryptData, "El dato {0} está cifrado. Se necesita la información de cifrado para poder leerlo.");
            // Slot {0} follows the literal "cs:" prefix. Slot {1} receives the list of items. A
            // slot prints a single argument through its string form, so a list has to be joined
            // into one string before it is passed.
            dictionary.Add(CommonTypesLocalization.Name.CannotDeleteChangesetItemsLocked, "El changeset cs:{0} no se puede borrar hasta que se liberen los siguientes checkouts exclusivos: {1}");
            // Slot {1} appears twice and {0} once. Composite formatting substitutes the same
            // argument at each occurrence, so formatting with 10 and 20 names changeset 20 in both
            // places that refer to the destination.
            dictionary.Add(CommonTypesLocalization.Name.CannotDiffDstCsetNotComplete, "No se pueden mostrar diferencias entre el changeset {0} y el changeset {1}. El changeset destino {1} no ha sido replicado en este repositorio. Asegúrese de que también ha replicado la rama que contiene este changeset.");
            // Mirrors the previous entry with the roles swapped: here {0}, the source changeset,
            // is the one that appears twice. Passing arguments in the same order to both keys
            // keeps source and destination consistent.
            dictionary.Add(CommonTypesLocalization.Name.CannotDiffSourceCsetNotComplete, "No se pueden mostrar diferencias entre el changeset {0} y el changeset {1}. El changeset origen {0} no ha sido replicado en este repositorio. Asegúrese de que también ha replicado la rama que contiene este changeset.");
            dictionary.Add(CommonTypesLocalization.Name.CannotEditXlink, "No se puede editar el xlink porque no hay un xlink cargado en la ruta especificada: {0}");
            // Has no slot. The parenthesis lists the xlink properties that cannot be edited, so
            // the text stays the same whichever property a caller tried to change.
            dictionary.Add(CommonTypesLocalization.Name.CannotEditXlinkRepository, "No se puede editar el repositorio destino de un xlink (los cambios en el nombre, el servidor o en la opción relative server no están permitidos).");
            dictionary.Add(CommonTypesLocalization.Name.CannotEditXlinkType, "No se puede editar el tipo de xlink.");
            dictionary.Add(CommonTypesLocalization.Name.CannotEditXlinkWithChanges, "No se puede editar el xlink porque contiene checkouts.");
            // Three slots: a range given by {0} and {1}, each after "cs:", then the blocking items
            // in {2}. Formatting with 5, 9 and "a.txt" gives "El rango changeset cs:5 - cs:9 no se
            // puede mover hasta que se liberen los siguientes checkouts exclusivos: a.txt".
            dictionary.Add(CommonTypesLocalization.Name.CannotMoveChangesetsItemsLocked, "El rango changeset cs:{0} - cs:{1} no se puede mover hasta que se liberen los siguientes checkouts exclusivos: {2}");
            dictionary.Add(CommonTypesLocalization.Name.CannotRemoveIostatsFolder, "Error: no se pudo borrar el directorio para las pruebas de disco. {0}");
            // Slot {0} is the revision and {1} the repository. The next entry uses the same two
            // slots in the same order, so a caller can switch between the archived and purged
            // texts without reordering arguments.
            dictionary.Add(CommonTypesLocalization.Name.CannotRetrieveArchivedData, "No se puede obtener el contenido de la revisión {0} en el repositorio {1} porque fue archivada y su contenido no está disponible en el servidor.");
            dictionary.Add(CommonTypesLocalization.Name.CannotRetrievePurgedData, "No se puede obtener el contenido de la revisión {0} en el repositorio {1} porque fue purgada y su contenido ya no está disponible.");
            dictionary.Add(CommonTypesLocalization.Name.CannotSaveDataNotCo, "Los datos sólo puede ser guardados en revisiones desprotegidas.");
            dictionary.Add(CommonTypesLocalization.Name.CannotUpdateAssigneeWithMultipleReviewers, "No se puede actualizar el assignee porque la review tiene más de un revisor.");
            dictionary.Add(CommonTypesLocalization.Name.CannotUpdateWorkspaceOutOfDate, "No se puede actualizar parcialmente el workspace porque hay nuevos cambios en el repositorio.");
            // The single quotes around {0} are literal. Formatting with "src" gives "No puede
            // deshacerse el añadido 'src' porque contiene cambios no añadidos", with no final
            // period.
            dictionary.Add(CommonTypesLocalization.Name.CannotUndoAdded, "No puede deshacerse el añadido '{0}' porque contiene cambios no añadidos");
            dictionary.Add(CommonTypesLocalization.Name.CannotUndoCopied, "No puede deshacerse el copiado de un directorio con contenido");
            // Three slots: {0} and {1} are the two ends of the move, and {2} is the entry that was
            // deleted. Formatting with "a", "b" and "b" gives "...desde a a b porque b ha sido
            // borrado".
            dictionary.Add(CommonTypesLocalization.Name.CannotUndoMoved, "No puede deshacerse el movido desde {0} a {1} porque {2} ha sido borrado");
            dictionary.Add(CommonTypesLocalization.Name.CannotUseProjectRepos, "Los repositorios de tipo Proyecto son solamente catálogos de repositorios tipo VCS, y no pueden almacenar datos. Por favor, utiliza un repositorio tipo VCS para almacenar tus datos.");
            // This entry and the next both have no slot. The second one adds a sentence that
            // offers shelving as an alternative, so a caller chooses between them by whether
            // shelving is still possible.
            dictionary.Add(CommonTypesLocalization.Name.ClientVersionTooOldForHashAlgorithm, "Este repositorio usa un algoritmo de hash que requiere una versión más nueva del cliente. Por favor, actualice su cliente de Unity Version Control para acceder a este repositorio.");
            dictionary.Add(CommonTypesLocalization.Name.ClientVersionTooOldForHashAlgorithmShelveChanges, "Este repositorio usa un algoritmo de hash que requiere una versión más nueva del cliente para hacer check-in. Sin embargo, puede hacer shelve de sus cambios. Por favor, actualice su cliente de Unity Version Control para acceder a este repositorio.");
            dictionary.Add(CommonTypesLocalization.Name.CantCheckSecurityRevisions, "No se pudo comprobar la seguridad de las revisiones.");
            dictionary.Add(CommonTypesLocalization.Name.CantCheckinSameData, "No se debería proteger el ítem {0} con los mismos datos.");
            // CantCheckout and CantCheckoutExclusive state the two opposite checkout clashes.
            // Neither has a slot, so the blocking items are not named.
            dictionary.Add(CommonTypesLocalization.Name.CantCheckout, "No se puede hacer checkout porque ya existen checkouts exclusivos");
            dictionary.Add(CommonTypesLocalization.Name.CantCheckoutExclusive, "No se puede hacer checkout exclusivo porque ya existen checkouts");
            dictionary.Add(CommonTypesLocalization.Name.CantConnectServer, "No se pudo establecer conexión con el servidor");
            dictionary.Add(CommonTypesLocalization.Name.CantConvertSid, "No se ha podido convertir el SID especificado ({0}).");
            dictionary.Add(CommonTypesLocalization.Name.CantDeleteDirectoryWithCheckouts, "El directorio {0} no se puede eliminar porque tiene desprotecciones pendientes.");
            // Names the item through {0}. Its sibling CantDiffBinaryFilesGeneric has no slot, so
            // it suits callers with no name to show. Arguments passed to the generic text are
            // silently ignored by string.Format.
            dictionary.Add(CommonTypesLocalization.Name.CantDiffBinaryFiles, "{0} no tiene un tipo de fichero soportado para mostrar diferencias.");
            dictionary.Add(CommonTypesLocalization.Name.CantDiffBinaryFilesGeneric, "El ítem seleccionado no tiene un tipo de fichero soportado para mostrar diferencias.");
            // Three slots, in this order: branch name, id, repository. Formatting with "/main/t",
            // 7 and "repo" gives "No se puede encontrar el padre de la rama /main/t con el id 7
            // (repositorio repo)".
            dictionary.Add(CommonTypesLocalization.Name.CantFindParentBranch, "No se puede encontrar el padre de la rama {0} con el id {1} (repositorio {2})");
            dictionary.Add(CommonTypesLocalization.Name.CantLabelCheckedoutRevision, "No se puede etiquetar una revisión desprotegida.");
            // The label name in {0} is set off as a separate sentence fragment ending in a period.
            // Formatting with "L1" ends the text with "Etiqueta L1."
            dictionary.Add(CommonTypesLocalization.Name.CantLabelRevisionWithChangesetlabel, "No se puede etiquetar una revisión con una etiqueta de tipo changeset. Etiqueta {0}.");
            dictionary.Add(CommonTypesLocalization.Name.CantLoadRootItem, "No se pudo cargar el ítem raíz. Posiblemente, el selector del espacio de trabajo contenga errores.");
            dictionary.Add(CommonTypesLocalization.Name.CantLocateChangesetToMoveInDatabase, "No se puede mover el changeset {0} porque no existe en la base de datos.");
            dictionary.Add(CommonTypesLocalization.Name.CantLocateChangesetToDeleteInDatabase, "No se puede borrar el changeset {0} porque no existe en la base de datos.");
            dictionary.Add(CommonTypesLocalization.Name.CantLocateMergeSourceChangesetInDatabase, "No se puede calcular el merge porque el changeset de origen {0} no existe en la base de datos.");
            dictionary.Add(CommonTypesLocalization.Name.CantLocateMergeDestinationChangesetInDatabase, "No se puede calcular el merge porque el changeset de destino {0} no existe en la base de datos.");
            // Same first sentence as CantLocateMergeDestinationChangesetInDatabase, followed by a
            // \r\n line break and a request to update the workspace. The two keys take the same
            // single argument.
            dictionary.Add(CommonTypesLocalization.Name.CantLocateMergeDestinationChangesetInDatabaseTryUpdateWk, "No se puede calcular el merge porque el changeset de destino {0} no existe en la base de datos.\r\nActualice su espacio de trabajo y reintente la operación de merge.");
            dictionary.Add(CommonTypesLocalization.Name.CantLocateObjectInRep, "No se ha podido encontrar el objeto {0} en el repositorio.");
            dictionary.Add(CommonTypesLocalization.Name.CantLocateParentRevisionForItem, "El servidor no ha podido encontrar un padre para desproteger {0}.");
            dictionary.Add(CommonTypesLocalization.Name.CantLocateRevisionForItem, "El selector no ha podido encontrar una revisión para el ítem {0}.");
            dictionary.Add(CommonTypesLocalization.Name.CantLocateRevisionForItemNotRestore, "El selector no ha podido encontrar una revisión para el ítem {0}, no será recuperado.");
            dictionary.Add(CommonTypesLocalization.Name.CantLocateSelectorForItem, "El selector no ha podido encontrar un selector adecuado para el ítem {0}.");
            // Slot {0} names the item and {1} the location it already occupies. Formatting with
            // "a.txt" and "/src" gives "El ítem a.txt ya existe en /src...".
            dictionary.Add(CommonTypesLocalization.Name.CantOverwriteControlledItems, "El ítem {0} ya existe en {1}. No se pueden sobrescribir elementos bajo el control de versiones. Borre el ítem y repita la operación.");
            dictionary.Add(CommonTypesLocalization.Name.CantReadOrCreateFile, "No se pudo leer o escribir el fichero: '{0}'. Compruebe si tiene permisos de escritura o si necesita ser usuario administrador.");
            dictionary.Add(CommonTypesLocalization.Name.CantRemoveBranchWithChangesets, "No se puede eliminar la rama porque posee changesets.");
            dictionary.Add(CommonTypesLocalization.Name.CantRemoveBranchWithChildBranches, "No se puede eliminar la rama porque posee ramas hijas.");
            dictionary.Add(CommonTypesLocalization.Name.CantRemoveCheckedOut, "No se puede borrar {0} porque está desprotegido.");
            dictionary.Add(CommonTypesLocalization.Name.CantRestoreInDifferentRep, "No se puede restaurar un ítem de un repositorio diferente.");
            // Two quoted slots: the repository being restored in {0} and the target name in {1}.
            dictionary.Add(CommonTypesLocalization.Name.CantRestoreRepositoryWithDifferentHierarchy, "No se puede restaurar el repository '{0}' a '{1}'. No se permite cambiar la jerarquía de repositorios en el momento de restaurar.");
            dictionary.Add(CommonTypesLocalization.Name.CantRetrieveSymlinkTarget, "No se pudo obtener el destino de enlace simbólico para {0}");
            dictionary.Add(CommonTypesLocalization.Name.CantRetrieveWktree, "No se pudo obtener el tree de workspace de '{0}' en '{1}'");
            dictionary.Add(CommonTypesLocalization.Name.CantRevertRootItem, "La operación de revert no está disponile para el ítem raiz.");
            dictionary.Add(CommonTypesLocalization.Name.CantSetAclItemsRevs, "No se pudo establecer la ACL para revisiones o para ítems");
            dictionary.Add(CommonTypesLocalization.Name.CantSetDirType, "No se puede establecer un fichero como 'directorio'.");
            dictionary.Add(CommonTypesLocalization.Name.CantSpecifyABranchBaseForMainBranch, "No se puede fijar una base para la rama 'main' de un repositorio.");
            // Slot {0} is the branch proposed as base and {1} the branch receiving it. The next
            // entries cover other invalid bases: the branch itself, a changeset on the same
            // branch, and a changeset that would form a cycle.
            dictionary.Add(CommonTypesLocalization.Name.CantSpecifyBranchAsBaseForBranch, "La rama {0} no puede fijarse como base para la rama {1} porque se crearía una relación cíclica. Compruebe la jerarquía de ramas.");
            dictionary.Add(CommonTypesLocalization.Name.CantSpecifyBranchBaseOnSameBranch, "La base de una rama no puede ser ella misma.");
            dictionary.Add(CommonTypesLocalization.Name.CantSpecifyChangesetBaseOnSameBranch, "No se puede fijar el changeset {0} como base porque pertenece a la misma rama.");
            // Same shape as the branch version, but {0} is a changeset. Formatting with 30 and
            // "/main/t" gives "El changeset 30 no se puede fijar como base de la rama /main/t
            // porque se crearía una relación cíclica..."
            dictionary.Add(CommonTypesLocalization.Name.CantSpecifyCsetAsBaseForBranch, "El changeset {0} no se puede fijar como base de la rama {1} porque se crearía una relación cíclica. Compruebe la jerarquía de ramas.");
            // Slot {0} comes after a sentence that already ends in a period and is followed by its
            // own period. The argument therefore reads as a trailing detail, for example the
            // offending rule text.
            dictionary.Add(CommonTypesLocalization.Name.CantSpecifyrevnoWithsmartbranch, "No se puede usar una regla 'revno' con una regla de smart branch. {0}.");
            dictionary.Add(CommonTypesLocalization.Name.CantUseRegularlabelAsSmartbranchStartingpoint, "No se puede usar una etiqueta convencional como punto de partida de una smart branch. {0}.");
            dictionary.Add(CommonTypesLocalization.Name.ChangeDeleteConflict, "Conflicto de cambiado y borrado");
            // Two quoted slots. The change in {1} must be selected for the change in {0} to be
            // selected.
            dictionary.Add(CommonTypesLocalization.Name.ChangeMustBeSelected, "Para seleccionar el cambio '{0}' el cambio '{1}' debe ser seleccionado también.");
            dictionary.Add(CommonTypesLocalization.Name.ChangepasswordCommandNotAvailable, "Este comando solamente está disponible en modo de configuración de usuarios por usuario/contraseña.");
            // Repeats the previous text and adds that the server is not configured for
            // user/password mode. A caller that knows the server is the cause can use this longer
            // key.
            dictionary.Add(CommonTypesLocalization.Name.ChangepasswordCommandNotAvailableOnServer, "Este comando solamente está disponible en modo de configuración de usuarios por usuario/contraseña y el servidor Plastic SCM no está configurado para utilizar el modo de usuarios por usuario/contraseña.");
            dictionary.Add(CommonTypesLocalization.Name.ChangesetAlreadyExists, "El changeset {0} especificado ya existe.");
            // ChangesetDoesntexist and ShelveDoesntexist share the same sentence shape with one
            // slot. They differ only in the object word, so the same argument works for either.
            dictionary.Add(CommonTypesLocalization.Name.ChangesetDoesntexist, "El changeset {0} especificado no existe.");
            dictionary.Add(CommonTypesLocalization.Name.ShelveDoesntexist, "El shelve {0} especificado no existe.");
            dictionary.Add(CommonTypesLocalization.Name.ChangesetIsNotANumber, "El bloque de cambios especificado no es un número: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.ChangesetMoveDstBranchNotEmpty, "La rama destino no está vacía.");
            dictionary.Add(CommonTypesLocalization.Name.CheckinRevNoCo, "La revisión {0} debe estar desprotegida en el repositorio {1} para poder protegerla.");
            // Three lines separated by \r\n: {0} is the quoted item, {1} follows "cs:". Formatting
            // with "a.txt" and 15 puts "El ítem 'a.txt' no se encuentra en el changeset al que
            // apunta el workspace (cs:15)." on the first line.
            dictionary.Add(CommonTypesLocalization.Name.CheckinNotLoadedItem, "El ítem '{0}' no se encuentra en el changeset al que apunta el workspace (cs:{1}).\r\nProbablemente estaba cloaked cuando se actualizo el workspace, por lo que no se descargó.\r\nPor favor reintente la operación de check-in sin incluir el elemento, después actualice el workspace para arreglar cualquier inconsistencia.");
            // This prompt and the two after it ask the user to type a number to pick an option.
            // None has a slot, so the choice list itself has to be printed separately.
            dictionary.Add(CommonTypesLocalization.Name.ChooseLanguage, "Seleccione un idioma (teclee un número).");
            dictionary.Add(CommonTypesLocalization.Name.ChooseType, "Seleccione su tipo de servidor (teclee un número)");
            dictionary.Add(CommonTypesLocalization.Name.ChooseWorkingMode, "Seleccione un modo (teclee un número)");
            dictionary.Add(CommonTypesLocalization.Name.CiMissingRevisionData, "La operación de checkin no se pudo completar porque ocurrió un error interno transfiriendo los datos. Por favor, reintente la operación de checkin.");
            dictionary.Add(CommonTypesLocalization.Name.ClientCallcontextNotavailable, "El contexto de invocación del cliente no está disponible. Se aborta la llamada.");
            // Two version strings inside parentheses: the client version in {0} and the server
            // version in {1}.
            dictionary.Add(CommonTypesLocalization.Name.ClientVersionDoesntMatch, "La versión del cliente ({0}) no es la misma que la versión del servidor ({1}). Actualice su cliente.");
            // Begins with {0} followed by a period, so the argument forms the first sentence.
            // Formatting with "Fallo de red" gives text starting "Fallo de red. El cliente de...".
            dictionary.Add(CommonTypesLocalization.Name.ClientWillClose, "{0}. El cliente de Unity VCS no puede continuar y se cerrará.");
            dictionary.Add(CommonTypesLocalization.Name.CloudForbiddenError, "Los datos no pueden ser leídos/escritos de Unity VCS Cloud. Hubo un problema con la autenticación. Probablemente la fecha local (de su cliente o servidor) sea incorrecta. Corríjala para arreglar el problema.");
            dictionary.Add(CommonTypesLocalization.Name.CmdCantMove, "No se puede mover {0} a {1}.");
            dictionary.Add(CommonTypesLocalization.Name.CmdCantMoveSamePath, "No se puede mover {0}. La ruta especificada es la misma que la original. Por favor, especifique una ruta diferente.");
            dictionary.Add(CommonTypesLocalization.Name.CmdCantMoveDstIsSubfolderSrc, "No se puede mover {0} a {1}. El directorio destino es un subdirectorio del directorio origen.");
            dictionary.Add(CommonTypesLocalization.Name.CmdDirPrivate, "No se puede mover el ítem. {0} es un directorio privado.");
            dictionary.Add(CommonTypesLocalization.Name.CmdErrorGetrepositoryserver, "No se ha podido conectar al servidor {0}.");
            // The text ends with a space after the final period. That space remains in the
            // formatted result, so appended text is already separated from it.
            dictionary.Add(CommonTypesLocalization.Name.CmdErrorItemInCi, "No se pudo deshacer los cambios para el elemento {0}, se encuenta en CI. ");
            dictionary.Add(CommonTypesLocalization.Name.CmdErrorPrivateItem, "No se puede realizar la operación porque el item {0} es privado.");
            dictionary.Add(CommonTypesLocalization.Name.CmdErrorPrivatePath, "No se puede realizar la operación. La ruta actual es privada.");
            dictionary.Add(CommonTypesLocalization.Name.CmdGenericItemdoesnotexist, "El ítem {0} no existe.");
            // CmdItemDoesNotExist and DoesNotExist hold the same text "{0} no existe.". Values may
            // repeat freely in the dictionary; only keys have to be unique.
            dictionary.Add(CommonTypesLocalization.Name.CmdItemDoesNotExist, "{0} no existe.");
            dictionary.Add(CommonTypesLocalization.Name.CommentOutOfDate, "El comentario de la review que está tratando de editar ya no existe. Por favor, actualice los comentarios de la review.");
            // Two numbers: the current length in {0} and the allowed maximum in {1}. Formatting
            // with 5000 and 4000 gives "...Su longitud actual es 5000, mientras que la máxima
            // permitido es 4000", with no final period.
            dictionary.Add(CommonTypesLocalization.Name.CommentTooLong, "El comentario introducido es demasiado largo. Su longitud actual es {0}, mientras que la máxima permitido es {1}");
            dictionary.Add(CommonTypesLocalization.Name.CommitFailedAndRollback, "No se ha podido confirmar la operación, y se ha cancelado.");
            dictionary.Add(CommonTypesLocalization.Name.CommonAncestorSameItem, "El Antecesor Común sólo se puede calcular entre revisiones del mismo ítem.");
            dictionary.Add(CommonTypesLocalization.Name.CommonAncestorSameRev, "No se puede calcular un antecesor común de la misma revisión.");
            dictionary.Add(CommonTypesLocalization.Name.ConfiguringLanguage, "Configurando el idioma. Estos son los idiomas disponibles.");
            dictionary.Add(CommonTypesLocalization.Name.ConfiguringLdap, "Configurando la conexión con LDAP ...");
            dictionary.Add(CommonTypesLocalization.Name.ConfiguringUp, "Configurando usuario y contraseña ...");
            dictionary.Add(CommonTypesLocalization.Name.ConfiguringWorkingMode, "Configurando el modo de seguridad/usuarios. Éstos son los modos disponibles.");
            // The nested error text goes in {0} after a colon at the very end, so the message
            // closes with whatever the argument ends with.
            dictionary.Add(CommonTypesLocalization.Name.ConflictCannotBeApplied, "La resolución del conflicto no puede aplicarse porque depende de la resolución de otros conflictos. Por favor, intente resolver los conflictos en otro orden. La resolución del conflicto devolvió el siguiente error: {0}");
            dictionary.Add(CommonTypesLocalization.Name.ContentMustBeUndoCheckedout, "Para deshacer la desprotección sobre '{0}' en su contenido debe ser deshecha también.");
            dictionary.Add(CommonTypesLocalization.Name.ControlInManager, "El control {0} ya se encuentra en el gestor gráfico.");
            dictionary.Add(CommonTypesLocalization.Name.ControlNotPrepared, "El control no estaba preparado todavía. Inténtelo de nuevo.");
            // Slot {0} is the thing that could not be instantiated. The prefix "Error grave:"
            // marks the text as a severe error in itself.
            dictionary.Add(CommonTypesLocalization.Name.CouldGetInstanceOf, "Error grave: No se ha podido crear una instancia de {0}.");
            dictionary.Add(CommonTypesLocalization.Name.CouldntGetRepositoryFromPath, "No se ha podido obtener un repositorio desde {0}. Es posible que el ítem sea privado.");
            dictionary.Add(CommonTypesLocalization.Name.CouldntLoadAsm, "No se ha podido cargar el ensamblado {0}.");
            // Slot {0} sits in parentheses in the middle of the first sentence, so the argument's
            // string form, for example a changeset number, appears as "(42)".
            dictionary.Add(CommonTypesLocalization.Name.CsNotFound, "El changeset cargado en su workspace no ha sido encontrado ({0}). Es probable que alguien lo haya borrado. Debe deshacer sus cambios para volver a un estado válido.");
            dictionary.Add(CommonTypesLocalization.Name.CycleMoveConflict, "Conflicto de movido cíclico");
            // DATABASEINFO is literal text naming a table. The message has no slot, so the actual
            // row count is not reported.
            dictionary.Add(CommonTypesLocalization.Name.DatabaseInfoMoreThanOneRow, "La tabla DATABASEINFO debería tener solamente una fila.");
            dictionary.Add(CommonTypesLocalization.Name.DeactivateUserNotInLicenseList, "El usuario {0} no es un usuario activo.");
            // Three slots: revision in {0}, segment in {1} and repository in {2}. Formatting with
            // 100, 2 and "repo" gives "No se pueden borrar los datos de la revisión 100 (segmento
            // 2) del repositorio repo." The same order holds for the size, read and write
            // variants.
            dictionary.Add(CommonTypesLocalization.Name.DeleteBlobError, "No se pueden borrar los datos de la revisión {0} (segmento {1}) del repositorio {2}.");
            dictionary.Add(CommonTypesLocalization.Name.GetSizeBlobError, "No se puede obtener el tamaño de los datos de la revisión {0} (segmento {1}) del repositorio {2}.");
            dictionary.Add(CommonTypesLocalization.Name.DestNotFound, "No se ha encontrado el objeto destino.");
            dictionary.Add(CommonTypesLocalization.Name.DestinationAlreadyExist, "No se puede mover el ítem. El elemento destino {0} ya existe. No se pueden sobrescribir ítems.");
            dictionary.Add(CommonTypesLocalization.Name.DestinationDirectoryMustBeCheckedoutToMove, "Para mover {0} el directorio destino debe estar desprotegido.");
            // Two quoted slots: the move source in {0} and the destination in {1}, which must be
            // checked in together.
            dictionary.Add(CommonTypesLocalization.Name.DestinationMustBeCheckedin, "El origen del movido '{0}' no puede ser protegido sin proteger también el destino '{1}'.");
            dictionary.Add(CommonTypesLocalization.Name.DirIdentical, "Los dos directorios son idénticos.");
            dictionary.Add(CommonTypesLocalization.Name.DirectoryAlreadyExists, "El directorio {0} ya existe.");
            dictionary.Add(CommonTypesLocalization.Name.DirectoryNotExist, "El directorio {0} no existe.");
            dictionary.Add(CommonTypesLocalization.Name.DivergentMoveConflict, "Conflicto de movido divergente");
            dictionary.Add(CommonTypesLocalization.Name.DoesNotExist, "{0} no existe.");
            dictionary.Add(CommonTypesLocalization.Name.DomainNotAvailable, "El controlador de dominio no está disponible.");
            dictionary.Add(CommonTypesLocalization.Name.DuplicatedArg, "Argumento duplicado: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.ElementIsNotCi, "El ítem {0} no está protegido en el espacio de trabajo actual.");
            dictionary.Add(CommonTypesLocalization.Name.ElementIsNotCo, "El ítem {0} no está desprotegido en el espacio de trabajo actual.");
            // English and Spanish are language names written in Spanish, as they would appear in a
            // language list such as the one ChooseLanguage introduces.
            dictionary.Add(CommonTypesLocalization.Name.English, "Inglés");
            dictionary.Add(CommonTypesLocalization.Name.ErrorCantCreateDatabase, "No se ha podido crear la base de datos {0}. Compruebe el log del servidor (plastic.server.log). Error: {1}");
            // Spread over five lines by \r\n escapes. {0} is the list of compatible versions and
            // {1} the signature found, in single quotes. The option and command names are literal
            // text for the user to type.
            dictionary.Add(CommonTypesLocalization.Name.ErrorCantImportInvalidPackage, "La versión del paquete de replicación es incompatible.\r\nLas versiones compatibles son: {0}\r\nLa firma que se encontró es '{1}', que no se identifica con una versión conocida.\r\nSi el paquete de replica se generó utilizando el cliente, pruebe a generarlo de nuevo utilizando el argumento '--package-version'.\r\nUtilice 'cm pull --help' para más información.");
            dictionary.Add(CommonTypesLocalization.Name.ErrorCantReplicateSameRepository, "Error, no se puede replicar en un mismo repositorio.");
            dictionary.Add(CommonTypesLocalization.Name.ErrorCreatingBranchBaseNoCsetOnParentBranch, "No se pudo fijar la base de la rama porque la rama padre no tiene ningún changeset. Es posible que la rama padre no sea una smartbranch.");
            // Slot {0} is a server and {1} the underlying error, placed last after "Error:".
            dictionary.Add(CommonTypesLocalization.Name.ErrorDatabaseOpen, "El servidor {0} no pudo abrir una conexión con la base de datos. Compruebe el log del servidor (plastic.server.log). Error: {1}");
            dictionary.Add(CommonTypesLocalization.Name.ErrorExecutingQuery, "Se ha producido un error ejecutando la consulta {0}. {1}.");
            dictionary.Add(CommonTypesLocalization.Name.ErrorExecutingUpgradeCommand, "Error al ejecutar comando de actualización: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.ErrorIncorrectRepserverspec, "La especificación de servidor no es correcta: {0}.");
            // Slot {0} follows the literal "ObjectId". The next entry uses the same shape for
            // interval links, so both take one id argument.
            dictionary.Add(CommonTypesLocalization.Name.ErrorLinkingMergeNoChangeset, "Se está intentando aplicar un link de merge a un objeto que no es un changeset: ObjectId {0}.");
            dictionary.Add(CommonTypesLocalization.Name.ErrorLinkingMergeNoLink, "Se está intentando aplicar un link de merge de invervalo a un objeto que no es changeset o un otro link de intervalo: ObjectId {0}.");
            dictionary.Add(CommonTypesLocalization.Name.ErrorNotValidTriggerType, "The tipo de trigger '{0}' no es válido para el servidor especificado.");
            dictionary.Add(CommonTypesLocalization.Name.ErrorOperation, "La operación {0} terminó con errores.");
            dictionary.Add(CommonTypesLocalization.Name.ErrorOwnerNull, "Error, el owner es nulo cuando se deja la caché.");
            // Each \" escape puts a literal double quote in the string, so both command names
            // appear quoted to the user. {0} is the configuration file and {1} the error, at the
            // end before the final period.
            dictionary.Add(CommonTypesLocalization.Name.ErrorServerconfighaserrors, "El fichero de configuración {0} contiene errores. El servidor Plastic no está configurado correctamente. Ejecute \"plasticd configure\" para configurar el servidor en modo texto o \"configureserver\" para lanzar el asistente de configuración del servidor en modo gráfico. El error es {1}.");
            // Shares the text and escaped quotes of the previous entry but has only slot {0},
            // because there is no parse error to report when the file is missing.
            dictionary.Add(CommonTypesLocalization.Name.ErrorServerconfignotfound, "No se ha encontrado el fichero de configuración del servidor {0}. El Servidor Plastic no está configurado correctamente. Ejecute \"plasticd configure\" para configurar el servidor en modo texto o \"configureserver\" para lanzar el asistente de configuración del servidor modo gráfico.");
            dictionary.Add(CommonTypesLocalization.Name.ErrorSettingItemAttributes, "Error al fijar los atributos del elemento {0}: {1}");
            dictionary.Add(CommonTypesLocalization.Name.ErrorSpecifiedBranchbasealreadyexists, "La base especificada para la rama br:{0} ya existe.");
            // Four slots. The first two are joined by a literal hyphen with no spaces. Formatting
            // with "before", "checkin", "t1" and "x" gives "Error intentando ejecutar el trigger
            // before-checkin t1 x."
            dictionary.Add(CommonTypesLocalization.Name.ErrorTriggerException, "Error intentando ejecutar el trigger {0}-{1} {2} {3}.");
            // Same hyphen-joined pair as the previous entry, with {2} in square brackets and {3}
            // as a separate sentence. Square brackets are not format syntax, so they print as
            // written.
            dictionary.Add(CommonTypesLocalization.Name.ErrorTriggerResult, "El trigger {0}-{1} [{2}] devolvió un error. {3}.");
            // EverybodyKey, NotGroupedUsersKey and OwnerKey are all-capitals labels rather than
            // sentences. None has a slot or a final period.
            dictionary.Add(CommonTypesLocalization.Name.EverybodyKey, "TODOS");
            dictionary.Add(CommonTypesLocalization.Name.EvilTwinConflict, "Conflicto de gemelos malvados");
            dictionary.Add(CommonTypesLocalization.Name.FailConnectionRepServer, "No se ha podido conectar con el servidor {0}.");
            // Two quoted slots: the workspace name in {0} and its location in {1}.
            dictionary.Add(CommonTypesLocalization.Name.FailedCreateWorkspace, "No se pudo create el workspace '{0}' en '{1}'");
            dictionary.Add(CommonTypesLocalization.Name.FetchWithNoDataNotSupported, "El servidor {0} no soporta réplica sin datos. Por favor, actualice el servidor.");
            dictionary.Add(CommonTypesLocalization.Name.FileAlreadyExists, "El fichero {0} ya existe.");
            dictionary.Add(CommonTypesLocalization.Name.FilesIdentical, "Las dos revisiones son idénticas.");
            dictionary.Add(CommonTypesLocalization.Name.FindSortingPaginationNotSupported, "El servidor {0} no soporta ordenación ni paginación. Por favor, actualice el servidor.");
            // Slot {0} is the server, in single quotes. The rest is fixed text about
            // FIPS-compliant servers.
            dictionary.Add(CommonTypesLocalization.Name.FipsCompliantServerEncryptionNoAllowed, "El servidor '{0}' requiere cifrado, pero no está permitido para servidores que cumplen FIPS. Por favor, contacte con support@vendor.example para más información.");
            dictionary.Add(CommonTypesLocalization.Name.FormatAndXmlModifiersIncompatible, "Los modificadores --xml y --format no son compatibles y no se pueden usar juntos.");
            dictionary.Add(CommonTypesLocalization.Name.GameUiCheckinConflictsError, "La operación de checkin/shelve no puede ser completada porque algunos cambios locales no se pueden aplicar en la versión actual del servidor. Por favor, compruebe los conflictos entre sus cambios locales y la versión actual del servidor.");
            dictionary.Add(CommonTypesLocalization.Name.GameUiCiHeadOutOfDateError, "La operación de checkin no puede ser completada porque se han hecho nuevos cambios en repositorio '{0}' desde que empezó la operación. Por favor, vuelva a intentar la operación de checkin para que los nuevos cambios del servidor sean tenidos en cuenta.");
            dictionary.Add(CommonTypesLocalization.Name.GameuiCiInsideUnresolvedXlinkNotAllowed, "El xlink '{0}' no pudo resolverse. Los cambios debajo de un xlink no resuelto no pueden protegerse.");
            // The whole text is slot {0}, so formatting returns the argument's string form
            // unchanged; "abc" gives "abc". Formatting with no argument at all makes string.Format
            // throw FormatException, because index 0 then has nothing to refer to.
            dictionary.Add(CommonTypesLocalization.Name.GenericException, "{0}");
            dictionary.Add(CommonTypesLocalization.Name.GenericInvalidCredentials, "Las credenciales del usuario no son válidas.");
            dictionary.Add(CommonTypesLocalization.Name.GetClientContext, "No se pudieron cargar datos del usuario y la máquina clientes.");
            dictionary.Add(CommonTypesLocalization.Name.GetRevinfo, "No se ha podido cargar información de revisiones de {0}.");
            dictionary.Add(CommonTypesLocalization.Name.GitConnectionDoesntExist, "La conexión con Git no existe.");
            // The Git server address goes in {0} inside single quotes, and the text gives the
            // reason as a fixed clause after a colon.
            dictionary.Add(CommonTypesLocalization.Name.GitServerAddressNotAllowed, "No se puede conectar con el servidor Git '{0}': su dirección no está permitida.");
            dictionary.Add(CommonTypesLocalization.Name.GitWorkspacePushFailed, "La operación de push falló.");
            dictionary.Add(CommonTypesLocalization.Name.HideUnhideBranchNotSupported, "El servidor {0} no soporta ocultar / desocultar ramas. Por favor, actualice el servidor.");
            dictionary.Add(CommonTypesLocalization.Name.HydrateNotSupported, "El servidor {0} no soporta hidratar. Por favor, actualice el servidor.");
            // Two modes in parentheses: the client's mode in {0} and the server's in {1}.
            dictionary.Add(CommonTypesLocalization.Name.IncompatibleAuthModes, "El modo de trabajo del cliente ({0}) no es el mismo que el del servidor ({1}).");
            dictionary.Add(CommonTypesLocalization.Name.IncorrectAttClientSpec, "El atributo especificado no es válido: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.IncorrectBrClientSpec, "La rama especificada no es válida: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.IncorrectBrSpec, "La rama especificada no es válida.");
            dictionary.Add(CommonTypesLocalization.Name.IncorrectCsClientSpec, "El changeset especificado no es válido: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.IncorrectLbClientSpec, "La etiqueta especificada no es válida: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.IncorrectRepClientSpec, "El repositorio especificado no es válido: {0}.");
            // IncorrectSpec has no slot, while Incorrectspec further down takes {0}. C#
            // identifiers are case-sensitive, so these are two distinct keys, and the one chosen
            // decides whether an argument is shown.
            dictionary.Add(CommonTypesLocalization.Name.IncorrectSpec, "La especificación de objeto no es válida.");
            dictionary.Add(CommonTypesLocalization.Name.InvalidChildrenitemchangetype, "El parámetro 'type' debe ser un elemento de tipo 'ChildrenItemChangeType'.");
            dictionary.Add(CommonTypesLocalization.Name.InvalidConnectionEncoding, "La cadena de conexion de la BD contiene una codificación no valida o no contiene codificación alguna.");
            // The server's error text goes in {0} at the end. The fixed part covers both directory
            // kinds the text names.
            dictionary.Add(CommonTypesLocalization.Name.InvalidCredentials, "Directorio activo o LDAP: Nombre de usuario, contraseña o dominio no válidos. Error en servidor: {0}");
            dictionary.Add(CommonTypesLocalization.Name.InvalidCsetToLabel, "No se pudo etiquetar el changeset {0}");
            dictionary.Add(CommonTypesLocalization.Name.InvalidCulture, "No se puede fijar el idioma especificado. Se volverá al anterior.");
            dictionary.Add(CommonTypesLocalization.Name.InvalidDatabaseVersion, "Versión de la base de datos no válida: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.InvalidDb, "El provider para {0} no está soportado en esta edición.");
            dictionary.Add(CommonTypesLocalization.Name.InvalidDiffchildtype, "El parámetro 'child' debe ser un elemento de tipo 'childType'.");
            dictionary.Add(CommonTypesLocalization.Name.InvalidDomain, "Directorio Activo: Dominio no válido: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.InvalidEncoding, "La codificación especificada no es válida: {0}");
            // These two hash entries share the algorithm name. In the second one the length comes
            // first in {0} and the quoted algorithm second in {1}.
            dictionary.Add(CommonTypesLocalization.Name.InvalidHashAlgorithmType, "Tipo de algoritmo de hash no válido '{0}'.");
            dictionary.Add(CommonTypesLocalization.Name.InvalidHashLength, "Longitud de hash {0} no válida para el algoritmo de hash '{1}'.");
            dictionary.Add(CommonTypesLocalization.Name.InvalidLanguage, "Idioma no válido: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.InvalidLdapConfigData, "Parámetros incorrectos para LDAP en el fichero de configuración del cliente.");
            dictionary.Add(CommonTypesLocalization.Name.InvalidLdapType, "Tipo de servidor LDAP no válido: {0}.");
            // Slot {0} is the module name. The fixed text states the rule it breaks: not empty and
            // no '/' character.
            dictionary.Add(CommonTypesLocalization.Name.InvalidModuleName, "Nombre de módulo inválido {0}. No puede ser vacío ni contener /");
            // InvalidOption and InvalidValue each end with a space after the period, which stays
            // in the text.
            dictionary.Add(CommonTypesLocalization.Name.InvalidOption, "Opción no válida. ");
            dictionary.Add(CommonTypesLocalization.Name.InvalidOrganizationType, "Tipo de organización '{0}' no válido.");
            dictionary.Add(CommonTypesLocalization.Name.InvalidOs, "El Sistema Operativo no está soportado en esta edición.");
            dictionary.Add(CommonTypesLocalization.Name.InvalidParameter, "Parámetro no válido: {0}");
            // Three slots: parameter name, lower bound and upper bound. Formatting with "n", 1 and
            // 10 gives "Error: el parámetro n debe ser un valor comprendido entre 1 y 10."
            dictionary.Add(CommonTypesLocalization.Name.InvalidParameterRange, "Error: el parámetro {0} debe ser un valor comprendido entre {1} y {2}.");
            dictionary.Add(CommonTypesLocalization.Name.InvalidRevisionType, "Tipo de revisión no válido: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.InvalidServer, "Directorio Activo: El servidor {0} no es válido.");
            // The square brackets and "://" in the template at the end are literal characters. The
            // only format item is the quoted {0}, which holds the server as given.
            dictionary.Add(CommonTypesLocalization.Name.InvalidServerFormat, "El servidor '{0}' tiene un formato no valido. El formato valido para el servidor es: [protocolo://][organizacion@]servidor");
            dictionary.Add(CommonTypesLocalization.Name.InvalidSname, "El valor de Sname no es válido.");
            dictionary.Add(CommonTypesLocalization.Name.InvalidUpConfigData, "Parámetros de usuario/contraseña incorrectos en el fichero de configuración del cliente.");
            dictionary.Add(CommonTypesLocalization.Name.InvalidValue, "Valor no válido. ");
            dictionary.Add(CommonTypesLocalization.Name.InvalidWorkingMode, "El modo de trabajo (seguridad y usuarios) no es válido. Revise el fichero de configuración.");
            dictionary.Add(CommonTypesLocalization.Name.InvalidWorkingModeConf, "Modo de seguridad/usuarios no válido: {0}.");
            // Slot {0} holds the invalid mode after a colon. The neighbouring
            // InvalidWorkingModeConf uses the same one-slot shape.
            dictionary.Add(CommonTypesLocalization.Name.InvalidWorkingModeWinseid, "Se intentó acceder a la librería con un modo de configuración no válido: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.IsnotFile, "{0} debe ser un fichero, no un directorio.");
            dictionary.Add(CommonTypesLocalization.Name.IsnotWk, "{0} no está en un espacio de trabajo.");
            // Slot {0} is the item, {1} the quoted path it is already loaded at.
            dictionary.Add(CommonTypesLocalization.Name.ItemAlreadyLoadedOnTree, "El ítem {0} ya esta cargado en el árbol en el path '{1}'.");
            // Slot {1} holds the last known path, inside quotes and parentheses.
            dictionary.Add(CommonTypesLocalization.Name.ItemCannotBeFoundOnTree, "El ítem {0} no se puede encontrar en el árbol (último path conocido para el ítem:'{1}').");
            dictionary.Add(CommonTypesLocalization.Name.ItemCannotBeMovedInsideItself, "El ítem '{0}' no se puede mover dentro de si mismo '{1}'.");
            dictionary.Add(CommonTypesLocalization.Name.ItemCantBeFoundOnDir, "El ítem {0} no se ha podido encontrar en el directorio.");
            dictionary.Add(CommonTypesLocalization.Name.ItemExists, "El ítem {0} ya existe.");
            dictionary.Add(CommonTypesLocalization.Name.ItemHandlerNotFound, "No se ha podido obtener 'ItemHandler' de {0}.");
            dictionary.Add(CommonTypesLocalization.Name.ItemIsnotInWk, "El ítem no está en un espacio de trabajo.");
            // Three slots: the item in {0} and its two paths in {1} and {2}. Formatting with 5,
            // "/a" and "/b" gives "El item 5 se carga 2 veces en las rutas '/a' y '/b'..." The
            // digit 2 is fixed text, not a slot.
            dictionary.Add(CommonTypesLocalization.Name.ItemLoadedTwiceOnTree, "El item {0} se carga 2 veces en las rutas '{1}' y '{2}'. Por favor, elimine una de las entradas.");
            // One quoted slot, {0}, in a long multi-sentence text. The advice sentences that
            // follow are fixed and are the same for every item.
            dictionary.Add(CommonTypesLocalization.Name.ItemLockOutOfDate, "No se pudo hacer checkout de '{0}' porque no tienes la última version. Necesitas deshacer tus cambios para poder actualizarte a los últimos contenidos y aplicar el checkout exclusivo. Si realmente necesitas conservar tus cambios, sálvalos manualmente en otra ubicación. Recuerda bloquear este fichero en el futuro antes de realizar cambios en él.");
            // Slot {1} appears twice, once as the dependency and once as the argument the user
            // should add. Formatting with "a" and "b" gives "No se puede deshacer 'a' porque
            // depende de 'b'. Añada 'b' a los argumentos y pruebe de nuevo."
            dictionary.Add(CommonTypesLocalization.Name.ItemMustBeUndoCheckedout, "No se puede deshacer '{0}' porque depende de '{1}'. Añada '{1}' a los argumentos y pruebe de nuevo.");
            dictionary.Add(CommonTypesLocalization.Name.ItemNotFound, "No se ha encontrado el ítem {0}.");
            dictionary.Add(CommonTypesLocalization.Name.ItemNotFoundInDirectory, "El ítem {0} no se ha podido encontrar en el directorio.");
            dictionary.Add(CommonTypesLocalization.Name.ItemNotFoundInTree, "El ítem {0} no se ha podido encontrar en el árbol. El nuevo árbol no puede ser construido.");
            dictionary.Add(CommonTypesLocalization.Name.ItemNotFoundOnVirtualAncestor, "No se ha podido encontrar el ítem {0} en el antecesor virtual.");
            dictionary.Add(CommonTypesLocalization.Name.ItemRevisionCantBeFoundOnCset, "El changeset seleccionado no contiene una revision del elemento.");
            // Three quoted slots. {1} is the branch that holds the latest version and appears
            // three times, while {2} is the user's current branch.
            dictionary.Add(CommonTypesLocalization.Name.ItemSmartLockDifferentBranchOutOfDate, "No se pudo hacer checkout de '{0}' porque no tienes la última version de la rama '{1}'. Necesitas deshacer tus cambios y hacer merge de '{1}' o re-crear tu rama actual '{2}' de el último changeset de '{1}' y aplicar el checkout exclusivo. Si realmente necesitas conservar tus cambios, sálvalos manualmente en otra ubicación.");
            // Slot {1} is the branch holding the retained lock and appears twice. {2} is the
            // branch it must be merged into. Formatting with "a.txt", "/main/t" and "/main" ends
            // with "(rama '/main/t' es mergeada en '/main')".
            dictionary.Add(CommonTypesLocalization.Name.ItemSmartLockRetainedOutOfDate, "No se pudo hacer checkout de '{0}' porque hay ya un checkout exclusivo retenido en la rama '{1}'. Sólo puedes hacer checkout de el fichero desde esa rama o bien cuando el checkout exclusivo sea liberado (rama '{1}' es mergeada en '{2}'). Si realmente necesitas conservar tus cambios, sálvalos manualmente en otra ubicación.");
            dictionary.Add(CommonTypesLocalization.Name.ItempathNotInWk, "La ruta del ítem no está en un espacio de trabajo: {0}.");
            // The locked items are joined into the single slot {0} after a colon.
            dictionary.Add(CommonTypesLocalization.Name.ItemsAlreadyLocked, "Ya existe un checkout exclusivo sobre los siguientes elementos: {0}");
            dictionary.Add(CommonTypesLocalization.Name.LabelDoesntexist, "La etiqueta {0} especificada no existe.");
            dictionary.Add(CommonTypesLocalization.Name.LbNotFound, "No se ha encontrado la etiqueta especificada.");
            dictionary.Add(CommonTypesLocalization.Name.LdapAccountLocked, "La cuenta para '{0}' está bloqueada. Por favor, pruebe de nuevo más tarde.");
            dictionary.Add(CommonTypesLocalization.Name.LdapDomain, "Dominio LDAP");
            dictionary.Add(CommonTypesLocalization.Name.LdapEmptyPassword, "El password proporcionado está vacío");
            dictionary.Add(CommonTypesLocalization.Name.LdapException, "Ocurrió un error en el servidor LDAP: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.LdapPassword, "Contraseña LDAP");
            // The number in square brackets is the standard LDAP port, shown as plain text. It is
            // not a format item, because only braces are parsed.
            dictionary.Add(CommonTypesLocalization.Name.LdapPort, "Puerto LDAP [389]");
            dictionary.Add(CommonTypesLocalization.Name.LdapReconnectException, "Error al intentar conectar con el servidor LDAP {0}");
            // Unlike the LDAP prompt labels around it, LdapServer takes slot {0} after a colon.
            dictionary.Add(CommonTypesLocalization.Name.LdapServer, "Servidor LDAP: {0}");
            dictionary.Add(CommonTypesLocalization.Name.LdapUser, "Nombre de usuario LDAP");
            dictionary.Add(CommonTypesLocalization.Name.LicenseDateExpired, "La licencia de evaluación expiró en la siguiente fecha:  {0}.");
            dictionary.Add(CommonTypesLocalization.Name.LicenseDaysExpired, "La licencia de evaluación limitada por días ha expirado.");
            dictionary.Add(CommonTypesLocalization.Name.LicenseNotFound, "El servidor Plastic SCM no puede trabajar sin archivo de licencia.");
            dictionary.Add(CommonTypesLocalization.Name.LicenseRemotelyDisabled, "Su licencia de auto-renovación ha sido deshabilitada por un administrador. Por favor, contacte con support@vendor.example para más información.");
            // Two slots: the license kind in {0} and the edition in {1}.
            dictionary.Add(CommonTypesLocalization.Name.LicenseVersionInvalid, "No se puede utilizar una licencia {0} con una edición {1} de Plastic SCM.");
            dictionary.Add(CommonTypesLocalization.Name.ListLocksByRepNotSupported, "El servidor {0} no soporta listar locks por repositorio. Por favor, actualice el servidor para usar la funcionalidad de Smart Locks.");
            dictionary.Add(CommonTypesLocalization.Name.LkNotFound, "No se puede encontrar un enlace de tipo {0}.");
            dictionary.Add(CommonTypesLocalization.Name.LoadSpec, "No se ha podido cargar la especificación.");
            dictionary.Add(CommonTypesLocalization.Name.MergeBrNecessary, "No se puede realizar un merge si no se ha especificado una rama para las desprotecciones.");
            dictionary.Add(CommonTypesLocalization.Name.MergeDestRevNotCo, "La revisión destino de un merge ha de estar desprotegida.");
            dictionary.Add(CommonTypesLocalization.Name.MergeCouldNotCheckRules, "No se puede realizar el merge. El sistema de reglas de merge no está inicializado. Es un error inesperado. Contacte con soporte.");
            // Two quoted branches: the source in {0}, which must pass review, and the destination
            // in {1}.
            dictionary.Add(CommonTypesLocalization.Name.MergeDidNotSatisfyRulesSrcBranchWasNotReviewed, "No se puede realizar el merge debido al sistema de reglas de merge. La rama origen '{0}' tiene que estar revisada con éxito antes de que se pueda hacer merge a '{1}'.");
            // The three merge-rule texts that follow each take two quoted branch names. The slot
            // roles change: in the last two, {0} is the destination that the rule protects and {1}
            // the branch being merged.
            dictionary.Add(CommonTypesLocalization.Name.MergeDidNotSatisfyRulesNoMatch, "La configuración actual de reglas de merge no permite que la rama '{0}' se integre en '{1}'.");
            dictionary.Add(CommonTypesLocalization.Name.MergeDidNotSatisfyRulesNotFromChildren, "La configuración actual de reglas de merge únicamente permite merges a la rama '{0}' desde sus ramas hijas, y la rama '{1}' no es hija directa.");
            dictionary.Add(CommonTypesLocalization.Name.MergeDidNotSatisfyRulesNotFromParent, "La configuración actual de reglas de merge sólo permite merges a '{0}' desde su rama madre, y la rama '{1}' no lo es.");
            dictionary.Add(CommonTypesLocalization.Name.MergeDstMustBeCo, "El destino del merge no está desprotegido: ObjectId {0}.");
            // Slot {0} is the changeset with new changes and {1} the one loaded in the workspace.
            dictionary.Add(CommonTypesLocalization.Name.MergeNeeded, "Se necesitan combinar los cambios del changeset {0} con los cambios realizados sobre el changeset {1} (changeset cargado en su workspace) antes de continuar. Es necesario resolver los conflictos mezclando los contenidos de su workspace con los últimos contenidos de la rama en la que está actualmente trabajando. Después de eso, reintente la operación de protección.");
            dictionary.Add(CommonTypesLocalization.Name.MergeNotLocateDestRev, "No se ha podido localizar una revisión destino para la operación de merge.");
            dictionary.Add(CommonTypesLocalization.Name.MergeOpsCannotBeApplied, "La siguientes operaciones de merge no pueden ser aplicadas: {0}");
            // Each \" escape puts a literal double quote around the operation names. \r\n splits
            // the text into two lines, and the changeset and branch go after the literal "cs:" and
            // "br:" prefixes.
            dictionary.Add(CommonTypesLocalization.Name.MergeToFoundConflicts, "La operación de \"Merge - to\" no se puede ejecutar porque el merge desde el changeset cs:{0} a la rama br:{1} tiene conflictos.\r\nEs necesario llevar a cabo una operación de \"Merge from\" desde un workspace para resolver dichos conflictos.");
            // Same structure and slots as the previous entry, with a reason naming encrypted file
            // conflicts. Callers can switch between the two keys without changing their arguments.
            dictionary.Add(CommonTypesLocalization.Name.MergeToFoundEncryptedConflicts, "La operación de \"Merge - to\" no se puede ejecutar porque el merge desde el changeset cs:{0} a la rama br:{1} tiene conflictos de fichero que no se puede resolver por estar encriptados.\r\nEs necesario llevar a cabo una operación de \"Merge from\" desde un workspace para resolver dichos conflictos.");
            dictionary.Add(CommonTypesLocalization.Name.MergeTypeNotFound, "No fue encontrado el tipo de merge");
            dictionary.Add(CommonTypesLocalization.Name.MergeUpdateWithLocallyChanged, "El update no puede completarse porque existe conflicto con el item localmente modificado: {0}. Por favor, intente un merge.");
            dictionary.Add(CommonTypesLocalization.Name.MergeWithNotLoadedDestRev, "La revisión destino de un merge no puede aparecer como 'no cargada' (NL).");
            // Three quoted slots: the id being checked in {0}, the organization in {1} and the
            // existing id in {2}.
            dictionary.Add(CommonTypesLocalization.Name.MigratedOrganizationGenesisIdMismatch, "El Genesis ID '{0}' para la organización '{1}' no coincide con el existente '{2}'.");
            dictionary.Add(CommonTypesLocalization.Name.MissingExternalStorageConfiguration, "Los datos de la revisión están en un almacenamiento externo, pero no se ha definido ningún almacenamiento externo. Por favor, añada la configuración del almacenamiento externo en la configuración de base de datos del servidor.");
            dictionary.Add(CommonTypesLocalization.Name.MissingOrganization, "No se ha proporcionado ninguna organización. Es necesario trabajar contra una organización concreta.");
            dictionary.Add(CommonTypesLocalization.Name.MkAlreadyExists, "La etiqueta {0} ya existe.");
            // The text ends with a space after the colon, so anything appended directly reads
            // "Error: " followed by it.
            dictionary.Add(CommonTypesLocalization.Name.MsgError, "Error: ");
            dictionary.Add(CommonTypesLocalization.Name.MsgNoSelector, "No hay ningún selector para este espacio de trabajo. {0}");
            dictionary.Add(CommonTypesLocalization.Name.NoApplicationToOpen, "No hay ninguna aplicación seleccionada para abrir {0}.");
            dictionary.Add(CommonTypesLocalization.Name.NoCoBrFound, "No se ha especificado una rama para las desprotecciones.");
            // Three slots: source changeset, destination changeset and repository, in that order.
            dictionary.Add(CommonTypesLocalization.Name.NoCommonAncestor, "No se puede llevar a cabo el merge desde el changeset origen {0} y el changeset destino {1} en el repositorio {2}. No se ha podido encontrar un ancestor común. Asegúrate que has replicado la rama que lo contiene.");
            dictionary.Add(CommonTypesLocalization.Name.NoCommonAncestorBasedOnId, "El cálculo del antecesor común solo se puede realizar con UserRevSpecs basadas en path.");
            dictionary.Add(CommonTypesLocalization.Name.NoContactRepInSelector, "No se ha podido acceder al repositorio especificado en el selector: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.NoDataInDomain, "No se pueden buscar groupos en este dominio. Dominio no válido ({0}).");
            dictionary.Add(CommonTypesLocalization.Name.NoDatabaseConfiguration, "No hay configuración de base de datos para el proveedor solicitado: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.NoDomainControllerInAdworkingmode, "No se ha podido encontrar un controlador de dominio para la sesión {0}. Posiblemente esta cuenta no está configurada para trabajar bajo un directorio activo. Cambie su configuración a LDAPWorkingMode para conectar con un directorio activo.");
            dictionary.Add(CommonTypesLocalization.Name.NoPreviousRevisionAvailable, "No hay revisión previa para el elemento indicado.");
            // Two quoted slots: the object the user gave in {0} and an example of a complete
            // specification in {1}.
            dictionary.Add(CommonTypesLocalization.Name.NoRepForClientSpec, "No se ha podido encontrar el repositorio para el objeto '{0}'. El comando debe incluir una especificación de objeto completa (incluyendo el repositorio) como '{1}' o se tiene que ejecutar desde el interior de un espacio de trabajo.");
            dictionary.Add(CommonTypesLocalization.Name.NoRootRevision, "No se ha podido encontrar la revision raíz. Id: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.NoRowsInQuery, "No se ha encontrado ningún valor para la consulta efectuada");
            dictionary.Add(CommonTypesLocalization.Name.NoSelectorOnWks, "El selector está vacío.");
            dictionary.Add(CommonTypesLocalization.Name.NoSuchObject, "No se ha podido obetener el objeto GoupInfoObject.");
            dictionary.Add(CommonTypesLocalization.Name.NoSuchUser, "No se ha encontrado el usuario: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.NoWorkspaceSelected, "No hay ningún espacio de trabajo seleccionado.");
            dictionary.Add(CommonTypesLocalization.Name.NotChangedInCurrentWorkspace, "El ítem '{0}' no está cambiado en el workspace actual.");
            dictionary.Add(CommonTypesLocalization.Name.NotEmptyIostatsFolder, "Error: el directorio para las pruebas de disco no está vacío. Ruta: {0}");
            dictionary.Add(CommonTypesLocalization.Name.NotEnoughDiskSizeIostatsFolder, "Error: no existe espacio suficiente en disco para realizar la prueba. Por favor, utilice otro directorio o libere espacio en la unidad de disco. Ruta: {0}");
            // These two entries have the same shape for groups and users, each with one quoted
            // name.
            dictionary.Add(CommonTypesLocalization.Name.NotFoundGroupInGroupList, "Se hace referencia al grupo '{0}' pero no se ha encontrado en la lista de grupos.");
            dictionary.Add(CommonTypesLocalization.Name.NotFoundUserInUserList, "Se hace referencia al usuario '{0}' pero no se ha encontrado en la lista de usuarios.");
            dictionary.Add(CommonTypesLocalization.Name.NotGroupedUsersKey, "USUARIOS SIN GRUPO");
            dictionary.Add(CommonTypesLocalization.Name.NotImplementedYet, "No implementado aún.");
            // Slot {0} opens the sentence, so the argument is the subject of the message.
            dictionary.Add(CommonTypesLocalization.Name.NotLoaded, "{0} no se puede cargar en el espacio de trabajo actual.");
            dictionary.Add(CommonTypesLocalization.Name.NotValidDirectoryconflicttype, "El parámetro 'type' debe ser un elemento de tipo 'DirectoryConflictType'.");
            dictionary.Add(CommonTypesLocalization.Name.NotValidFileconflictty, "El parámetro 'type' debe ser un elemento de tipo 'FileConflictType'.");
            dictionary.Add(CommonTypesLocalization.Name.NotValidQuery, "Consulta no válida.");
            dictionary.Add(CommonTypesLocalization.Name.NotValidSpecializedtype, "El tipo \"remove\" no es un tipo válido para el método \"EspecializeType\".");
            dictionary.Add(CommonTypesLocalization.Name.NullPath, "La ruta no puede ser nula.");
            dictionary.Add(CommonTypesLocalization.Name.NullRevInfoNoSelector, "No se ha podido obtener una revisión del ítem raíz. Posiblemente esté trabajando con un selector vacío.");
            dictionary.Add(CommonTypesLocalization.Name.ObjectLocked, "El objeto está actualmente bloqueado. Pruebe más adelante. {0}.");
            // Slot {1} appears before {0} in the text. Composite formatting picks arguments by
            // index, not by position, so with "ws1" and "update" the result reads "La operación de
            // update en curso mantiene bloqueado el espacio de trabajo 'ws1'..."
            dictionary.Add(CommonTypesLocalization.Name.WorkspaceLocked, "La operación de {1} en curso mantiene bloqueado el espacio de trabajo '{0}'. Por favor, espere a que la operación termine.");
            dictionary.Add(CommonTypesLocalization.Name.ObjectWithoutGuid, "El GUID para el objeto {0} no ha sido encontrado.");
            dictionary.Add(CommonTypesLocalization.Name.OidcStateAuthenticationPending, "La autenticación OpenID no ha finalizado.");
            dictionary.Add(CommonTypesLocalization.Name.SamlStateAuthenticationPending, "La autenticación SAML no ha finalizado.");
            // The OnlyAdmin entries that follow each name one restricted action and take no
            // arguments.
            dictionary.Add(CommonTypesLocalization.Name.OnlyAdminCanAcceptCert, "Es necesario ser administrador del servidor para aceptar un certificado en el servidor.");
            dictionary.Add(CommonTypesLocalization.Name.OnlyAdminCanExecuteAdminCommand, "Es necesario ser administrador del servidor para ejecutar un comando de administración.");
            dictionary.Add(CommonTypesLocalization.Name.OnlyAdminCanFetchWithNoData, "Únicamente el administrador del servidor puede realizar una importación sin datos.");
            dictionary.Add(CommonTypesLocalization.Name.OnlyAdminCanCreateRemoveLocks, "Únicamente el administrador puede crear o eliminar checkout exclusivos.");
            dictionary.Add(CommonTypesLocalization.Name.OnlyAdminCanRenewLicense, "Únicamente el administrador del servidor puede renovar la licencia.");
            dictionary.Add(CommonTypesLocalization.Name.OnlyAdminCanSetServerEncryption, "Únicamente el administrador del servidor puede configurar el cifrado para un servidor.");
            dictionary.Add(CommonTypesLocalization.Name.OperationCanceled, "Operación cancelada por el usuario.");
            dictionary.Add(CommonTypesLocalization.Name.OperationNotApplicableToWorkspaces, "Esta operación no es aplicable a espacios de trabajo.");
            // The organization entries that follow put the organization name in quoted slot {0}.
            // The exception is OrganizationInvalidStatus, which takes the status in {0} and the
            // organization in {1}.
            dictionary.Add(CommonTypesLocalization.Name.OrganizationAlreadyExists, "La organización '{0}' ya existe.");
            dictionary.Add(CommonTypesLocalization.Name.OrganizationDbCannotBeCreated, "La BD '{0}' para la organización '{1}' no se ha podido crear. Por favor inténtelo de nuevo más tarde. Si el problema persiste, por favor contacte con soporte.");
            dictionary.Add(CommonTypesLocalization.Name.OrganizationDoesNotExist, "La organization '{0}' no existe.");
            dictionary.Add(CommonTypesLocalization.Name.OrganizationIsDisabled, "La organization '{0}' está deshabilitada. Por favor, actívala desde tu tablero en portal.vendor.example. No dudes en contactar con nosotros en support@vendor.example si tienes preguntas.");
            dictionary.Add(CommonTypesLocalization.Name.OrganizationIsDeleting, "La organization '{0}' ya no está disponible. No dudes en contactar con nosotros en support@vendor.example si tienes preguntas.");
            // OrganizationIsMissing has no slot, because there is no name to report.
            dictionary.Add(CommonTypesLocalization.Name.OrganizationIsMissing, "Falta indicar una organización. No se encontró organización en la llamada.");
            dictionary.Add(CommonTypesLocalization.Name.OrganizationIsMigrating, "Estamos actualizando la organización '{0}' a una nueva versión. Este proceso puede durar varias horas. Por favor, inténtalo de nuevo más tarde. Para más información, contacta con nosotros en support@vendor.example.");
            // Status in {0}, organization in {1}, both quoted.
            dictionary.Add(CommonTypesLocalization.Name.OrganizationInvalidStatus, "Estado no válido '{0}' en la organización '{1}'.");
            dictionary.Add(CommonTypesLocalization.Name.OrganizationMembersEmpty, "No fue posible recuperar la información de autenticación Cloud. Por favor, inténtalo de nuevo más tarde. Contacta con nosotros en support@vendor.example si el problema persiste.");
            dictionary.Add(CommonTypesLocalization.Name.OrganizationWithIdDoesNotExist, "La organización con ID {0} no existe.");
            dictionary.Add(CommonTypesLocalization.Name.OrganizationsFileNotFound, "No se puede utilizar organizaciones, no se encontró el fichero '{0}'.");
            // Slot {0} is a count at the start. Formatting with 3 gives "3 directorios huérfanos
            // detectados en el tree...".
            dictionary.Add(CommonTypesLocalization.Name.OrphanFoldersDetected, "{0} directorios huérfanos detectados en el tree. Solamente ser esperaba uno (la raíz).");
            dictionary.Add(CommonTypesLocalization.Name.OrphanTransaction, "Una operación previa no fue terminada correctamente. Por favor, intentelo de nuevo.");
            dictionary.Add(CommonTypesLocalization.Name.OwnerKey, "PROPIETARIO");
            dictionary.Add(CommonTypesLocalization.Name.ParameterNotPresent, "El parámetro {0} no se ha especificado o no es válido.");
            // The parent directory goes in {0} and the item being added in {1}. ParentCoToRestore
            // follows the same order for restores.
            dictionary.Add(CommonTypesLocalization.Name.ParentCo, "El directorio padre {0} debe estar desprotegido para añadir {1}.");
            dictionary.Add(CommonTypesLocalization.Name.ParentCoToRemove, "Para borrar {0} el directorio padre debe estar desprotegido.");
            dictionary.Add(CommonTypesLocalization.Name.ParentCoToRestore, "El directorio padre {0} debe estar desprotegido para restaurar {1}.");
            dictionary.Add(CommonTypesLocalization.Name.ParentDirectoryMustBeCheckedoutToMove, "Para mover {0} el directorio padre debe estar desprotegido.");
            dictionary.Add(CommonTypesLocalization.Name.ParentNotInRep, "El ítem {0} no se puede añadir al repositorio porque no se puede cargar su padre {1}.");
            dictionary.Add(CommonTypesLocalization.Name.ParentRepositoryDoesNotExist, "El módulo no se puede crear porque el repositorio padre no existe.");
            // \r\n\r\n pairs leave a blank line between paragraphs when displayed. This text and
            // the three after it have no slot and differ in whether they refer to creating or
            // updating, and to the tag or the branch list.
            dictionary.Add(CommonTypesLocalization.Name.PathAlreadyExistsBranchesCreate, "No se puede crear la ruta segura. Ya existe otra ruta segura (sin etiqueta) que se aplica a las mismas ramas.\r\n\r\nUna ruta segura se identifica unívocamente por su ruta y su etiqueta, o por su lista de ramas en caso que no exista etiqueta.\r\n\r\nPor favor, modifique la lista de ramas de la ruta segura que intenta crear, o bien modifique la ruta segura equivalente existente en el sistema.");
            dictionary.Add(CommonTypesLocalization.Name.PathAlreadyExistsBranchesUpdate, "No se puede actualizar la ruta segura. Ya existe otra ruta segura (sin etiqueta) que se aplica a las mismas ramas.\r\n\r\nUna ruta segura se identifica unívocamente por su ruta y su etiqueta, o por su lista de ramas en caso que no exista etiqueta.\r\n\r\nPor favor, use un nombre de etiqueta diferente para la ruta segura que intenta actualizar.");
            dictionary.Add(CommonTypesLocalization.Name.PathAlreadyExistsTagCreate, "No se puede crear la ruta segura. Ya existe otra ruta segura con la misma etiqueta.\r\n\r\nUna ruta segura se identifica unívocamente por su ruta y su etiqueta, o por su lista de ramas en caso que no exista etiqueta.\r\n          \r\nPor favor, modifique la etiqueta de la ruta segura que intenta crear.");
            dictionary.Add(CommonTypesLocalization.Name.PathAlreadyExistsTagUpdate, "No se puede actualizar la ruta segura. Ya existe otra ruta segura con la misma etiqueta.\r\n\r\nUna ruta segura se identifica unívocamente por su ruta y su etiqueta, o por su lista de ramas en caso que no exista etiqueta.\r\n\r\nPor favor, use un nombre de etiqueta diferente para la ruta segura que intenta actualizar.");
            // Slot {0} closes the text before the final period and names the xlinked repository.
            dictionary.Add(CommonTypesLocalization.Name.PathNotInRep, "La ruta segura no puede ser creada. La ruta está debajo de un xlink. Usa el diálogo de permisos de ruta del repositorio xlinkado: {0}.");
            // Slot {0} follows "ruta segura:" with no space. The quoted forms 'path#tag' and the
            // --branches argument are literal examples for the user.
            dictionary.Add(CommonTypesLocalization.Name.PathSpecMultipleMatches, "La especificación del ruta segura:{0} coincide con múltiples instancias. Por favor, escriba una especificación completa ( 'path#tag' o bien 'path' con el argumento: '--branches=list_of_branches'");
            dictionary.Add(CommonTypesLocalization.Name.ProblemLoadingExtension, "Ocurrió un problema al cargar una extensión.");
            dictionary.Add(CommonTypesLocalization.Name.PrunedMergeLocalChgsCannotBeApplied, "El merge no se puede realizar porque algunos cambios locales no se pueden procesar. Probablemente no tiene permisos suficientes en algunas de las rutas involucradas. Para más información consulte el log del servidor.");
            dictionary.Add(CommonTypesLocalization.Name.PrunedDiffNotAllowed, "No tiene permisos para ver todas las diferencias. La operación actual necesita leer todas para poder continuar. Por favor, revise sus permisos de path e inténtelo de nuevo más tarde.");
            dictionary.Add(CommonTypesLocalization.Name.PrunedDiffLocalChgsCannotBeApplied, "El diff con cambios locales no se puedo calcular porque algunos cambios locales no se pueden procesar. Probablemente no tiene permisos suficientes en algunas de las rutas involucradas. Para más información consulte el log del servidor.");
            // Quoted path in {0} and changeset number after the literal "cs:" in {1}.
            dictionary.Add(CommonTypesLocalization.Name.PrunedTreeNotAllowed, "No tiene permisos para leer todo el contenido bajo la ruta '{0}' en el cs:{1}. La operación actual necesita leer el contenido completo para poder continuar. Por favor, revise sus permisos de path e inténtelo de nuevo más tarde.");
            dictionary.Add(CommonTypesLocalization.Name.PurgeCanOnlyBeExecutedByItsOwner, "Sólo el autor puede ejecutar la purga.");
            dictionary.Add(CommonTypesLocalization.Name.PurgeCanOnlyBeDeletedByItsOwner, "Sólo el autor y el administrador pueden borrar la purga.");
            // PushAllNotAllowedWithMissingData has no slot, while PushBrNotAllowedWithMissingData
            // names the branch in quoted {0}.
            dictionary.Add(CommonTypesLocalization.Name.PushAllNotAllowedWithMissingData, "No se puede hacer push del repositorio, porque faltan datos en algunas ramas (que probablemente fueron replicadas con --nodata). Por favor, hidrate las ramas sin datos y vuelva a intentarlo (revise la ayuda de cm replicate hydrate).");
            dictionary.Add(CommonTypesLocalization.Name.PushBrNotAllowedWithMissingData, "No se puede hacer push de la rama '{0}' porque le faltan datos (posiblemente fue replicada con --nodata). Por favor, hidrate la rama y vuelva a intentarlo (mire la ayuda de cm replicate hydrate).");
            // Same three-slot order as the delete, size and write variants: revision, segment,
            // repository.
            dictionary.Add(CommonTypesLocalization.Name.ReadBlobError, "No se pueden leer los datos de la revisión {0} (segmento {1}) del repositorio {2}.");
            dictionary.Add(CommonTypesLocalization.Name.RenameModuleDifferentRep, "No se puede renombrar este módulo a un repositorio differente, ya que fue creado en un servidor anterior a la versión 11.0.16.8860.");
            // The \r\n escape starts a second line that shows the 'repo/modulo' naming form as
            // literal text.
            dictionary.Add(CommonTypesLocalization.Name.RenameModuleWithoutModuleName, "Es necesario especificar un nombre de módulo para renombrar este módulo, ya que fue creado en un servidor anterior a la versión 11.0.16.8860.\r\nLos nombres de módulo siguen la forma 'repo/modulo'.Ejemplo: default / module2.");
            // Slot {0} is the repository and {1} the server.
            dictionary.Add(CommonTypesLocalization.Name.RepAlreadyExists, "El repositorio {0} ya existe en el servidor {1}.");
            dictionary.Add(CommonTypesLocalization.Name.RepCannotBeMovedInsideItself, "El repositorio '{0}' no se puede mover dentro de si mismo '{1}'.");
            dictionary.Add(CommonTypesLocalization.Name.RepDoesntExist, "El repositorio {0} no existe. Probablemente haya sido eliminado y este trabajando con metadatos antiguos en el cliente.");
            dictionary.Add(CommonTypesLocalization.Name.RepDoesntHaveRootItem, "Error grave: El repositorio no contiene un ítem raíz.");
            dictionary.Add(CommonTypesLocalization.Name.RepNeeded, "El path actual no está dentro de un workspace. Por favor, especifique un repositorio mediante la opción --repository.");
            dictionary.Add(CommonTypesLocalization.Name.RepNotFound, "No se ha podido encontrar el repositorio: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.RepNotMatched, "Ningún repositorio coincide con la expresión: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.RepdbDoesntExist, "La base de datos del repositorio {0} no existe en el sistema gestor de base de datos.");
            dictionary.Add(CommonTypesLocalization.Name.RepdbIdIncorrect, "El id especificado en el nombre de base de datos de repositorio {0} no es correcto. Debería ser un número.");
            // Slot {0} is the database name and {1} the prefix it should start with.
            dictionary.Add(CommonTypesLocalization.Name.RepdbNameIncorrect, "La base de datos especificada {0} no tiene un nombre correcto para el sistema. Debería empezar por {1}.");
            // The replication entries that follow mostly end with "Abortando." Ids and guids are
            // written after literal "id:" and "guid:" prefixes, so callers pass bare values.
            dictionary.Add(CommonTypesLocalization.Name.ReplicationBrCantbelinked, "La rama {0} (id:{1}) no se puede enlazar. Abortando.");
            // Four slots: parent branch, branch, its id and its guid. Formatting with "/main",
            // "/main/t", 8 and "g1" gives "La rama padre /main de la rama /main/t (id:8 guid:g1)
            // no se puede enlazar. Abortando."
            dictionary.Add(CommonTypesLocalization.Name.ReplicationBrParentCantbelinked, "La rama padre {0} de la rama {1} (id:{2} guid:{3}) no se puede enlazar. Abortando.");
            dictionary.Add(CommonTypesLocalization.Name.ReplicationChangesetdoesntexist, "El changeset ({0}) especificado para ser usado como punto de partida de la replicación no existe. Abortando.");
            dictionary.Add(CommonTypesLocalization.Name.ReplicationCsetBranchCantbelinked, "La rama {0} del changeset {1} (guid:{2}) no se puede enlazar. Abortando.");
            dictionary.Add(CommonTypesLocalization.Name.ReplicationCsetCantbelinked, "El changeset {0} no se puede enlazar. Abortando.");
            dictionary.Add(CommonTypesLocalization.Name.ReplicationCsetParentCantbelinked, "El changeset padre {0} del changeset {1} (guid:{2}) no se puede enlazar. Abortando.");
            // Three slots: root revision in {0}, changeset in {1}, guid in {2}. The double space
            // after {0} is part of the fixed text.
            dictionary.Add(CommonTypesLocalization.Name.ReplicationCsetRootrevCantbelinked, "La revisión raíz {0}  del changeset {1} (guid:{2}) no se puede enlazar. Abortando.");
            // The specific error goes in quoted {0} at the end.
            dictionary.Add(CommonTypesLocalization.Name.ReplicationDataCorrupted, "Los datos de la replicación están corruptos y la operación no se puede completar. El error especifico es: '{0}'.");
            dictionary.Add(CommonTypesLocalization.Name.ReplicationDataEof, "No se pudo leer más datos: fin de fichero.");
            dictionary.Add(CommonTypesLocalization.Name.ReplicationDirRevCantbelinked, "La revision del direcotio {0} no se puede enlazar. Abortando.");
            // This entry and the next describe two different failures with the authentication
            // file, each naming the file in {0}.
            dictionary.Add(CommonTypesLocalization.Name.ReplicationErrorTryingtosetupauthdatafromfileFiledoesntexist, "Error intentando fijar el modo de autentificación desde un fichero. El fichero {0} no existe.");
            dictionary.Add(CommonTypesLocalization.Name.ReplicationErrorTryingtosetupauthdatafromfileNodata, "Error intentando fijar el modo de autentificación desde un fichero. No hay datos en el fichero {0}.");
            dictionary.Add(CommonTypesLocalization.Name.ReplicationErrorWrongauthmode, "Error, se ha especificado un modo de autenficación incorrecto. {0}.");
            // Slot {0} is the line of the name translation table where the error was found.
            dictionary.Add(CommonTypesLocalization.Name.ReplicationErrorWrongentryintranslationtable, "Error en la tabla de traducción de nombres en la línea {0}.");
            dictionary.Add(CommonTypesLocalization.Name.ReplicationItemCantbelinked, "El ítem {0} (id:{1}) no se puede enlazar. Abortando.");
            dictionary.Add(CommonTypesLocalization.Name.ReplicationLabelCantbelinked, "La etiqueta {0} (id:{1}) no se puede enlazar. Abortando.");
            dictionary.Add(CommonTypesLocalization.Name.ReplicationLinkCantbelinked, "El enlace {0} (id:{1}) no se puede enlazar. Abortando.");
            // Slot {0} is the original name and {1} the name it was entered under. The label
            // variant that follows uses the same order.
            dictionary.Add(CommonTypesLocalization.Name.ReplicationMsgBranchRenamed, "La rama {0} ya existía con un ID diferente, se ha introducido con el nombre {1}");
            dictionary.Add(CommonTypesLocalization.Name.ReplicationMsgLabelRenamed, "La etiqueta {0} ya existía con un ID diferente, se ha introducido con el nombre {1}");
            // Two slots: the branch in {0} and a second value in parentheses in {1}.
            dictionary.Add(CommonTypesLocalization.Name.ReplicationParentbranchdoesntexist, "El padre de la rama a clonar {0} ({1}) no existe. Abortando.");
            dictionary.Add(CommonTypesLocalization.Name.ReplicationRevCsetCantbelinked, "El changeset {0} de la revision {1} (guid:{2}) no se puede enlazar. Abortando.");
            dictionary.Add(CommonTypesLocalization.Name.ReplicationRevItemCantbelinked, "El ítem {0} de la revision {1} (guid:{2}) no se puede enlazar. Abortando.");
            dictionary.Add(CommonTypesLocalization.Name.ReplicationRevParentCantbelinked, "La revisión padre {0} de la revision {1} (guid:{2}) no se puede enlazar. Abortando.");
            dictionary.Add(CommonTypesLocalization.Name.RepositoriesDontMatch, "Se han especificado repositorios diferentes.");
            dictionary.Add(CommonTypesLocalization.Name.RepositoryWasntUpgradedCorrectly, "El repositorio {0} no se ha podido actualizar correctamente durante el arranque del sistema. No podrá usarse hasta que el problema se resuelva.");
            dictionary.Add(CommonTypesLocalization.Name.RepspecsDontMatch, "La ruta o especificación de changeset y la de la etiqueta no se refieren al mismo repositorio.");
            dictionary.Add(CommonTypesLocalization.Name.RequestWkNotFound, "No se ha podido encontrar el espacio de trabajo especificado.");
            dictionary.Add(CommonTypesLocalization.Name.ResolvespecItemNotFound, "No se ha encontrado el ítem {0} al resolver la especificación.");
            dictionary.Add(CommonTypesLocalization.Name.RestoreItemidAlreadyExists, "Ese ítem ya existe en esa ruta. No es necesario recuperar el ítem.");
            dictionary.Add(CommonTypesLocalization.Name.RestoreItemnameAlreadyExists, "Exite otro ítem con ese mismo nombre en esa ruta. Seleccione un nuevo nombre para el ítem.");
            dictionary.Add(CommonTypesLocalization.Name.RevIsNotANumber, "La revisión especificada no es un número: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.RevNoCreated, "No se puede crear una revisión nueva {0}.");
            dictionary.Add(CommonTypesLocalization.Name.RevNotCreatedForCopy, "No se ha podido crear una revisión nueva para la operación de copia.");
            dictionary.Add(CommonTypesLocalization.Name.RevNotFoundInRep, "No se ha encontrado la revisión {0} en el repositorio {1}.");
            dictionary.Add(CommonTypesLocalization.Name.RevisionCantBeFound, "No se ha podido encontrar la revisión {0}.");
            // Four slots: revision, changeset and two quoted paths. Formatting with 3, 10, "/a"
            // and "/b" gives "La revision 3 se carga 2 veces en el changeset 10, en las rutas '/a'
            // y '/b'..."
            dictionary.Add(CommonTypesLocalization.Name.RevisionLoadedTwiceOnTree, "La revision {0} se carga 2 veces en el changeset {1}, en las rutas '{2}' y '{3}'. Por favor, contacten con soporte.");
            dictionary.Add(CommonTypesLocalization.Name.RevisionNotCo, "La revisión {0} no está desprotegida.");
            dictionary.Add(CommonTypesLocalization.Name.RevisionToReloadNotFound , "No fue encontrada la revisión a cargar");
            // Slot {0} names the server. The text has no other slot.
            dictionary.Add(CommonTypesLocalization.Name.ReviewerGroupMemberStatusUpdateNotSupported, "El servidor {0} no soporta cambiar el estado de la revisión para usuarios que no estén en la lista de revisores. Por favor, añádase a la lista de revisores o actualice el servidor.");
            dictionary.Add(CommonTypesLocalization.Name.RevtreeNoRevsToShow, "No se puede mostrar el árbol de revisiones para el ítem {0}.");
            // Slots appear as {1}, {2}, {0}. Formatting with "g1", "new" and "old" gives "El
            // nombre de organización especificado 'new' no corresponde con el nombre previo a la
            // migración 'old' para el Genesis Org ID 'g1'."
            dictionary.Add(CommonTypesLocalization.Name.RollbackMigratedOrganizationNameMismatch, "El nombre de organización especificado '{1}' no corresponde con el nombre previo a la migración '{2}' para el Genesis Org ID '{0}'.");
            dictionary.Add(CommonTypesLocalization.Name.RollbackMigratedOrganizationInvalid, "La migración de la organización Unity '{0}' no se puede volver atrás, no fue migrada anteriormente.");
            // Slot {0} is a count of root items. Formatting with 2 gives "...Se han encontrado 2
            // elementos raíz."
            dictionary.Add(CommonTypesLocalization.Name.RootitemNumLocated, "El ítem raíz debe de ser único en el repositorio. Se han encontrado {0} elementos raíz.");
            dictionary.Add(CommonTypesLocalization.Name.SaveBeforeAdd, "Es necesario guardarlo antes de poder añadirlo a Plastic.");
            // Four slots in this order: component, server kind, current version, required version.
            // The text ends with a space after the final period.
            dictionary.Add(CommonTypesLocalization.Name.ScriptVersionNotValid, "La versión de {0} del servidor de {1} es la {2}. Por favor, actualicelo a la versión {3}. ");
            // Two quoted paths: move source in {0} and destination in {1}.
            dictionary.Add(CommonTypesLocalization.Name.SecuredPathMovedCollission, "El movido desde '{0}' a '{1}' no se puede realizar porque los permisos del usuario en la ruta origen y en la ruta destino son diferentes.");
            // SecurityAccessTokenDoesNotExist and SecurityAccessTokenExpired both quote the token
            // in {0}. SecurityTokenExpired further down is a separate LDAP key that names the user
            // instead.
            dictionary.Add(CommonTypesLocalization.Name.SecurityAccessTokenDoesNotExist, "El token de acceso '{0}' no existe o no le pertenece.");
            dictionary.Add(CommonTypesLocalization.Name.SecurityAccessTokenExpired, "El token de acceso '{0}' expiró.");
            dictionary.Add(CommonTypesLocalization.Name.SecurityCantActivateUser, "No tiene permisos para activar el usuario {0}. Para poder activar usuarios debe ser administrador del servidor de repositorios.");
            dictionary.Add(CommonTypesLocalization.Name.SecurityCantArchive, "No tiene permisos para archivar revisiones. Para poder archivar revisiones debe ser administrador del servidor de repositorios.");
            dictionary.Add(CommonTypesLocalization.Name.SecurityCantCreateAccessToken, "No tiene permisos para crear tókenes de acceso. Si cree que es un error por favor contacte con el administrador del servidor de repositorios.");
            dictionary.Add(CommonTypesLocalization.Name.SecurityCantDeactivateUser, "No tiene permisos para desactivar el usuario {0}. Para poder desactivar usuarios debe ser administrador del servidor de repositorios.");
            dictionary.Add(CommonTypesLocalization.Name.SecurityCantInheritItself, "Un objeto no puede heredar los permisos de sí mismo. Recursividad detectada.");
            dictionary.Add(CommonTypesLocalization.Name.SecurityCantMergeChange, "No tiene permisos para realizar el merge. No tiene permiso de lectura para algunos cambios en el contribuidor de origen.");
            // This key and CannotUpdateReviewStatus near the end describe similar refusals but are
            // separate keys with different text. The security one also mentions the server
            // administrator.
            dictionary.Add(CommonTypesLocalization.Name.SecurityCantUpdateReviewStatus, "No tiene permisos para actualizar el estado de la review. Sólo un revisor o el administrador del servidor de repositorios puede actualizar el estado.");
            dictionary.Add(CommonTypesLocalization.Name.SecurityCantRevealAccessToken, "No tiene permisos para revelar tókenes de acceso. Si cree que es un error por favor contacte con el administrador del servidor de repositorios.");
            dictionary.Add(CommonTypesLocalization.Name.SecurityCantRunExecquery, "Sólo los administradores pueden ejecutar 'execquery'. No es un administrador y por tanto no puede ejecutar 'execquery'.");
            dictionary.Add(CommonTypesLocalization.Name.SecurityIdUnknown, "El identificador de usuario {0} es desconocido y no se puede traducir.");
            dictionary.Add(CommonTypesLocalization.Name.SecurityIncompatibleObjects, "Los objetos que ha especificado no son compatibles. Uno no puede heredar del otro.");
            dictionary.Add(CommonTypesLocalization.Name.SecurityInvalidPassword, "Contraseña incorrecta. Revise su configuración de usuario/contraseña.");
            dictionary.Add(CommonTypesLocalization.Name.SecurityTokenExpired, "El token LDAP ha expirado. Usuario: {0}.");
            dictionary.Add(CommonTypesLocalization.Name.SecurityNewParentInheritsFromChild, "El objeto que ha especificado ya hereda su seguridad del objeto destino. Recursividad detectada.");
            // The permission name goes in {0}. The path and repository variants that follow add
            // the target in {1}.
            dictionary.Add(CommonTypesLocalization.Name.SecurityNoPermForOperation, "No hay permiso para realizar la operación {0}.");
            dictionary.Add(CommonTypesLocalization.Name.SecurityNoPermForPathOperation, "No tiene permiso {0} en el path {1}.");
            dictionary.Add(CommonTypesLocalization.Name.SecurityNoPermForRepoOperation, "No tiene permiso {0} en el repositorio {1}.");
            dictionary.Add(CommonTypesLocalization.Name.SecurityNoPermToCreateSuchSecuredPath, "No tiene permiso para crear el 'secured path' {0} en el repositorio y ramas especificadas.");
            dictionary.Add(CommonTypesLocalization.Name.SecurityObjectDoesntHaveAcl, "El objeto no tiene una ACL. Inténtelo en el objeto padre.");
            dictionary.Add(CommonTypesLocalization.Name.SecuritySeidIsInherited, "El SEID es heredado, no se puede eliminar de esta ACL.");
            dictionary.Add(CommonTypesLocalization.Name.SecuritySeidNotInAclCantRemove, "El SEID especificado no está en la ACL del objeto. Compruebe si es heredado.");
            // SecurityUserGroupUnknown, SecurityUserUnknown and SecurityGroupUnknown each quote
            // one name in {0} and state that names are case-sensitive.
            dictionary.Add(CommonTypesLocalization.Name.SecurityUserGroupUnknown, "Usuario o grupo desconocido: '{0}'. Compruebe que la información introducida es correcta. Los nombres de usuario o grupo distinguen entre mayúsculas y minúsculas.");
            dictionary.Add(CommonTypesLocalization.Name.SecurityUserInactive, "El usuario {0} aparece como usuario inactivo porque se ha desactivado su licencia. Actívela e inténtelo la operación de nuevo.");
            dictionary.Add(CommonTypesLocalization.Name.SecurityUserUnknown, "Usuario desconocido: '{0}'. Compruebe sus credenciales actuales. Tenga en cuenta que los nombres de usuario o grupo distinguen entre mayúsculas y minúsculas.");
            dictionary.Add(CommonTypesLocalization.Name.SecurityGroupUnknown, "Grupo desconocido: '{0}'. Compruebe que la información introducida es correcta. Los nombres de grupo distinguen entre mayúsculas y minúsculas.");
            // SelFewInfo and SelFewInfo2 both name the item in {0} but describe different selector
            // failures. The digit in the second key is part of its name.
            dictionary.Add(CommonTypesLocalization.Name.SelFewInfo, "El selector actual no contiene suficiente información para poder proteger el ítem {0}.");
            dictionary.Add(CommonTypesLocalization.Name.SelFewInfo2, "Con el selector actual no se puede seleccionar ninguna revisión para el ítem {0}.");
            dictionary.Add(CommonTypesLocalization.Name.SelNotHaveCo, "El selector actual no posee una rama para la desprotección del ítem {0}.");
            dictionary.Add(CommonTypesLocalization.Name.SelectorhandlerNoWkMatchRequest, "SelectorHandler: Ningún espacio de trabajo cumple el criterio especificado.");
            dictionary.Add(CommonTypesLocalization.Name.SelectorhandlerNoWkidMatch, "SelectorHandler: No hay espacios de trabajo para id {0}.");
            dictionary.Add(CommonTypesLocalization.Name.ServerEncryptionAlreadyDefined, "No se puede configurar el cifrado para el servidor '{0}' porque ya tiene un cifrado configurado.");
            // The server goes in quoted {0}. Each \" escape puts a literal double quote around
            // Permisos, and the single-quoted search phrase is literal text.
            dictionary.Add(CommonTypesLocalization.Name.ServerEncryptionNeeded, "El servidor '{0}' requiere encriptación, pero tu servidor no está configurado con la clave de encriptación necesaria. Si estás usando tu servidor local, asegúrate de ser el administrador del servidor (propietario, en  \"Permisos\"); intenta la operación de nuevo y Plastic te pedirá la clave de encriptación. En otro caso, pregunta a tu administrador o busca 'Encrypt all data' en la doc online.");
            // Slot {1} is the key and comes before {0}, the server. Formatting with "srv" and "k1"
            // gives "La clave del cifrado 'k1' para el servidor 'srv' no puede leerse..."
            dictionary.Add(CommonTypesLocalization.Name.ServerEncryptionWrongKey, "La clave del cifrado '{1}' para el servidor '{0}' no puede leerse. Para más información consulta el log del servidor.");
            dictionary.Add(CommonTypesLocalization.Name.ServiceNotInitialized, "La operación de Plastic SCM no está disponible todavía. El servidor está arrancando o ejecutando actividades de mantenimiento.");
            dictionary.Add(CommonTypesLocalization.Name.SetRepositoryHashingAlgorithmNotSupportedByServer, "El servidor {0} no soporta configurar el algoritmo de hash por repositorio. Esta operación requiere una versión más reciente del servidor de Unity Version Control."); 
            dictionary.Add(CommonTypesLocalization.Name.ShellParserQuoteError, "Error en los argumentos del comando. Compruebe las comillas: {0}");
            dictionary.Add(CommonTypesLocalization.Name.SizelimitExceeded, "Una consulta LDAP ha excedido el número máximo permitido de objetos para una búsqueda simple. Deberá configurar su servidor LDAP para aumetar este valor.");
            dictionary.Add(CommonTypesLocalization.Name.SotSpecDoesNotExist, "El objeto {0} no existe.");
            dictionary.Add(CommonTypesLocalization.Name.SourceSameAsDest, "El ítem se esta moviendo al mismo directorio en el que ya está. No se lleva a cabo la operación.");
            dictionary.Add(CommonTypesLocalization.Name.Spanish, "Español");
            dictionary.Add(CommonTypesLocalization.Name.SrcNotFound, "No se ha encontrado el objeto origen.");
            dictionary.Add(CommonTypesLocalization.Name.SwitchSelectorErrorInvalidRule, "Regla de switch to branch/label/changeset incorrecta");
            dictionary.Add(CommonTypesLocalization.Name.SyncAttributeUnparseable, "El atributo de repositorio de git sync no puede ser parseado correctamente.");
            dictionary.Add(CommonTypesLocalization.Name.SyncMissingParentChangeset, "El changeset padre del changeset(s) {0} no ha sido replicado en este repositorio. Este changeset y sus descendientes no pueden ser sincronizados. Por favor excluya las ramas involucradas o replique los changesets que faltan.");
            // Four quoted slots in two pairs: '{0} - {1}' and '{2} - {3}'. Each pair describes one
            // originally synchronized repository.
            dictionary.Add(CommonTypesLocalization.Name.SyncReplicaDifferentSources, "La replica no puede comenzar porque los dos repositorios fueron sincronizados con git (o replicados de repositorios sincronizados originalmente). Sólo un repositorio puede ser sincronizado con git a la vez. Los repositorios originalmente sincronizados son '{0} - {1}' y '{2} - {3}'. Por favor, contacte con soporte para más información.");
            dictionary.Add(CommonTypesLocalization.Name.TaskUrlNotValid, "No se ha encontrado el script {0} o su versión no es compatible.");
            dictionary.Add(CommonTypesLocalization.Name.TestConnectionNotAvailable, "La prueba de conexión no está disponible. Posiblemente el servidor y el cliente no están configurados en el mismo modo.");
            dictionary.Add(CommonTypesLocalization.Name.TooManyFailedAuthenticationAttempts, "Demasiados intentos de autenticación fallidos. Inténtelo de nuevo más tarde.");
            // The square brackets around {0} and {1} are literal, so formatting with "a" and "dir"
            // gives "...Hijo duplicado [a]. Padre [dir]".
            dictionary.Add(CommonTypesLocalization.Name.TreeCantAddDuplicatedName, "No se puede añadir una entrada con el mismo nombre. Hijo duplicado [{0}]. Padre [{1}]");
            // Like GenericException, the text is exactly {0}, so formatting passes the trigger's
            // message through unchanged.
            dictionary.Add(CommonTypesLocalization.Name.TriggerErrorMsg, "{0}");
            // Two slots joined by a hyphen, the same {0}-{1} pairing used by the trigger error
            // texts.
            dictionary.Add(CommonTypesLocalization.Name.TriggerInvalidPosition, "La posición especificada ya existe para el tipo {0}-{1}.");
            dictionary.Add(CommonTypesLocalization.Name.TriggerNotExists, "El trigger especificado no existe.");
            // The text starts with a space before "No". Three slots: the item in parentheses, then
            // two quoted paths.
            dictionary.Add(CommonTypesLocalization.Name.TryingToLockTwice, " No se puede hacer lock exclusivo del mismo ítem ({0}) desde rutas diferentes '{1}' y '{2}'.");
            // The \" escapes put literal double quotes around {0}, so the unexpected error text is
            // shown quoted.
            dictionary.Add(CommonTypesLocalization.Name.UnexpectedError, "Se ha producido un error no esperado \"{0}\". Para más información consulta el log del servidor.");
            dictionary.Add(CommonTypesLocalization.Name.UnexpectedUnknownErrorOnServer, "Se ha producido un error no esperado en el servidor. Por favor, para más información compruebe el log del servidor.");
            // In this entry and the three after it, {0} is inserted into the middle of an address,
            // not a sentence. The argument is copied verbatim, so it has to be the exact path
            // segment that the address expects.
            dictionary.Add(CommonTypesLocalization.Name.UnityOrgPermissionsInheritanceChangesNotAllowed, "No se permiten cambios en la herencia de permisos en Organizaciones Unity. Para gestionar el control de acceso en su organización, abra https://portal.vendor.example/home/organizations/{0}/projects/default/devops/overview en su navegador.");
            dictionary.Add(CommonTypesLocalization.Name.UnityOrgPermissionsOverrideNotAllowed, "No se permite la anulación de permisos en Organizaciones Unity. Para gestionar el control de acceso en su organización, abra https://portal.vendor.example/home/organizations/{0}/projects/default/devops/overview en su navegador.");
            dictionary.Add(CommonTypesLocalization.Name.UnityOrgProjectRepOperationNotAllowed, "La gestión de Proyectos en Organizaciones Unity debe hacerse en el Cloud Dashboard. Por favor, abra https://portal.vendor.example/home/organizations/{0}/projects/default/devops/overview en su navegador para continuar.");
            dictionary.Add(CommonTypesLocalization.Name.UnityOrgSecurityOperationNotAllowed, "Esta operación de seguridad no está permitida en Organizaciones Unity para el objeto seleccionado. Para gestionar el control de acceso en su organización, abra https://portal.vendor.example/home/organizations/{0}/projects/default/devops/overview en su navegador.");
            dictionary.Add(CommonTypesLocalization.Name.UnknownHashAlgorithmType, "Algoritmo de hash desconocido '{0}'");
            // The Up-prefixed entries from here cover user and group management. Those with slots
            // put names in single quotes, and the two-name ones list the group first and the
            // member second.
            dictionary.Add(CommonTypesLocalization.Name.UpCantAddGroupToItself, "Un grupo no puede ser miembro de sí mismo.");
            dictionary.Add(CommonTypesLocalization.Name.UpCantCreateNewGroupWithMembers, "No se puede crear un grupo nuevo con miembros.");
            dictionary.Add(CommonTypesLocalization.Name.UpCorruptGroupInfo, "Información de grupo corrupta: '{0}'.");
            dictionary.Add(CommonTypesLocalization.Name.UpCorruptUserInfo, "Información de usuario corrupta: '{0}'.");
            dictionary.Add(CommonTypesLocalization.Name.UpGroupAlreadyContainsGroup, "El grupo '{0}' ya contiene al grupo '{1}'.");
            dictionary.Add(CommonTypesLocalization.Name.UpGroupAlreadyContainsUser, "El grupo '{0}' ya contiene al usuario '{1}'.");
            dictionary.Add(CommonTypesLocalization.Name.UpGroupAlreadyExists, "El grupo '{0}' ya existe.");
            dictionary.Add(CommonTypesLocalization.Name.UpGroupDoesntContainsGroup, "El grupo '{0}' no contiene al grupo '{1}'.");
            dictionary.Add(CommonTypesLocalization.Name.UpGroupDoesntContainsUser, "El grupo '{0}' no contiene al usuario '{1}'.");
            dictionary.Add(CommonTypesLocalization.Name.UpGroupNotExists, "El grupo '{0}' no existe.");
            dictionary.Add(CommonTypesLocalization.Name.UpInvalidCredentials, "Las credenciales no son válidas, nombre de usuario o password no válidos.");
            dictionary.Add(CommonTypesLocalization.Name.UpInvalidGroupname, "Nombre de grupo no válido '{0}'.");
            dictionary.Add(CommonTypesLocalization.Name.UpInvalidPassword, "Contraseña incorrecta.");
            dictionary.Add(CommonTypesLocalization.Name.UpInvalidUsername, "Nombre de usuario no válido '{0}'.");
            // UpPassword and UpUsername are short field labels with no slot and no final period.
            dictionary.Add(CommonTypesLocalization.Name.UpPassword, "Constraseña");
            dictionary.Add(CommonTypesLocalization.Name.UpUserAlreadyExists, "El usuario '{0}' ya existe.");
            dictionary.Add(CommonTypesLocalization.Name.UpUserNotExists, "El usuario '{0}' no existe.");
            dictionary.Add(CommonTypesLocalization.Name.UpUsername, "Usuario");
            // Slot {0} is the object that could not be loaded. The rest lists possible causes as
            // fixed text.
            dictionary.Add(CommonTypesLocalization.Name.UpdateGetRevinfo, "No se ha podido cargar información de revisiones de {0}. Probablemente, está haciendo referencia a un ítem/rama/etiqueta que no existe. También puede que este ítem no está etiquetado con la etiqueta seleccionada o no tenga permiso de read/view.");
            dictionary.Add(CommonTypesLocalization.Name.UpdateToLatestNotValidCurrentBranch, "Su espacio de trabajo apunta a una rama, etiqueta, changeset o shelve que ya no existe. Es posible que otro usuario haya borrado dicho objeto. Por favor, cambie su espacio de trabajo para que apunte a una rama, etiqueta, changeset o shelve existente.");
            // No slot. The text states that workspaces using more than one repository server are
            // not supported.
            dictionary.Add(CommonTypesLocalization.Name.UpgradeMoreOneRep, "Se ha detectado más de un servidor de repositorios en el selector. Este escenario no está soportado por el sistema de actualización de workspaces.");
            dictionary.Add(CommonTypesLocalization.Name.UpgradeRunManualUpdate, "Workspace Upgrade: No se pudo encontrar el directorio raíz en los datos previos. Por favor, ejecute la operación obtener para este workspace.");
            // The four upgrade-server entries each take the server in {0}. They differ in the
            // feature named and the fixed version text, which also appears in their key names.
            dictionary.Add(CommonTypesLocalization.Name.UpgradeServerForNewCodeReviewError, "El servidor {0} no soporta el nuevo sistema de code review. Por favor, actualice el servidor a la versión 8.0.16.3691 o superior.");
            dictionary.Add(CommonTypesLocalization.Name.UpgradeServerTo1101610042ForMergeRequestError, "El servidor {0} no soporta las merge requests. Por favor, actualice el servidor a la versión 11.0.16.10042 o superior.");
            dictionary.Add(CommonTypesLocalization.Name.UpgradeServerTo110168321ForNewCodeReviewError, "El servidor {0} no soporta el nuevo sistema de code review. Por favor, actualice el servidor a la versión 11.0.16.8321 o superior.");
            dictionary.Add(CommonTypesLocalization.Name.UpgradeServerTo110168767ForNewCodeReviewError, "El servidor {0} no soporta el nuevo sistema de code review. Por favor, actualice el servidor a la versión 11.0.16.8767 o superior.");
            dictionary.Add(CommonTypesLocalization.Name.UserAlreadyActivated, "El usuario {0} ya ha sido activado.");
            dictionary.Add(CommonTypesLocalization.Name.UserAlreadyDeactivated, "El usuario {0} ya ha sido desactivado.");
            dictionary.Add(CommonTypesLocalization.Name.UserLimitExceeded, "El número máximo de usuarios para esta edición ha sido excedido.");
            dictionary.Add(CommonTypesLocalization.Name.UserPassProviderConfigMissing, "No se han configurado el usuario y password. Por favor, utilice el asistente de configuración para fijarlos.");
            dictionary.Add(CommonTypesLocalization.Name.UsersCannotObtained, "No se han podido obtener los usaurios del sistema.");
            dictionary.Add(CommonTypesLocalization.Name.UsersExceeded, "Se ha excedido el número máximo de usuarios con licencia.");
            // BELBENEX is written in capitals here and in the three WorkspaceBelbenex entries
            // further down. Only this one has no slot.
            dictionary.Add(CommonTypesLocalization.Name.BelbenexConnectionDoesntExist, "La conexión con BELBENEX no existe.");
            dictionary.Add(CommonTypesLocalization.Name.VcsConnectionCannotBeRetrieved, "No se ha podido obtener la información de la conexión de VCS {0}.");
            dictionary.Add(CommonTypesLocalization.Name.VcsConnectionNotFound, "La conexión de VCS {0} no existe.");
            dictionary.Add(CommonTypesLocalization.Name.VcsConnectionTokenCannotBeDecrypted, "No se ha podido descifrar el token de la conexión de VCS {0}.");
            dictionary.Add(CommonTypesLocalization.Name.VcsConnectionTokenNotAvailable, "La conexión de VCS {0} no puede proporcionar una credencial.");
            dictionary.Add(CommonTypesLocalization.Name.VcsRepositoryInUnityOrgMustBeUnderProject, "Los repositories deben crearse bajo un proyecto en organizaciones Unity.");
            dictionary.Add(CommonTypesLocalization.Name.ViewUnknown, "Tipo de vista desconocido: {0}");
            dictionary.Add(CommonTypesLocalization.Name.WithoutMergeInfo, "El elemento 'DirectoryChanges' no tiene información adicional para realizar el merge.");
            dictionary.Add(CommonTypesLocalization.Name.WkAlreadyExists, "El espacio de trabajo {0} ya existe en el servidor {1}.");
            // Three slots: workspace, server, user. WkContainsOtherWkOfUser uses four: workspace,
            // location, inner workspace, its user.
            dictionary.Add(CommonTypesLocalization.Name.WkAlreadyExistsForUser, "El espacio de trabajo {0} ya existe en el servidor {1} para el usuario {2}.");
            dictionary.Add(CommonTypesLocalization.Name.WkContainsOtherWk, "El espacio de trabajo {0} en {1} contiene el espacio de trabajo {2}.");
            dictionary.Add(CommonTypesLocalization.Name.WkContainsOtherWkOfUser, "El espacio de trabajo {0} en {1} contiene el espacio de trabajo {2} del usuario {3}.");
            dictionary.Add(CommonTypesLocalization.Name.WkDoesntExist, "El espacio de trabajo {0} no existe.");
            // Slot {0} is the metadata file, in parentheses.
            dictionary.Add(CommonTypesLocalization.Name.WktreeCorrupt, "El fichero de metadatos del workspace ({0}) está corrupto. Por favor, actualize el workspace.");
            // The four workbench entries each quote the workbench in {0}. Only
            // WorkbenchUpdateCannotMerge adds a reason in parentheses through {1}.
            dictionary.Add(CommonTypesLocalization.Name.WorkbenchChangedWhileUpdating, "No se puede actualizar el workbench '{0}' porque cambió continuamente mientras la actualización estaba en curso. Inténtalo de nuevo.");
            dictionary.Add(CommonTypesLocalization.Name.WorkbenchUpdateCannotMerge, "No se puede actualizar el workbench '{0}' porque los cambios no se pueden combinar ({1}).");
            dictionary.Add(CommonTypesLocalization.Name.WorkbenchUpdateCannotSolveConflicts, "No se puede actualizar el workbench '{0}' porque algunos de los conflictos entre los cambios entrantes y los cambios del workbench no se pueden resolver automáticamente.");
            dictionary.Add(CommonTypesLocalization.Name.WorkbenchUpdateFoundConflicts, "No se puede actualizar el workbench '{0}' porque los cambios entrantes tienen conflictos con los cambios del workbench. Elige cómo resolver los conflictos e inténtalo de nuevo.");
            dictionary.Add(CommonTypesLocalization.Name.WorkingModeDoesNotSupportUserPasswd, "El modo {0} no soporta configuración con usuario y password.");
            // Lists the accepted modes as fixed text. The '+' is literal.
            dictionary.Add(CommonTypesLocalization.Name.WorkingModeNotInicialized, "Modo de trabajo con usuarios no inicializado. Debe ser uno de los siguientes: Name, Name+Id o LDAP.");
            dictionary.Add(CommonTypesLocalization.Name.WorkingModeNotSupported, "La configuración de usuarios {0} no está soportada en esta plataforma.");
            dictionary.Add(CommonTypesLocalization.Name.WorkspaceCheckinGateCheckFailed, "El estado del proyecto ha cambiado desde la última validación. El contenido no se puede publicar.");
            dictionary.Add(CommonTypesLocalization.Name.WorkspaceNameAlreadyInUse, "El nombre del espacio de trabajo '{0}' ya está en uso.");
            dictionary.Add(CommonTypesLocalization.Name.WorkspaceNoContentToPublish, "No hay contenido para publicar.");
            dictionary.Add(CommonTypesLocalization.Name.WorkspaceNotProperlyLinked, "El workspace no está correctamente vinculado.");
            dictionary.Add(CommonTypesLocalization.Name.WorkspaceRepAlreadyShared, "El espacio de trabajo '{0}' ya está compartido.");
            dictionary.Add(CommonTypesLocalization.Name.WorkspaceRepAlreadyLocked, "El espacio de trabajo '{0}' ya está bloqueado por otra operación concurrente.");
            // Quoted workspace in {0} and user in {1}.
            dictionary.Add(CommonTypesLocalization.Name.WorkspaceShareNotFound, "El espacio de trabajo '{0}' no está compartido con el usuario '{1}'.");
            dictionary.Add(CommonTypesLocalization.Name.WorkspaceBelbenexConnectionAlreadyExists, "La conexión BELBENEX '{0}' ya existe.");
            dictionary.Add(CommonTypesLocalization.Name.WorkspaceBelbenexConnectionDoesntExist, "La conexión BELBENEX '{0}' no existe.");
            // Three slots: the connection in quoted {0}, then the local and server ids after the
            // literal "local id:" and "server id:" prefixes.
            dictionary.Add(CommonTypesLocalization.Name.WorkspaceBelbenexConnectionMetadataOutOfDate, "No se pueden actualizar los metadatos de la conexión BELBENEX '{0}' porque hay nuevos cambios en el servidor (local id:{1}, server id:{2}).");
            dictionary.Add(CommonTypesLocalization.Name.WriteBlobError, "No se pueden escribir los datos de la revisión {0} (segmento {1}) en el repositorio {2}.");
            // Four lines split by \r\n. {0} is the file and {1} the changeset after "cs:".
            // Formatting with "a.c" and 20 gives a first line ending "(cs:20)."
            dictionary.Add(CommonTypesLocalization.Name.WrongParentInCheckin, "El fichero {0} no tiene el contenido que se espera respecto al changeset al que apunta el workspace (cs:{1}).\r\nProbablemente se cambió el workspace a una rama distinta, pero el fichero tenía cambios locales, por lo que no se actualizó.\r\nUnity VCS no puede hacer checkin del fichero porque sobrescribiría cambios de manera incorrecta.\r\nPuede deshacer los cambios en el fichero, actualizarlo, y después tratar de hacerle checkin de nuevo.");
            dictionary.Add(CommonTypesLocalization.Name.XmlFileCorrupt, "El fichero {0} contiene errores y no puede usarse su configuración. Por favor, revise sus contenidos. Error: {1}");
            // Entries from here to the end do not follow the alphabetical key order used above.
            // This has no effect, because the dictionary finds values by key alone.
            dictionary.Add(CommonTypesLocalization.Name.MergeDstChangesNotAllowed, "No se puede llevar a cabo el merge desde el changeset origen {0} y el changeset destino {1} en el repositorio {2} porque hay cambios en el destino y estos no están permitidos.");
            dictionary.Add(CommonTypesLocalization.Name.FindAttrNotExist, "El tipo de objeto '{0}' no es válido en la consulta realizada.");
            // {1} appears twice. {2} sits inside \" escapes, so the query prints between literal
            // double quotes. Formatting with "x", "size", "q" and "int" ends with "El campo 'size'
            // es de tipo 'int'."
            dictionary.Add(CommonTypesLocalization.Name.FindAttrTypeWrong, "El valor '{0}' no es válido para el campo '{1}' en la consulta \"{2}\". El campo '{1}' es de tipo '{3}'.");
            // Same slots as the previous entry, except that {3} holds the list of allowed values
            // after a colon instead of a type name.
            dictionary.Add(CommonTypesLocalization.Name.FindAttrTypeWrongValue, "El valor '{0}' no es válido para el campo '{1}' en la consulta \"{2}\". El campo '{1}' admite un valor de los siguientes: {3}");
            // Distinct from IncorrectSpec only by letter case, and this one takes the object in
            // {0}.
            dictionary.Add(CommonTypesLocalization.Name.Incorrectspec, "Especificación de objeto incorrecta: {0}");
            dictionary.Add(CommonTypesLocalization.Name.NotValidCmPath, "La ruta especificada: {0} no es una ruta de servidor válida.");
            // Slot {0} is the object type and {1} the field it cannot be sorted by.
            dictionary.Add(CommonTypesLocalization.Name.FindOrderbyNotValid, "El tipo de objeto {0} no pueder ordenar por {1}.");
            dictionary.Add(CommonTypesLocalization.Name.FindTypeNotExists, "El tipo de objeto {0} no existe");
            // No slot. The text states a query rule: a guid-list condition must be the only
            // condition in the query.
            dictionary.Add(CommonTypesLocalization.Name.FindListGuidConditionIsNotAlone, "La condición de la lista de guids no es compatible con ninguna otra condición. Esta condición sólo puede usarse si es la única condición.");
            dictionary.Add(CommonTypesLocalization.Name.FindParserError, "Error en la consulta: {0}");
            dictionary.Add(CommonTypesLocalization.Name.FindParserNullError, "La consulta especificada contiene errores");
            dictionary.Add(CommonTypesLocalization.Name.ErrorPackageFromNodataRepo, "No se puede crear un paquete de replicación de un repositorio al que le faltan datos (datos replicados con la opción --nodata). Primero hay que hacer un hidrate en el repositorio origen.");
            dictionary.Add(CommonTypesLocalization.Name.ParentCommentOutDate, "El comentario que está tratando de responser ya no existe. Por favor actualice los comentarios de su review.");
            // The OperationName entries from here to UpgradeOperationName are lowercase words or
            // short phrases rather than sentences. Some keep their English form (checkin,
            // checkout, merge, rebase, undo), and UpgradeOperationName extends
            // UpdateOperationName's word, so the two stay distinguishable.
            dictionary.Add(CommonTypesLocalization.Name.NoneOperationName, "sin especificar");
            dictionary.Add(CommonTypesLocalization.Name.AddOperationName, "añadir");
            dictionary.Add(CommonTypesLocalization.Name.CheckinOperationName, "checkin");
            dictionary.Add(CommonTypesLocalization.Name.CheckoutOperationName, "checkout");
            dictionary.Add(CommonTypesLocalization.Name.CopyOperationName, "copiar");
            dictionary.Add(CommonTypesLocalization.Name.MergeOperationName, "merge");
            dictionary.Add(CommonTypesLocalization.Name.MoveOperationName, "mover");
            dictionary.Add(CommonTypesLocalization.Name.RebaseOperationName, "rebase");
            dictionary.Add(CommonTypesLocalization.Name.RevertOperationName, "revertir");
            dictionary.Add(CommonTypesLocalization.Name.StatusOperationName, "estado");
            dictionary.Add(CommonTypesLocalization.Name.TestOperationName, "prueba");
            dictionary.Add(CommonTypesLocalization.Name.UndeleteOperationName, "recuperar");
            dictionary.Add(CommonTypesLocalization.Name.UndoOperationName, "undo");
            dictionary.Add(CommonTypesLocalization.Name.UpdateOperationName, "actualizar");
            dictionary.Add(CommonTypesLocalization.Name.UpgradeOperationName, "actualizar metadatos");
            // Slot {0} is the quoted branch. The next entry adds the head in {1}, placed before
            // the branch in the text.
            dictionary.Add(CommonTypesLocalization.Name.BranchWithNoHead, "La rama '{0}' no es válida porque no tiene un Head. Es necesario cambiar a otra rama.");
            // Slot {1} appears before {0}. Formatting with "/main" and 42 gives "El Head 42 de la
            // rama '/main' ya no es válido...".
            dictionary.Add(CommonTypesLocalization.Name.BranchHeadNotFound, "El Head {1} de la rama '{0}' ya no es válido. Probablemente fue borrado. Es necesario actualizar el espacio de trabajo.");
            // Slot {0} names the database under backup. The fixed text states that only reads are
            // allowed meanwhile.
            dictionary.Add(CommonTypesLocalization.Name.BackupInProgress, "El backup de la base de datos {0} está en progreso. Solo están permitidas operaciones de lectura en ella.");
            dictionary.Add(CommonTypesLocalization.Name.OrganizationReadonlyEnabled, "La organización '{0}' está en modo de solo lectura. Solo están permitidas operaciones de lectura en sus repositorios o configuración.");
            // Slot {0} is the quoted organization, and {1} is placed last after "en:" for a
            // location with more information.
            dictionary.Add(CommonTypesLocalization.Name.OrganizationReadonlyEnabledUgoLimitExceeded, "La organización '{0}' ha superado el almacenamiento gratuito disponible y ahora está en modo de solo lectura. Solo están permitidas operaciones de lectura en sus repositorios o configuración. Por favor contacte con un administrador de su organización para actualizar su subscripción y poder continuar trabajando con Unity Version Control. Más información disponible en: {1}.");
            dictionary.Add(CommonTypesLocalization.Name.ServerReadonlyEnabled, "El servidor está en modo de solo lectura. Solo están permitidas operaciones de lectura en sus repositorios o configuración.");
            dictionary.Add(CommonTypesLocalization.Name.OrganizationMigratedError, "La organizacion '{0}' fue migrada a otro servidor.");
            dictionary.Add(CommonTypesLocalization.Name.InvalidServerCertificateError, "El certificado del servidor no es válido.");
            dictionary.Add(CommonTypesLocalization.Name.DeleteChangesetNotAllowedOnGitSyncRep, "No se puede borrar un changeset en un repositorio sincronizado con Git.");
            dictionary.Add(CommonTypesLocalization.Name.MoveChangesetNotAllowedOnGitSyncRep, "No se puede mover un changeset en un repositorio sincronizado con Git.");
            // CloudProviderTokenRequired has no slot. The next three each quote an organization,
            // with ProviderRequired and MissingProvider also quoting the authentication type, in
            // opposite slot order.
            dictionary.Add(CommonTypesLocalization.Name.CloudProviderTokenRequired, "Este servidor solo permite autenticación basada en tokens");
            dictionary.Add(CommonTypesLocalization.Name.CloudProviderProviderRequired, "La organización '{0}' no permite la autenticación de tipo '{1}'");
            // Type in {0}, organization in {1}, the reverse of the previous entry, where the
            // organization is {0} and the type {1}.
            dictionary.Add(CommonTypesLocalization.Name.CloudProviderMissingProvider, "No se pudo encontrar una forma de renovar autenticación de tipo '{0}' para la organización '{1}'");
            dictionary.Add(CommonTypesLocalization.Name.CloudProviderInvalidTokenVersionDetected, "Versión de token incorrecta para conectarse a la organización '{0}'");
            // FetchAllDeletedRevisionsError has no slot, while the branch variant quotes the
            // branch in {0}.
            dictionary.Add(CommonTypesLocalization.Name.FetchAllDeletedRevisionsError, "No se pudo replicar el repositorio, porque se borró algún changeset mientras se replicaba. Por favor inténtelo de nuevo.");
            dictionary.Add(CommonTypesLocalization.Name.FetchBrDeletedRevisionsError, "No se pudo replicar la rama '{0}', porque se borró alguno de sus changesets mientras replicaba. Por favor inténtelo de nuevo.");
            // No slot. The changeset that cannot be moved is fixed in the text.
            dictionary.Add(CommonTypesLocalization.Name.MoveChangesetZeroNotAllowed, "No se puede mover changeset zero.");
            // These two differ by the form of the version: a version string in the first and a
            // numeric id in the second, each in quoted {0}.
            dictionary.Add(CommonTypesLocalization.Name.UnknownReplicationPackageVersionString, "Versión de paquete de replicación '{0}' desconocido");
            dictionary.Add(CommonTypesLocalization.Name.UnknownReplicationPackageVersionNumber, "ID de versión de paquete de replicación '{0}' desconocido");
            dictionary.Add(CommonTypesLocalization.Name.CannotUpdateReviewStatus, "Sólo los revisores pueden cambiar el estado de la review.");
            // Returns the filled table without freezing it, so the caller receives an ordinary
            // mutable dictionary. Looking up a Name that was never added throws
            // KeyNotFoundException through the indexer, while TryGetValue returns false.
            return dictionary;
        }
    }
}
