namespace PlasticPipe.Certificates
{
    /// <summary>
    /// What the user chose for a server certificate. The command line names its answers to "Do
    /// you trust this certificate?" Accepted (trusted, so installed), Rejected and Cancelled.
    /// </summary>
    public enum CertOperationResult
    {
        Cancel,
        DoNotAddToStore,
        AddToStore,

        Accepted = AddToStore,
        Rejected = Cancel,
        Cancelled = Cancel
    }
}
