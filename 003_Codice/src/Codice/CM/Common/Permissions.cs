using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Enumeracin de constantes que describen cada uno de los permisos del
    /// sistema.
    /// </summary>
    // Each value name must be equal to its literal value default representation
    [Flags]
    public enum Permissions
    {
        /// <summary>
        /// Gestin de permisos.
        /// </summary>
        chgperm = 1,

        /// <summary>
        /// Visualizacin en listados.
        /// </summary>
        view = 2,

        /// <summary>
        /// Eliminacin de objetos.
        /// </summary>
        rm = 4,

        /// <summary>
        /// Lectura de objetos.
        /// </summary>
        read = 8,

        /// <summary>
        /// Cambio de propietario.
        /// </summary>
        chgowner = 16,

        /// <summary>
        /// Renombrado de objetos.
        /// </summary>
        rename = 32,

        /// <summary>
        /// Creacin de repositorios.
        /// </summary>
        mkrepository = 64,

        /// <summary>
        /// Modificacin de directorios o versionado de ficheros.
        /// </summary>
        change = 128,

        /// <summary>
        /// Insercin en el repositorio.
        /// </summary>
        add = 256,

        /// <summary>
        /// Creacin de ramas de nivel superior.
        /// </summary>
        mktoplevelbranch = 512,

        /// <summary>
        /// Creacin de triggers.
        /// </summary>
        mktrigger = 1024,

        /// <summary>
        /// Eliminacin de changesets.
        /// </summary>
        rmchangeset = 2048,

        /// <summary>
        /// Creacin de tipos de atributos.
        /// </summary>
        mkattr = 4096,

        /// <summary>
        /// Creacin de labels.
        /// </summary>
        mklabel = 8192,

        /// <summary>
        /// Permiso para participar en lectura (fetch) en una replicacin.
        /// </summary>
        replicateread = 16384,

        /// <summary>
        /// Eliminacin de repositorios.
        /// </summary>
        rmrepository = 32768,

        /// <summary>
        /// Permiso para participar en escritura (push) en una replicacin.
        /// </summary>
        replicatewrite = 65536,

        /// <summary>
        /// Movimiento de objetos dentro del repositorio.
        /// </summary>
        move = 131072,

        /// <summary>
        /// Eliminacin de triggers.
        /// </summary>
        rmtrigger = 262144,

        /// <summary>
        /// Eliminacin de tipos de atributos.
        /// </summary>
        rmattr = 524288,

        /// <summary>
        /// Eliminacin de labels.
        /// </summary>
        rmlabel = 1048576,

        /// <summary>
        /// Confirmacin de cambios.
        /// </summary>
        ci = 2097152,

        /// <summary>
        /// Aplicacin de labels.
        /// </summary>
        applylabel = 4194304,

        /// <summary>
        /// Sincronizacin con otras ramas.
        /// </summary>
        mergefrom = 8388608,

        /// <summary>
        /// Creacin de ramas.
        /// </summary>
        mkchildbranch = 0x1000000,

        /// <summary>
        /// Realizacin de consultas avanzadas.
        /// </summary>
        advancedquery = 0x2000000,

        /// <summary>
        /// Aplicacin de tipos de atributos.
        /// </summary>
        applyattr = 0x4000000,

        /// <summary>
        /// Permiso para cambiar el comentario de los changesets.
        /// </summary>
        changecomment = 0x10000000,

        /// <summary>
        /// Permiso para modificar la configuracin de los locks.
        /// </summary>
        configlocks = 0x20000000, // 536870912

        /// <summary>
        /// Permiso para realizar "purga de cabecera histrica".
        /// </summary>
        purge = 0x40000000, // 1073741824

        /// <summary>
        /// No se tienen permisos.
        /// </summary>
        NO_PERMISSIONS = 0,

        /// <summary>
        /// Todos los permisos excepto consultas avanzadas y purga.
        /// </summary>
        ALL_PERMISSIONS = 905969663
    }
}
