namespace torviria.Licensing
{
    internal enum LicenseStatus
    {
        Trial,
        Licensed,
        Expired,
        StorageError
    }

    internal enum LicensePlanKind
    {
        Unknown,
        Monthly,
        Yearly,
        Lifetime
    }

    internal enum LicenseOperationStatus
    {
        Success,
        Invalid,
        Unavailable,
        Error,
        Misconfigured
    }
}
