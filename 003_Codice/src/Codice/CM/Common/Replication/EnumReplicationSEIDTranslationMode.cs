using System;

namespace Codice.CM.Common.Replication
{
    /// <summary>
    /// Tipos de traduccin de SEIDs (de origen a destino)
    /// </summary>
    [Serializable]
    public enum EnumReplicationSEIDTranslationMode
    {
        /// <summary>
        /// El SEID se traduce a si mismo (si tengo un SEID 25, me va a traducir en 25)
        /// De esta manera, las operaciones de replicacin puedan ser devueltas y utilizadas por el comando cm import
        /// </summary>
        estmCopy,

        /// <summary>
        /// Todos los SEIDs se traducen buscando (en el destino original) el nombre que tena su SEID y buscando ese 
        /// nombre en el destino de la replicacin (para ello hace un CMConnection en llamadas LSP a dicho destino para buscarlo)
        /// </summary>
        estmTranslateByName,

        /// <summary>
        /// Traduccin mediante un diccionario de seids desde el SEID original en el origen y el SEID destino en el destino
        /// </summary>
        estmUseTranslationTable
    }
}
