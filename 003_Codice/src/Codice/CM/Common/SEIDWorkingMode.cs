namespace Codice.CM.Common
{
    /// <summary>
    /// Describes an authentication mechanism
    /// </summary>
    public enum SEIDWorkingMode : byte
    {
        //Only user.domain as server id: ServerSEIDManager.WORKING_MODE_NAME_                                   
        NameWorkingMode,

        //Only human username for server id ServerSEIDManager.WORKING_MODE_NAME_ID_                           
        NameIDWorkingMode,

        //LDAP authentication ServerSEIDManager.WORKING_MODE_LDAP_                                          
        LDAPWorkingMode,

        //Manual ServerSEIDManager.WORKING_MODE_MANUAL_                                                       
        ManualWorkingMode,

        //Active directory authentication ServerSEIDManager.WORKING_MODE_AD_                                  
        ADWorkingMode,

        //UP authentication ServerSEIDManager.WORKING_MODE_UP_                                                
        UPWorkingMode,

        /// <summary>
        /// Explicit 7 skips 6; OIDC and SAML follow as 8 and 9.
        /// </summary>
        SSOWorkingMode = 7,
        OIDCWorkingMode,
        SAMLWorkingMode,
    }
}
