namespace PlasticPipe.Certificates
{
    /// <summary>
    /// What the user chose for a server certificate.
    /// </summary>
    public enum CertOperationResult
    {
        Cancel,
        DoNotAddToStore,
        AddToStore
    }
}
