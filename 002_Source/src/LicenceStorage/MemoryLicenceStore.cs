namespace LicenceStorage
{
    /// <summary>
    /// In-memory licence store that writes nothing to disk or the registry.
    /// </summary>
    internal sealed class MemoryLicenceStore : Licensing.IStringChannel
    {
        private string? stored;

        public void Send(string value)
        {
            stored = value;
        }

        public string? Receive()
        {
            return stored;
        }
    }
}
