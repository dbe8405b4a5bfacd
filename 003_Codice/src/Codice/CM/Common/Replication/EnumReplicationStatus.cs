using System;

namespace Codice.CM.Common.Replication
{
    /// <summary>
    /// Estado (nmero correlativo que describe el estado) de una operacin de replicacin
    /// </summary>
    [Serializable]
    public enum EnumReplicationStatus
    {
        /// <summary>
        /// Mensaje que indica que la operacin de replicacin comienza la fase de fetch    
        /// </summary>
        OperationStartingFetch,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin est calculando el conjunto inicial de cambios
        /// </summary>
        CalculatingInitialChangeset,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin descarga las revisiones
        /// </summary>
        FetchingRevisions,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin descarga las ramas
        /// </summary>
        FetchingBranches = 4,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin descarga los items
        /// </summary>
        FetchingItems,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin descarga las labels
        /// </summary>
        FetchingLabels,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin descarga los links
        /// </summary>
        FetchingLinks,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin descarga las estructuras
        /// </summary>
        FetchingChildren,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin descarga los changesets
        /// </summary>
        FetchingChangeSets,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin descarga las realizaciones de move
        /// </summary>
        FetchingMoveRealizations = 11,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin descarga las revisiones de cdigo
        /// </summary>
        FetchingReviews,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin descarga los atributos
        /// </summary>
        FetchingAttributes,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin descarga las seguridades
        /// </summary>
        FetchingACLs,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin descarga las referencias
        /// </summary>
        FetchingReferences,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin descarga los SEIDs
        /// </summary>
        FetchingSEIDs,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin finaliza correctamente la fase de fetch
        /// </summary>
        FetchingFinished,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin comienza la fase de push
        /// </summary>
        OperationStartingPush = 20,

        /// <summary>
        /// Fase de reconciliacin de objetos junto con realizaciones
        /// </summary>
        ReconcilingObjects,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin est subiendo referencias
        /// </summary>
        PushingReferences,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin est reconciliando los ACLs
        /// </summary>
        ReconcilingACLs,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin est subiendo ramas
        /// </summary>
        PushingBranches,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin est subiendo items
        /// </summary>
        PushingItems,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin est subiendo los links
        /// </summary>
        PushingLinks,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin est subiendo las labels
        /// </summary>
        PushingLabels,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin est subiendo los atributos
        /// </summary>
        PushingAttributes,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin est procesando las ramas que han sido subidas
        /// </summary>
        ProcessingBranches,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin est subiendo los changesets
        /// </summary>
        PushingChangeSets,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin est subiendo las revisiones
        /// </summary>
        PushingRevisions,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin est subiendo las realizaciones de move
        /// </summary>
        PushingMoveRealizations = 33,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin est subiendo las estructuras (childs)
        /// </summary>
        PushingChildren,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin est subiendo las seguridades
        /// </summary>
        PushingACLs = 36,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin acaba la fase de push
        /// </summary>
        PushingFinished,

        /// <summary>
        /// The numbering has gaps: 3, 10, 18 to 19, 32, 35 and 40 to 49 are unused. Fetch phases
        /// use 0 to 17, push phases start at 20, and end states start at 50. IntroducingData and
        /// DataWritten take their numbers implicitly, 38 and 39, from PushingFinished at 37.
        /// Inserting a member before them would shift their values, so new members should take
        /// explicit numbers.
        /// </summary>
        IntroducingData,
        DataWritten,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin ha abandonado y el master esta esperando confirmacin
        /// </summary>
        OperationAbandoned = 50,

        /// <summary>
        /// Status que indica que la replicacin no ha finalizado correctamente
        /// </summary>
        Error,

        /// <summary>
        /// Mensaje que indica que la operacin de replicacin ha finalizado correctamente
        /// </summary>
        OperationFinished
    }
}
