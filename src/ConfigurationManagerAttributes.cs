namespace CameraCull
{
    /// <summary>
    /// Tag handed to ConfigDescription for Configuration Manager, which finds it by type name and
    /// copies the fields of the same name, so these stay public fields. Null leaves its default.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public string Category;
        public int? Order;
        public string DispName;
        public bool? Browsable;
    }
}
